namespace BackupToDriveService.Core.Models;

/// <summary>
/// Bir çalıştırmanın sonucu; geçmişe ve canlı duruma adıyla yazılır.
/// </summary>
public enum RunResult
{
    Success,
    Failed,
    Cancelled,
    DiskSpaceAlert,
    // Lisans izin vermediği için zamanı gelen çalışma yapılmadı.
    Skipped
}
