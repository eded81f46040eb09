/*
 * Runs whole backup jobs through BackupOrchestrator into folders inside a per-test sandbox, then
 * checks the history entry each run returns (result, attempt count, warning and error text) and
 * the zips left behind. Build wires the real BackupManager, a GoogleDriveService,
 * SqlServiceController and a disabled EmailNotifier, and hands back the manager's log so tests can
 * read its lines. RegisterStoppableService writes a service record straight into
 * ServiceController.StateFile, which is how SQL services exist for these runs.
 */
using System.IO.Compression;
using System.ServiceProcess;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupToDriveService.Tests;

/// <summary>A backup run as the service wires it: BackupOrchestrator over BackupManager, to a local folder.</summary>
public class BackupRunTests
{
    /// <summary>
    /// Only the manager's log is captured, because the assertions on warnings and SQL service
    /// messages read lines written by BackupManager.
    /// </summary>
    private static (BackupOrchestrator Orchestrator, ListLogger<BackupManager> Log) Build(BackupJob job, GoogleDriveSettingsData? drive = null)
    {
        var log = new ListLogger<BackupManager>();
        var sql = new SqlServiceController(NullLogger<SqlServiceController>.Instance);
        var manager = new BackupManager(log, job, new GoogleDriveService(NullLogger<GoogleDriveService>.Instance, drive ?? new GoogleDriveSettingsData()), sql);
        var email = new EmailNotifier(NullLogger<EmailNotifier>.Instance, new EmailSettingsData { Enabled = false }, new NotificationTemplates(), job.Name, true, true);
        return (new BackupOrchestrator(NullLogger<BackupOrchestrator>.Instance, job, manager, email, sql), log);
    }

    /// <summary>
    /// A zero free-space minimum and zero retry delay keep the disk check out of the way and make
    /// retries immediate; no DriveFolderId is set, so the local folder is the destination.
    /// </summary>
    private static BackupJob LocalJob(DataRootSandbox sandbox, params string[] sources) => new()
    {
        Name = "Test",
        SourceFolders = sources.ToList(),
        TempFolder = sandbox.Dir("temp"),
        LocalBackupFolder = sandbox.Dir("local"),
        MinimumFreeDiskSpaceGB = 0,
        RetryDelaySeconds = 0
    };

    [Fact]
    public async Task Run_ZipsReachableSources_SkipsMissingOne_KeepsNewestLocalCopies_RestartsSqlServices()
    {
        using var sandbox = new DataRootSandbox();
        var a = sandbox.Dir("src/Alpha");
        var b = sandbox.Dir("src/Beta");
        File.WriteAllText(Path.Combine(a, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(b, "sub"));
        File.WriteAllText(Path.Combine(b, "sub", "b.txt"), "beta");
        // A path under the sandbox that is never created, so one of the three sources is
        // unreachable.
        var missing = Path.Combine(sandbox.TempDir, "yok");

        var job = LocalJob(sandbox, a, b, missing);
        // Retention 2 with two old zips already present: after the run the new zip and
        // Backup_old2.zip should remain and Backup_old1.zip be pruned.
        job.LocalRetentionCount = 2;
        job.SqlServiceNames = ["MSSQL$TEST"];
        File.WriteAllText(Path.Combine(job.LocalBackupFolder, "Backup_old1.zip"), "x");
        // Pauses of just over a second give each file a distinct write time, so old1, old2 and the
        // new zip order clearly by age.
        Thread.Sleep(1100);
        File.WriteAllText(Path.Combine(job.LocalBackupFolder, "Backup_old2.zip"), "x");
        Thread.Sleep(1100);
        RegisterStoppableService("MSSQL$TEST");

        var (orchestrator, log) = Build(job);
        var entry = await orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal(RunResult.Success, entry.Result);
        // A missing source is a warning, not a failure: the run still succeeds and names the path
        // in both the entry and a log line.
        Assert.Contains(missing, entry.Warning);
        Assert.Contains(log.Lines, l => l.StartsWith("Warning") && l.Contains(missing));

        var zips = Directory.GetFiles(job.LocalBackupFolder).Select(Path.GetFileName).OrderBy(n => n).ToList();
        Assert.Equal(2, zips.Count);
        Assert.DoesNotContain("Backup_old1.zip", zips);
        Assert.Contains("Backup_old2.zip", zips);
        var newZip = Path.Combine(job.LocalBackupFolder, zips.Single(n => n != "Backup_old2.zip"));
        using (var archive = ZipFile.OpenRead(newZip))
        {
            var names = archive.Entries.Select(e => e.FullName).ToList();
            // Entries keep each source's full path with the colon dropped and backslashes turned
            // to slashes, so a source C:\T\src\Alpha would give C/T/src/Alpha/a.txt.
            Assert.Contains(a.Replace(":", "").Replace('\\', '/') + "/a.txt", names);
            Assert.Contains(b.Replace(":", "").Replace('\\', '/') + "/sub/b.txt", names);
        }
        // The run must leave TempFolder empty, whatever it wrote there while working.
        Assert.Empty(Directory.GetFiles(job.TempFolder));

        // The service is stopped before backing up, as the log line shows, and must be Running
        // again afterwards.
        Assert.Contains(log.Lines, l => l.Contains("Yedekleme öncesi servisler durduruluyor: MSSQL$TEST"));
        using var sc = new ServiceController("MSSQL$TEST");
        Assert.Equal(ServiceControllerStatus.Running, sc.Status);
    }

    [Fact]
    public async Task SingleSource_IsStoredUnderItsFolderName()
    {
        using var sandbox = new DataRootSandbox();
        var a = sandbox.Dir("Veriler");
        File.WriteAllText(Path.Combine(a, "a.txt"), "alpha");
        var job = LocalJob(sandbox, a);

        var entry = await Build(job).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal(RunResult.Success, entry.Result);
        using var archive = ZipFile.OpenRead(Directory.GetFiles(job.LocalBackupFolder).Single());
        // With a single source the entry drops the full-path prefix and starts at the folder's own
        // name.
        Assert.Equal("Veriler/a.txt", archive.Entries.Single().FullName);
    }

    [Fact]
    public async Task LocalFolderThatIsTheTempFolder_KeepsItsZip_AndPrunesOlderOnes()
    {
        using var sandbox = new DataRootSandbox();
        var job = LocalJob(sandbox, sandbox.Dir("Veriler"));
        // Local and temp folder are the same: the fresh zip must survive temp cleanup, while
        // retention 1 still removes the older Backup_old.zip.
        job.LocalBackupFolder = job.TempFolder;
        job.LocalRetentionCount = 1;
        File.WriteAllText(Path.Combine(job.TempFolder, "Backup_old.zip"), "x");
        Thread.Sleep(1100);

        var entry = await Build(job).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal(RunResult.Success, entry.Result);
        Assert.StartsWith("Backup_", Path.GetFileName(Directory.GetFiles(job.TempFolder).Single()));
        Assert.False(File.Exists(Path.Combine(job.TempFolder, "Backup_old.zip")));
    }

    [Fact]
    public async Task JobWithoutSources_FailsOnce_WithoutRetry()
    {
        using var sandbox = new DataRootSandbox();
        var job = LocalJob(sandbox);
        // RetryCount 2 would allow retries, yet a job with no sources fails after one attempt, so
        // this error counts as permanent.
        job.RetryCount = 2;

        var entry = await Build(job).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal(RunResult.Failed, entry.Result);
        Assert.Equal(1, entry.AttemptCount);
        Assert.Contains("kaynak klasör", entry.ErrorMessage);
    }

    [Fact]
    public async Task UnreachableSources_AndNoDestination_AreBothPermanentFailures()
    {
        using var sandbox = new DataRootSandbox();
        var job = LocalJob(sandbox, Path.Combine(sandbox.TempDir, "yok"));
        var noTarget = LocalJob(sandbox, sandbox.Dir("var"));
        // An empty LocalBackupFolder and no DriveFolderId leave the run without a destination; the
        // message asks for at least one.
        noTarget.LocalBackupFolder = string.Empty;

        var unreachable = await Build(job).Orchestrator.RunWithRetryAsync(CancellationToken.None);
        var untargeted = await Build(noTarget).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal((RunResult.Failed, 1), (unreachable.Result, unreachable.AttemptCount));
        Assert.Contains("Hiçbir kaynak klasöre erişilemedi", unreachable.ErrorMessage);
        Assert.Equal((RunResult.Failed, 1), (untargeted.Result, untargeted.AttemptCount));
        Assert.Contains("En az biri", untargeted.ErrorMessage);
    }

    [Fact]
    public async Task ADriveUploadThatDoesNotComplete_IsRetried()
    {
        using var sandbox = new DataRootSandbox();
        // A service account whose token endpoint on this machine does not answer, so the upload
        // stops before it reaches Drive, as it would on a dropped network.
        var pem = new System.Diagnostics.Process { StartInfo = { FileName = "openssl", Arguments = "genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:1024", UseShellExecute = false, RedirectStandardOutput = true } };
        pem.Start();
        var keyFile = Path.Combine(sandbox.TempDir, "hesap.json");
        File.WriteAllText(keyFile, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["client_email"] = "yedek@example.iam.gserviceaccount.com",
            ["private_key"] = pem.StandardOutput.ReadToEnd(),
            ["token_uri"] = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/token"
        }));
        var job = LocalJob(sandbox, sandbox.Dir("src"));
        job.DriveFolderId = "klasor";
        // RetryCount 1 means one retry, so the failed upload is expected to make 2 attempts in
        // all.
        job.RetryCount = 1;

        var entry = await Build(job, new GoogleDriveSettingsData { AuthMethod = "ServiceAccount", ServiceAccountKeyPath = keyFile }).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal((RunResult.Failed, 2), (entry.Result, entry.AttemptCount));
        Assert.StartsWith("Google Drive'a yükleme başarısız oldu", entry.ErrorMessage);
    }

    [Fact]
    public async Task InsufficientDiskSpace_GivesDiskSpaceAlert()
    {
        using var sandbox = new DataRootSandbox();
        var job = LocalJob(sandbox, sandbox.Dir("src"));
        // A minimum of 100,000,000 GB exceeds any disk, so the free-space check fails and no retry
        // follows.
        job.MinimumFreeDiskSpaceGB = 100_000_000;

        var entry = await Build(job).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal(RunResult.DiskSpaceAlert, entry.Result);
        Assert.Equal(1, entry.AttemptCount);
    }

    [Fact]
    public async Task CancelledRun_GivesCancelled()
    {
        using var sandbox = new DataRootSandbox();
        var job = LocalJob(sandbox, sandbox.Dir("src"));
        using var cts = new CancellationTokenSource();
        // Cancelled before the run starts, so no zip may reach the local folder.
        cts.Cancel();

        var entry = await Build(job).Orchestrator.RunWithRetryAsync(cts.Token);

        Assert.Equal(RunResult.Cancelled, entry.Result);
        Assert.Empty(Directory.GetFiles(job.LocalBackupFolder));
    }

    [Fact]
    public async Task AnUnknownSqlService_FailsTheRunAtOnce_AndDetectionListsTheInstalledOnes()
    {
        using var sandbox = new DataRootSandbox();
        RegisterStoppableService("MSSQL$TEST");
        var job = LocalJob(sandbox, sandbox.Dir("src"));
        // YOK matches no registered service; the run fails at once with that name in the message.
        job.SqlServiceNames = ["YOK"];

        var entry = await Build(job).Orchestrator.RunWithRetryAsync(CancellationToken.None);

        Assert.Equal((RunResult.Failed, 1), (entry.Result, entry.AttemptCount));
        Assert.Contains("YOK", entry.ErrorMessage);
        // Detection lists the one service RegisterStoppableService put in the state file, with its
        // display name and its status as text.
        Assert.Equal([("MSSQL$TEST", "SQL Server (TEST)", "Running")], SqlServiceController.DetectSqlServices());
    }

    /// <summary>Adds a running service without a program to the service-control stand-in, as sc.exe would.</summary>
    internal static void RegisterStoppableService(string name)
    {
        var file = ServiceController.StateFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Overwrites the whole state file, so it then holds only this service; with no BinPath,
        // the ServiceController shown above records its state without launching a process.
        File.WriteAllText(file, "{\"" + name + "\":{\"DisplayName\":\"SQL Server (TEST)\",\"Status\":\"Running\"}}");
    }
}
