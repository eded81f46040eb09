/*
 * Checks a signed update manifest, downloads the installer it points to and starts that installer
 * silently. CheckAsync fetches the manifest text, verifies its signature through
 * UpdateManifestVerifier and compares its version with AppVersion.Current. A successful result's
 * manifest is the input to DownloadAndVerifyAsync, and the path that method returns is what
 * StartSilentInstall launches. All three share the injected HttpClient and logger.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using BackupToDriveService.Core.Config;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Updates;

/// <summary>
/// Güncelleme kaynağındaki bildirimi okuyup yeni sürüm var mı diye bakan, kurulum dosyasını indiren
/// ve çalıştıran hizmet.
/// </summary>
public class UpdatePackageService
{
    private readonly ILogger _logger;
    private readonly HttpClient _http;

    public UpdatePackageService(ILogger logger, HttpClient http)
    {
        _logger = logger;
        _http = http;
    }

    /// <summary>
    /// An empty URL fails at once with no network call. Cancellation is rethrown, and network or
    /// parse exceptions return Retryable true. A rejected signature is returned as a non-retryable
    /// failure.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string? manifestUrl, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new UpdateCheckResult(false, null, false, "Güncelleme adresi tanımlı değil.");
        }

        try
        {
            string json = await _http.GetStringAsync(manifestUrl, cancellationToken);
            if (!UpdateManifestVerifier.TryVerify(json, out UpdateManifest? manifest, out string? error)
                || manifest is null)
            {
                _logger.LogWarning("Güncelleme manifesti reddedildi: {Error}", error);
                return new UpdateCheckResult(false, null, false, error);
            }

            // If AppVersion.Current cannot be parsed as a version, for example its "bilinmiyor"
            // fallback, IsNewer returns false and no update is offered.
            bool isNewer = IsNewer(manifest.Version, AppVersion.Current);
            return new UpdateCheckResult(true, manifest, isNewer, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(false, null, false, ex.Message, Retryable: true);
        }
    }

    /// <summary>Sürüm numaralarını sayısal olarak karşılaştırır; okunamazsa "yeni" demez.</summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        // The comparison is numeric, so "1.10.0" against "1.9.2" gives true where a string
        // comparison would not. Null, blank or non-numeric text such as "1.2.0-beta" makes
        // TryParse fail, and the method returns false.
        if (!Version.TryParse((candidate ?? string.Empty).Trim(), out Version? a)
            || !Version.TryParse((current ?? string.Empty).Trim(), out Version? b))
        {
            return false;
        }

        return a > b;
    }

    /// <summary>
    /// Kurulum dosyasını indirir ve SHA-256 özetini bildirimdekiyle denetler. Aynı özetle zaten
    /// duran bir dosya varsa indirme atlanır; yarım inmiş bir dosya doğrulanmadan kabul edilmez.
    /// </summary>
    public async Task<string?> DownloadAndVerifyAsync(
        UpdateManifest manifest, Action<int>? onProgress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.UpdatesFolder);

        string fileName = "BackupToDriveSetup-" + manifest.Version + ".exe";
        string target = Path.Combine(AppPaths.UpdatesFolder, fileName);

        // Convert.ToHexString produces uppercase hex, so the manifest hash is uppercased by
        // Normalize before comparing. If an earlier download already matches, the network is
        // skipped entirely.
        if (File.Exists(target) && await ComputeSha256Async(target, cancellationToken) == Normalize(manifest.Sha256))
        {
            _logger.LogInformation("Güncelleme paketi zaten indirilmiş ve doğrulanmış: {File}", target);
            return target;
        }

        // Bytes go to a ".part" file so that the final name is only ever given to a file whose
        // hash has been checked.
        string temp = target + ".part";
        try
        {
            using (HttpResponseMessage response = await _http.GetAsync(
                manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length is preferred and the manifest size is the fallback. When both are
                // missing or zero, progress is simply not reported.
                long total = response.Content.Headers.ContentLength ?? manifest.SizeBytes;

                using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
                using FileStream destination = new(temp, FileMode.Create, FileAccess.Write, FileShare.None);

                byte[] buffer = new byte[81920];
                long copied = 0;
                int lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;

                    if (total > 0)
                    {
                        // Example: 40960 of 81920 bytes copied gives 50. The callback fires only
                        // when the integer percent changes, not on every 80 KB buffer.
                        int percent = (int)(copied * 100 / total);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            onProgress?.Invoke(percent);
                        }
                    }
                }
            }

            // Hashing happens after the using block has disposed the write stream, which was
            // opened with FileShare.None, so the file is complete and can be reopened for reading.
            string actual = await ComputeSha256Async(temp, cancellationToken);
            if (actual != Normalize(manifest.Sha256))
            {
                _logger.LogError("İndirilen güncelleme paketinin özeti tutmuyor. Beklenen {Expected}, bulunan {Actual}.",
                    Normalize(manifest.Sha256), actual);
                TryDelete(temp);
                return null;
            }

            // overwrite: true replaces a stale target file whose hash did not match the check at
            // the top of the method.
            File.Move(temp, target, overwrite: true);
            _logger.LogInformation("Güncelleme paketi indirildi ve doğrulandı: {File}", target);
            return target;
        }
        catch (OperationCanceledException)
        {
            // The partial file is removed before the cancellation is rethrown to the caller. Other
            // failures below are logged and return null instead of throwing.
            TryDelete(temp);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Güncelleme paketi indirilemedi: {Message}", ex.Message);
            TryDelete(temp);
            return null;
        }
    }

    /// <summary>
    /// Kurulum dosyasını sessiz modda başlatır (/VERYSILENT /SUPPRESSMSGBOXES /NORESTART).
    /// </summary>
    public bool StartSilentInstall(string setupPath)
    {
        try
        {
            // UseShellExecute lets the operating system launch the executable. The method returns
            // true once the process has started, not once installation has finished.
            ProcessStartInfo startInfo = new(setupPath)
            {
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true
            };
            Process.Start(startInfo);
            _logger.LogInformation("Güncelleme kurulumu başlatıldı: {File}", setupPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Güncelleme kurulumu başlatılamadı.");
            return false;
        }
    }

    /// <summary>
    /// Trims and uppercases the text. A null hash becomes empty and so never equals a computed
    /// digest.
    /// </summary>
    private static string Normalize(string? hex) => (hex ?? string.Empty).Trim().ToUpperInvariant();

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(digest);
    }

    /// <summary>
    /// Errors are swallowed so that cleanup cannot replace the outcome the caller receives.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
