/*
 * Kinds of schedule trigger: daily, weekly, interval, monthly or one-time.
 */
namespace BackupToDriveService.Core.Scheduling;

public enum TriggerKind
{
    Daily,
    Weekly,
    Interval,
    Monthly,
    OneTime
}
