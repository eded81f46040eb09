/*
 * Wraps the Google Drive v3 API for the backup job: uploading a zip into a folder, pruning old
 * backups, listing folders for a picker and checking which account is connected. All public
 * methods share one DriveService that is built lazily on first use. Its credentials come either
 * from a service-account key file or from a stored OAuth token, chosen by the AuthMethod setting.
 * Upload failures reported through the upload status become IOExceptions, while configuration
 * problems surface as InvalidOperationException or FileNotFoundException.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using BackupToDriveService.Core.Models;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Services;

public class GoogleDriveService
{
    /// <summary>
    /// Passed as the user key to the OAuth broker, so the token in the token folder is looked up
    /// under this name.
    /// </summary>
    public const string OAuthUserId = "backup-service-user";
    private readonly ILogger<GoogleDriveService> _logger;
    private readonly GoogleDriveSettingsData _settings;
    /// <summary>
    /// Created once and then reused; it stays null until GetServiceAsync succeeds.
    /// </summary>
    private DriveService? _driveService;
    private readonly SemaphoreSlim _serviceLock = new(1, 1);

    public GoogleDriveService(ILogger<GoogleDriveService> logger, GoogleDriveSettingsData settings)
    {
        _logger = logger;
        _settings = settings;
    }

    private async Task<DriveService> GetServiceAsync(CancellationToken cancellationToken)
    {
        // Fast path without the semaphore; the check is repeated after the semaphore is acquired,
        // so concurrent first callers build only one service.
        if (_driveService is not null)
        {
            return _driveService;
        }

        await _serviceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_driveService is not null)
            {
                return _driveService;
            }

            // Any AuthMethod other than "OAuth" (case-insensitive) falls back to the service
            // account; if either credential path throws, the field stays null and the next call
            // tries again.
            IConfigurableHttpClientInitializer credential = string.Equals(_settings.AuthMethod, "OAuth", StringComparison.OrdinalIgnoreCase)
                ? await GetOAuthCredentialAsync(cancellationToken).ConfigureAwait(false)
                : GetServiceAccountCredential();

            _driveService = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = _settings.ApplicationName,
            });
            return _driveService;
        }
        finally
        {
            _serviceLock.Release();
        }
    }

    private GoogleCredential GetServiceAccountCredential()
    {
        if (string.IsNullOrWhiteSpace(_settings.ServiceAccountKeyPath) || !File.Exists(_settings.ServiceAccountKeyPath))
        {
            // FileNotFoundException is an IOException, so the orchestrator's permanent-failure
            // check does not match it and the run is retried.
            throw new FileNotFoundException("Service Account JSON anahtar dosyası bulunamadı: " + _settings.ServiceAccountKeyPath);
        }

        using var stream = new FileStream(_settings.ServiceAccountKeyPath, FileMode.Open, FileAccess.Read);
        // Requested with the full Drive scope, the same scope the OAuth path asks for.
        return CredentialFactory.FromStream<ServiceAccountCredential>(stream)
            .ToGoogleCredential()
            .CreateScoped(DriveService.Scope.Drive);
    }

    private async Task<UserCredential> GetOAuthCredentialAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.OAuthClientId) || string.IsNullOrWhiteSpace(_settings.OAuthClientSecret))
        {
            throw new InvalidOperationException("OAuthClientId / OAuthClientSecret tanımlı değil.");
        }

        if (string.IsNullOrWhiteSpace(_settings.OAuthTokenStorePath))
        {
            throw new InvalidOperationException("OAuthTokenStorePath tanımlı değil.");
        }

        // The token folder must already hold entries from an earlier authorization; an empty or
        // missing folder stops here with InvalidOperationException, which the orchestrator treats
        // as permanent and does not retry.
        if (!Directory.Exists(_settings.OAuthTokenStorePath) || !Directory.EnumerateFileSystemEntries(_settings.OAuthTokenStorePath).Any())
        {
            throw new InvalidOperationException(
                "OAuth token klasörü boş veya bulunamadı: " + _settings.OAuthTokenStorePath +
                ". Önce arayüzden \"Google ile Yetkilendir\" adımını bir kez tamamlamanız gerekiyor.");
        }

        var secrets = new ClientSecrets
        {
            ClientId = _settings.OAuthClientId,
            ClientSecret = _settings.OAuthClientSecret,
        };

        // With fullPath set to true, the store uses the configured path as given instead of a
        // folder under the user's application data.
        var fileDataStore = new FileDataStore(_settings.OAuthTokenStorePath, fullPath: true);
        return await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets,
            new[] { DriveService.Scope.Drive },
            OAuthUserId,
            cancellationToken,
            fileDataStore,
            codeReceiver: null).ConfigureAwait(false);
    }

    public async Task UploadFileAsync(string localFilePath, string driveFileName, string driveFolderId, IProgress<int>? percentProgress, CancellationToken cancellationToken)
    {
        var service = await GetServiceAsync(cancellationToken).ConfigureAwait(false);

        var fileMetadata = new Google.Apis.Drive.v3.Data.File
        {
            Name = driveFileName,
            Parents = new List<string> { driveFolderId }
        };

        using var stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read);
        var request = service.Files.Create(fileMetadata, stream, "application/zip");
        // The requested fields fill ResponseBody, whose name and id are logged after a completed
        // upload.
        request.Fields = "id, name, createdTime";

        // Progress reporting needs a known size: for an empty file, or when there is no progress
        // sink, the request keeps its default chunking and no handler is attached.
        var totalBytes = stream.Length;
        // Yükleme boyunca yüzde raporlanıyor.
        if (percentProgress is not null && totalBytes > 0)
        {
            request.ChunkSize = 2 * 1024 * 1024; // 2 MB

            request.ProgressChanged += uploadProgress =>
            {
                if (uploadProgress.Status == UploadStatus.Uploading || uploadProgress.Status == UploadStatus.Completed)
                {
                    // Gives the integer percent of bytes sent; for example, 3 MB of 10 MB gives
                    // 30, and the clamp keeps the value between 0 and 100.
                    percentProgress.Report((int)Math.Clamp(uploadProgress.BytesSent * 100 / totalBytes, 0, 100));
                }
            };
        }

        var uploadResult = await request.UploadAsync(cancellationToken);

        // UploadAsync reports failure through its status instead of throwing, so it is turned into
        // an IOException here, which the orchestrator retries like other transfer errors.
        if (uploadResult.Status != UploadStatus.Completed)
        {
            throw new IOException("Google Drive'a yükleme başarısız oldu: " + uploadResult.Exception?.Message, uploadResult.Exception);
        }

        _logger.LogInformation("Yüklendi: {FileName} (Drive ID: {FileId})", request.ResponseBody.Name, request.ResponseBody.Id);
    }

    public async Task EnforceRetentionAsync(string driveFolderId, int retentionCount, string backupFilePrefix, bool moveToTrash, CancellationToken cancellationToken)
    {
        var service = await GetServiceAsync(cancellationToken).ConfigureAwait(false);

        var listRequest = service.Files.List();
        // Matches non-trashed files in the folder whose name contains the prefix anywhere, not
        // only at the start; both values are escaped for the query string.
        listRequest.Q = $"'{EscapeQueryValue(driveFolderId)}' in parents and trashed = false and name contains '{EscapeQueryValue(backupFilePrefix)}'";
        listRequest.Fields = "files(id, name, createdTime)";
        listRequest.OrderBy = "createdTime"; // en eski önce
        // A single request returning up to 1000 results is made; no further pages are fetched.
        listRequest.PageSize = 1000;

        var listResult = await listRequest.ExecuteAsync(cancellationToken);
        var files = listResult.Files ?? new List<Google.Apis.Drive.v3.Data.File>();

        _logger.LogInformation("Drive klasöründe {Count} yedek bulundu (saklama limiti: {Retention}).", files.Count, retentionCount);

        if (files.Count <= retentionCount)
        {
            return;
        }

        // The createdTime order puts the oldest files first: 10 matches with a retention of 7
        // remove 3. A retention of 0 removes all of them, and so does a negative one, because Take
        // stops at the end of the list.
        var toDelete = files.Count - retentionCount;
        var oldestFiles = files.Take(toDelete);

        foreach (var file in oldestFiles)
        {
            // Trashing sets Trashed in the file's metadata, which leaves the file recoverable,
            // while Delete removes it permanently. Files are handled one at a time, and an
            // exception stops the remaining removals.
            if (moveToTrash)
            {
                _logger.LogInformation("En eski yedek çöp kutusuna taşınıyor: {FileName} (ID: {FileId})", file.Name, file.Id);
                await service.Files.Update(new Google.Apis.Drive.v3.Data.File { Trashed = true }, file.Id).ExecuteAsync(cancellationToken);
            }
            else
            {
                _logger.LogInformation("En eski yedek kalıcı olarak siliniyor: {FileName} (ID: {FileId})", file.Name, file.Id);
                await service.Files.Delete(file.Id).ExecuteAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Bu hesabın erişebildiği Drive klasörlerini listeler (Google Drive hedef
    /// klasörü seçicisi için). <paramref name="parentId"/> null/boşsa kök
    /// ("root") altındaki klasörler listelenir ("Drive'ım").
    /// </summary>
    public async Task<List<(string Id, string Name)>> ListFoldersAsync(string? parentId, CancellationToken cancellationToken)
    {
        var service = await GetServiceAsync(cancellationToken).ConfigureAwait(false);
        var folderId = string.IsNullOrWhiteSpace(parentId) ? "root" : parentId;

        var request = service.Files.List();
        request.Q = $"'{EscapeQueryValue(folderId)}' in parents and trashed = false and mimeType = 'application/vnd.google-apps.folder'";
        request.Fields = "files(id, name)";
        request.OrderBy = "name";
        // Only one page of up to 200 folders, sorted by name, is returned.
        request.PageSize = 200;

        var result = await request.ExecuteAsync(cancellationToken);
        return (result.Files ?? new List<Google.Apis.Drive.v3.Data.File>())
            .Select(f => (f.Id, f.Name)).ToList();
    }

    public async Task<string> TestConnectionAsync(CancellationToken cancellationToken)
    {
        var service = await GetServiceAsync(cancellationToken).ConfigureAwait(false);
        var request = service.About.Get();
        request.Fields = "user";
        var result = await request.ExecuteAsync(cancellationToken);
        // Falls back from the account email to the display name, then to a fixed placeholder.
        return result.User?.EmailAddress ?? result.User?.DisplayName ?? "(bilinmeyen hesap)";
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for each quote is
    /// not doubled again: a'b becomes a\'b.
    /// </summary>
    private static string EscapeQueryValue(string? value) =>
        (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
}
