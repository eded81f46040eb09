/*
 * Reasons a license check can fail; None means no problem.
 */
namespace BackupToDriveService.Core.Licensing;

public enum LicenseIssue
{
    None,
    NotActivated,
    SignatureInvalid,
    Expired,
    Revoked,
    MachineMismatch
}
