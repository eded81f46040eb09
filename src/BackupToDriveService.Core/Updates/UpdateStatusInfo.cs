namespace BackupToDriveService.Core.Updates;

/// <summary>
/// Güncelleme durumunun tam anlatımı.
/// </summary>
public sealed record UpdateStatusInfo
{
    public UpdateState State { get; init; }

    public string CurrentVersion { get; init; } = string.Empty;

    public string? AvailableVersion { get; init; }

    public string? ReleaseNotes { get; init; }

    public DateTimeOffset? LastCheckedUtc { get; init; }

    /// <summary>0–100; bilinmiyorsa -1.</summary>
    public int DownloadPercent { get; init; } = -1;

    public string? Error { get; init; }

    /// <summary>Şu an bir yedek çalıştığı için kurulum daha sonraya alındı mı.</summary>
    public bool DeferredForRunningBackup { get; init; }

    /// <summary>
    /// Arayüz açık olduğu için kurulum ertelendi mi.
    /// </summary>
    public bool DeferredForOpenUi { get; init; }

    public bool AutomaticInstallEnabled { get; init; }

    public string? PendingSetupPath { get; init; }
}
