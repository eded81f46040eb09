/*
 * Converts a legacy appsettings.json into the multi-job configuration: BackupSettings becomes one
 * BackupJob, GoogleDriveSettings and EmailSettings fill a fresh GlobalSettings, and ConfigStore
 * writes both. Each value is read through GetString, GetInt or GetBool, which fall back to a
 * default when a property is missing or has the wrong JSON kind. Secrets pass through
 * SecretProtector.Encrypt before they are saved. An old OAuth token folder is copied into the
 * shared default token folder.
 */
using System.Text.Json;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Scheduling;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Config;

/// <summary>
/// İlk çalıştırmada (jobs.json yoksa) eski appsettings.json'daki BackupSettings + GoogleDriveSettings + EmailSettings
/// üçlüsünü tek bir BackupJob'a / GlobalSettings'e dönüştürür. Gizli değerler (OAuth istemci sırrı, SMTP şifresi)
/// SecretProtector ile şifrelenerek kaydedilir.
/// </summary>
public class LegacyConfigMigrator
{
    private readonly SecretProtector _protector;
    private readonly ConfigStore _configStore;
    private readonly ILogger? _logger;

    public LegacyConfigMigrator(SecretProtector protector, ConfigStore configStore, ILogger? logger = null)
    {
        _protector = protector;
        _configStore = configStore;
        _logger = logger;
    }

    /// <returns>Taşıma gerçekten yapıldıysa true.</returns>
    public bool MigrateIfNeeded(string legacyAppSettingsPath)
    {
        // The migration runs only while jobs.json is absent, so once a job configuration has been
        // saved the legacy file is ignored.
        if (File.Exists(AppPaths.JobsFile) || !File.Exists(legacyAppSettingsPath))
        {
            return false;
        }

        // Comments and trailing commas are allowed, as in any appsettings.json.
        using var doc = JsonDocument.Parse(File.ReadAllText(legacyAppSettingsPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        // A malformed file makes the parse above throw out of this method, and nothing is written.
        var root = doc.RootElement;

        // Without a BackupSettings section nothing is built or saved, and the method reports no
        // migration.
        if (!root.TryGetProperty("BackupSettings", out var backup))
        {
            return false;
        }

        var globalSettings = new GlobalSettings();
        var job = new BackupJob { Name = "Taşınan Görev (Eski Ayarlar)" };

        var sourceFolder = GetString(backup, "SourceFolder");
        if (!string.IsNullOrWhiteSpace(sourceFolder))
        {
            job.SourceFolders.Add(sourceFolder.Trim());
        }
        job.TempFolder = GetString(backup, "TempFolder");
        job.RetentionCount = GetInt(backup, "RetentionCount", 10);
        job.LocalRetentionCount = GetInt(backup, "LocalRetentionCount", 0);
        // A positive local retention reuses the temporary folder as the local backup folder; with
        // 0, LocalBackupFolder is left untouched.
        if (job.LocalRetentionCount > 0)
        {
            job.LocalBackupFolder = job.TempFolder;
        }
        job.BackupFilePrefix = GetString(backup, "BackupFilePrefix", "Backup");
        job.ServiceControlTimeoutSeconds = GetInt(backup, "ServiceControlTimeoutSeconds", 60);
        job.MinimumFreeDiskSpaceGB = GetInt(backup, "MinimumFreeDiskSpaceGB", 10);
        job.RetryCount = GetInt(backup, "RetryCount", 2);
        job.RetryDelaySeconds = GetInt(backup, "RetryDelaySeconds", 300);

        if (backup.TryGetProperty("SqlServiceNames", out var sqlNames) && sqlNames.ValueKind == JsonValueKind.Array)
        {
            // Non-string entries and empty strings are dropped, so ["A", 5, ""] becomes ["A"].
            job.SqlServiceNames = sqlNames.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? string.Empty : string.Empty).Where(s => s.Length > 0).ToList();
        }

        // Zamanlama iki farklı biçimde olabilir (Schedule dizisi ya da RunTime): mümkün olanı al.
        var tookSchedule = false;
        if (backup.TryGetProperty("Schedule", out var schedule) && schedule.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in schedule.EnumerateArray())
            {
                var dayText = GetString(item, "DayOfWeek");
                var timeText = GetString(item, "Time");
                // An entry is kept only when both its day and its time parse; entries that fail
                // are skipped without a log.
                if (Enum.TryParse<DayOfWeek>(dayText, ignoreCase: true, out var day) &&
                    TimeSpan.TryParse(timeText, out var time))
                {
                    job.Triggers.Add(new TriggerDefinition { Kind = TriggerKind.Weekly, DayOfWeek = day, TimeOfDay = time });
                    tookSchedule = true;
                }
            }
        }

        // RunTime is used only when no Schedule entry parsed. For example, an empty Schedule with
        // RunTime "02:30" gives one daily trigger at 02:30. A missing RunTime reads as an empty
        // string, which does not parse, so the job then has no trigger.
        if (!tookSchedule && TimeSpan.TryParse(GetString(backup, "RunTime"), out var runTime))
        {
            job.Triggers.Add(new TriggerDefinition { Kind = TriggerKind.Daily, TimeOfDay = runTime });
        }

        if (root.TryGetProperty("GoogleDriveSettings", out var google))
        {
            globalSettings.GoogleDrive.AuthMethod = GetString(google, "AuthMethod", "OAuth");
            globalSettings.GoogleDrive.OAuthClientId = GetString(google, "OAuthClientId");
            globalSettings.GoogleDrive.OAuthClientSecret = _protector.Encrypt(GetString(google, "OAuthClientSecret"));
            // The token path always points at the shared default folder, whatever path the legacy
            // file named; the old folder serves only as the copy source below.
            globalSettings.GoogleDrive.OAuthTokenStorePath = AppPaths.DefaultOAuthTokenPath;
            globalSettings.GoogleDrive.ServiceAccountKeyPath = GetString(google, "ServiceAccountKeyPath");
            globalSettings.GoogleDrive.ApplicationName = GetString(google, "ApplicationName", "BackupToDriveService");
            job.DriveFolderId = GetString(google, "DriveFolderId");

            // Eski token klasörü, yeni paylaşılan klasöre kopyalanır (istemci yeniden izin vermek zorunda kalmaz).
            var oldPath = GetString(google, "OAuthTokenStorePath");
            // TryCopyOAuthToken logs copy failures instead of throwing them, so the migration goes
            // on without the token.
            TryCopyOAuthToken(oldPath);
        }

        if (root.TryGetProperty("EmailSettings", out var email))
        {
            globalSettings.Email.Enabled = GetBool(email, "Enabled", true);
            globalSettings.Email.SmtpHost = GetString(email, "SmtpHost");
            globalSettings.Email.SmtpPort = GetInt(email, "SmtpPort", 587);
            globalSettings.Email.UseSsl = GetBool(email, "UseSsl", true);
            globalSettings.Email.Username = GetString(email, "Username");
            globalSettings.Email.Password = _protector.Encrypt(GetString(email, "Password"));
            globalSettings.Email.FromAddress = GetString(email, "FromAddress");
            globalSettings.Email.FromName = GetString(email, "FromName", "Backup Servisi");
            if (email.TryGetProperty("ToAddresses", out var to) && to.ValueKind == JsonValueKind.Array)
            {
                globalSettings.Email.ToAddresses = to.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? string.Empty : string.Empty).Where(s => s.Length > 0).ToList();
            }
            // The notification flags go on the job, while the SMTP values go to the global
            // settings.
            job.NotifyOnSuccess = GetBool(email, "NotifyOnSuccess", true);
            job.NotifyOnFailure = GetBool(email, "NotifyOnFailure", true);
        }

        // Global settings are saved before jobs.json because jobs.json is what stops a rerun. If
        // this first save throws, the next start retries the whole migration. If the jobs save
        // fails afterwards, the rerun overwrites these settings.
        _configStore.SaveGlobalSettings(globalSettings);
        _configStore.SaveJobs(new List<BackupJob> { job });
        _logger?.LogInformation("Eski appsettings.json ayarları yeni çoklu görev yapılandırmasına taşındı: {JobName}", job.Name);
        return true;
    }

    /// <summary>
    /// Copies only the top-level files of the old folder and replaces same-named files; subfolders
    /// are not copied, and any exception is logged as a warning.
    /// </summary>
    private void TryCopyOAuthToken(string? oldPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(oldPath) || !Directory.Exists(oldPath))
            {
                return;
            }

            Directory.CreateDirectory(AppPaths.DefaultOAuthTokenPath);
            foreach (var file in Directory.GetFiles(oldPath))
            {
                var target = Path.Combine(AppPaths.DefaultOAuthTokenPath, Path.GetFileName(file));
                File.Copy(file, target, overwrite: true);
            }
            _logger?.LogInformation("Eski OAuth token klasörü taşındı: {OldPath} -> {NewPath}", oldPath, AppPaths.DefaultOAuthTokenPath);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Eski OAuth token klasörü kopyalanamadı: {Path}", oldPath);
        }
    }

    /// <summary>
    /// Returns the fallback for a missing property or any non-string kind, so a number such as 5
    /// reads as "" by default.
    /// </summary>
    private static string GetString(JsonElement el, string prop, string fallback = "")
    {
        return el.TryGetProperty(prop, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() ?? fallback)
            : fallback;
    }

    /// <summary>
    /// Numbers that do not fit an Int32, such as 2.5 or 3000000000, give the fallback, and so do
    /// strings like "10".
    /// </summary>
    private static int GetInt(JsonElement el, string prop, int fallback)
    {
        return el.TryGetProperty(prop, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) ? result : fallback;
    }

    /// <summary>
    /// Only JSON true or false count; a string "true" gives the fallback.
    /// </summary>
    private static bool GetBool(JsonElement el, string prop, bool fallback)
    {
        return el.TryGetProperty(prop, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
            ? value.GetBoolean()
            : fallback;
    }
}
