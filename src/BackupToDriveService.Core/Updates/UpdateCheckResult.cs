namespace BackupToDriveService.Core.Updates;

/// <summary>Güncelleme denetiminin sonucu.</summary>
public sealed record UpdateCheckResult(
    bool Succeeded,
    UpdateManifest? Manifest,
    bool IsNewer,
    string? Error,
    bool Retryable = false);
