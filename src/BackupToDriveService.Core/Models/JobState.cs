/*
 * Possible states of a backup job: idle, running or disabled.
 */
namespace BackupToDriveService.Core.Models;

public enum JobState
{
    Idle,
    Running,
    Disabled
}
