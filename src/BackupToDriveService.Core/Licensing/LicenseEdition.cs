/*
 * Edition kinds a license can carry: subscription, trial or perpetual.
 */
namespace BackupToDriveService.Core.Licensing;

public enum LicenseEdition
{
    Subscription,
    Trial,
    Perpetual
}
