/*
 * Records one finished run: start and end times, attempts used, result, zip size in bytes, and
 * optional error and warning texts.
 */
namespace BackupToDriveService.Core.Models;

public class RunHistoryEntry
{
    public DateTime StartedAt { get; set; }

    public DateTime FinishedAt { get; set; }

    public int AttemptCount { get; set; }

    public RunResult Result { get; set; }

    public long ZipSizeBytes { get; set; }

    public string? ErrorMessage { get; set; }

    public string? Warning { get; set; }
}
