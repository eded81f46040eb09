/*
 * A live status snapshot for one job: state and phase, next and last run times, last result and
 * error, the attempt counter against its maximum, and progress.
 */
using BackupToDriveService.Core.Scheduling;

namespace BackupToDriveService.Core.Models;

public class JobRuntimeStatus
{
    public Guid JobId { get; set; }

    public string Name { get; set; } = string.Empty;

    public JobState State { get; set; }

    public DateTime? NextRunAt { get; set; }

    public DateTime? LastRunAt { get; set; }

    public RunResult? LastResult { get; set; }

    public string? LastErrorMessage { get; set; }

    public int CurrentAttempt { get; set; }

    public int MaxAttempts { get; set; }

    public BackupPhase Phase { get; set; }

    // 0-100; -1 = bilinmiyor.
    public int ProgressPercent { get; set; } = -1;
}
