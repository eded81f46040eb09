/*
 * Controls update checks: whether to check and install automatically, the manifest location, and
 * the check interval, four hours by default.
 */
namespace BackupToDriveService.Core.Models;

public class UpdateSettings
{
    public bool CheckForUpdates { get; set; } = true;

    public bool AutomaticInstall { get; set; } = true;

    public string ManifestUrl { get; set; } = "https://backup.calroria.example/updates/stable.json";

    public int CheckIntervalHours { get; set; } = 4;
}
