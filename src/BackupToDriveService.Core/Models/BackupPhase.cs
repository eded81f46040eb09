namespace BackupToDriveService.Core.Models;

/// <summary>
/// Çalışan bir yedeğin o anki aşaması (BackupManager.ProgressChanged ile bildirilir).
/// </summary>
public enum BackupPhase
{
    Idle,
    Preparing,
    Zipping,
    LocalCopy,
    Uploading,
    Retention
}
