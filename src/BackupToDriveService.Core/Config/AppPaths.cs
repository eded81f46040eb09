/*
 * Builds every on-disk location the service uses from one data root. That root is a
 * BackupToDriveService folder under the machine-wide application data folder, or under
 * C:\ProgramData when that lookup comes back blank. Per-job token folders and history files are
 * named by the job id in "N" form, which is 32 hex digits with no hyphens. EnsureDirectories
 * creates the root plus the history, token and log folders; it does not create the updates folder
 * or per-job subfolders.
 */
namespace BackupToDriveService.Core.Config;

public static class AppPaths
{
    public static string GlobalSettingsFile => Path.Combine(DataRoot, "global-settings.json");
    public static string JobsFile => Path.Combine(DataRoot, "jobs.json");
    public static string HistoryFolder => Path.Combine(DataRoot, "history");
    public static string OAuthTokenRoot => Path.Combine(DataRoot, "oauth-token");
    public static string LogsFolder => Path.Combine(DataRoot, "logs");
    public static string UpdatesFolder => Path.Combine(DataRoot, "updates");
    public static string LicenseFile => Path.Combine(DataRoot, "license.json");
    public static string SecretKeyFile => Path.Combine(DataRoot, "secret-key.dat");
    public static string TimeAnchorFile => Path.Combine(DataRoot, "time-anchor.json");
    public static string LicenseStateFile => Path.Combine(DataRoot, "license-state.json");
    public static string LicenseNotifyStateFile => Path.Combine(DataRoot, "license-notify-state.json");
    public static string LicenseRenewalStateFile => Path.Combine(DataRoot, "license-renewal-state.json");

    /// <summary>Job'a özgü OAuth token klasörü (klasör adı job id'sidir).</summary>
    public static string JobOAuthTokenPath(Guid jobId) => Path.Combine(OAuthTokenRoot, jobId.ToString("N"));

    public static string DefaultOAuthTokenPath => Path.Combine(OAuthTokenRoot, "default");

    /// <summary>
    /// A job id gives history\&lt;32 hex digits&gt;.json under the data root, so each job has its
    /// own history file.
    /// </summary>
    public static string HistoryFile(Guid jobId) => Path.Combine(HistoryFolder, jobId.ToString("N") + ".json");

    /// <summary>
    /// Directory.CreateDirectory does nothing for a folder that already exists, so callers can run
    /// this before every read or write.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(HistoryFolder);
        Directory.CreateDirectory(OAuthTokenRoot);
        Directory.CreateDirectory(LogsFolder);
    }

    // Not: Servis Local System olarak çalıştığında Environment.SpecialFolder.CommonApplicationData
    // zaten C:\ProgramData\ verir - %ProgramData% taklidi gereksiz ve yanlış olurdu.
    private static string ResolveDataRoot()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(string.IsNullOrWhiteSpace(programData) ? @"C:\ProgramData" : programData,
                            "BackupToDriveService");
    }

    /// <summary>
    /// This is resolved once, when the type is first used; every other path is recombined from it
    /// on each access.
    /// </summary>
    public static string DataRoot { get; } = ResolveDataRoot();
}
