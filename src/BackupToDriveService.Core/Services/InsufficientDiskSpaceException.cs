/*
 * Carries the drive name, the free space and the required minimum as properties, so the
 * orchestrator can send disk alerts and stop retrying; the message shows free space with up to two
 * decimals.
 */
namespace BackupToDriveService.Core.Services;

public class InsufficientDiskSpaceException : Exception
{
    public string DriveName { get; }
    public double FreeSpaceGb { get; }
    public int MinimumRequiredGb { get; }

    public InsufficientDiskSpaceException(string driveName, double freeSpaceGb, int minimumRequiredGb)
        : base($"{driveName} sürücüsünde yalnızca {freeSpaceGb:0.##} GB boş alan var " +
               $"(minimum gereksinim: {minimumRequiredGb} GB). Yedekleme başlatılmadı.")
    {
        DriveName = driveName;
        FreeSpaceGb = freeSpaceGb;
        MinimumRequiredGb = minimumRequiredGb;
    }
}
