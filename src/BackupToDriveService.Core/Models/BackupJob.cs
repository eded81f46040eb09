/*
 * Describes one backup job as a mutable object serialized to JSON. It holds the source, temp and
 * local folders, the retention, disk-space and retry limits, SQL service names, triggers and the
 * Drive folder. It also holds the notification flags and optional per-job Google and email
 * overrides. Its numeric defaults equal the Default* values in GlobalSettings, and
 * NormalizeAfterLoad moves the legacy single folder into SourceFolders after loading.
 */
using System.Text.Json.Serialization;
using BackupToDriveService.Core.Scheduling;

namespace BackupToDriveService.Core.Models;

public class BackupJob
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "Yeni Görev";

    public bool Enabled { get; set; } = true;

    // Gecmiste tek bir kaynak klasor vardi. Eski JSON'dan SourceFolder okunursa
    // NormalizeAfterLoad ile SourceFolders'a tasinir ve asagidaki alan JSON'a bir daha yazilmaz.
    public List<string> SourceFolders { get; set; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceFolder { get; set; }

    /// <summary>
    /// Copies the legacy value only when SourceFolders is empty and the value is not blank, so a
    /// job that already lists folders keeps its list; for example ' D:\Data ' with no list becomes
    /// the single entry 'D:\Data'.
    /// </summary>
    public void NormalizeAfterLoad()
    {
        if (SourceFolders.Count == 0 && !string.IsNullOrWhiteSpace(SourceFolder))
        {
            SourceFolders.Add(SourceFolder.Trim());
        }

        SourceFolder = null;
    }

    public string TempFolder { get; set; } = string.Empty;

    public string BackupFilePrefix { get; set; } = "Backup";

    public int RetentionCount { get; set; } = 10;

    public bool MoveDeletedBackupsToTrash { get; set; } = true;

    public string LocalBackupFolder { get; set; } = string.Empty;

    public int LocalRetentionCount { get; set; }

    public int MinimumFreeDiskSpaceGB { get; set; } = 10;

    public int RetryCount { get; set; } = 2;

    /// <summary>
    /// In seconds, so the default of 300 waits five minutes between attempts.
    /// </summary>
    public int RetryDelaySeconds { get; set; } = 300;

    public List<string> SqlServiceNames { get; set; } = [];

    public int ServiceControlTimeoutSeconds { get; set; } = 60;

    public List<TriggerDefinition> Triggers { get; set; } = [];

    public string DriveFolderId { get; set; } = string.Empty;

    public GoogleDriveSettingsData? GoogleOverride { get; set; }

    public EmailSettingsData? EmailOverride { get; set; }

    public bool SmsNotifyOnSuccess { get; set; }

    public bool SmsNotifyOnFailure { get; set; }

    public bool NotifyOnSuccess { get; set; } = true;

    public bool NotifyOnFailure { get; set; } = true;
}
