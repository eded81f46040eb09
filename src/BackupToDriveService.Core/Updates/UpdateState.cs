namespace BackupToDriveService.Core.Updates;

/// <summary>
/// Servisin güncelleme durumu (UpdateBackgroundService bildirir).
/// </summary>
public enum UpdateState
{
    Disabled,
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    Installing,
    Failed
}
