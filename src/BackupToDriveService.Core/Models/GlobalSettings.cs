/*
 * Holds application-wide settings: default retention, free-space, retry and local-retention
 * numbers equal to BackupJob's own initial values, plus one nested object each for Google Drive,
 * email, notification templates, SMS, updates and the license server.
 */
namespace BackupToDriveService.Core.Models;

public class GlobalSettings
{
    public int SettingsVersion { get; set; }

    public int DefaultRetentionCount { get; set; } = 10;

    public int DefaultMinimumFreeDiskSpaceGB { get; set; } = 10;

    public int DefaultRetryCount { get; set; } = 2;

    public int DefaultRetryDelaySeconds { get; set; } = 300;

    public int DefaultLocalRetentionCount { get; set; }

    public GoogleDriveSettingsData GoogleDrive { get; set; } = new();

    public EmailSettingsData Email { get; set; } = new();

    public NotificationTemplates Templates { get; set; } = new();

    public SmsSettings Sms { get; set; } = new();

    public UpdateSettings Update { get; set; } = new();

    public LicenseServerSettings LicenseServer { get; set; } = new();
}
