using BackupToDriveService.Core.Models;

namespace BackupToDriveService.Core.Transfer;

/// <summary>Zarfın içine şifrelenerek konan asıl yük.</summary>
public class ConfigPackagePayload
{
    /// <summary>
    /// Either part may be null when the package leaves it out; IncludesGlobalSettings tells which.
    /// </summary>
    public List<BackupJob>? Jobs { get; set; }

    public GlobalSettings? GlobalSettings { get; set; }
}
