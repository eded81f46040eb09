/*
 * Drives the tool's configuration import and its service controls through static entry points,
 * without opening any dialog. The import test writes a package from a saved store and then changes
 * the store. It then applies the package twice: first appending jobs only, then replacing both
 * jobs and settings. The service test puts a folder of helper executables first on PATH and a
 * fresh pipe name in the environment. It steps the installer through install, stop, restart and
 * uninstall, and restores both variables in a finally block.
 */
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Transfer;
using BackupToDriveService.UI;
using BackupToDriveService.UI.Forms;

namespace BackupToDriveService.Tests;

/// <summary>The tool's service page and its export and import, without the dialogs around them.</summary>
public class ToolServiceTests
{
    [Fact]
    public void AnExport_ReadBackThroughTheToolsImport_AppendsOrReplacesTheJobs()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var protector = Repo.NewProtector();
        var exported = new BackupJob { Name = "A", EmailOverride = new EmailSettingsData { Password = protector.Encrypt("görev-şifresi") } };
        store.SaveJobs([exported]);
        store.SaveGlobalSettings(new GlobalSettings { Email = new EmailSettingsData { SmtpHost = "smtp.example" } });
        var path = Path.Combine(sandbox.TempDir, "paket.btdpkg");
        new ConfigPackageService(protector).Export(path, store.LoadJobs(), store.LoadGlobalSettings(), includeSecrets: true, passphrase: "parola");

        // The store is changed after export so that each import's effect can be told apart from
        // what was already there.
        store.SaveJobs([exported, new BackupJob { Name = "B" }]);
        store.SaveGlobalSettings(new GlobalSettings { Email = new EmailSettingsData { SmtpHost = "başka" } });
        // Each call reads and decrypts the file again, so the two imports below get separate
        // payloads.
        ConfigPackagePayload Open() => new ConfigPackageService(protector).Open(ConfigPackageService.ReadEnvelope(path), "parola");

        MainForm.ApplyImport(store, Open(), importJobs: true, importSettings: false, ImportMode.Append);
        var appended = store.LoadJobs();
        Assert.Equal(["A", "B", "A"], appended.Select(j => j.Name));
        // Three distinct Ids show that the appended copy of A got a new Id, rather than the
        // exported one it shares with the A already stored.
        Assert.Equal(3, appended.Select(j => j.Id).Distinct().Count());
        Assert.Equal("başka", store.LoadGlobalSettings().Email.SmtpHost);

        // Replace leaves only the exported job, with its Id kept and its password still readable
        // by the same protector.
        MainForm.ApplyImport(store, Open(), importJobs: true, importSettings: true, ImportMode.Replace);
        var replaced = store.LoadJobs().Single();
        Assert.Equal(exported.Id, replaced.Id);
        Assert.Equal("görev-şifresi", protector.Decrypt(replaced.EmailOverride!.Password));
        Assert.Equal("smtp.example", store.LoadGlobalSettings().Email.SmtpHost);
    }

    [Fact]
    public void ServicePage_InstallsStartsStopsAndRemovesTheService_ThroughTheServiceControlStandIn()
    {
        using var sandbox = new DataRootSandbox();
        // A fresh name per run keeps this service's pipe apart from any other run's.
        var pipeName = "btd-test-" + Guid.NewGuid().ToString("N");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes ahead of every other PATH entry for this process and for the processes
        // it starts.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs") + Path.PathSeparator + path);
        // The started service reads its pipe name from the environment it inherits.
        Environment.SetEnvironmentVariable("IpcSettings__PipeName", pipeName);
        try
        {
            var client = new PipeClient(pipeName);
            Assert.Equal("Kurulu değil", ServiceInstaller.GetStatusText());
            Assert.False(ServiceInstaller.Start().Success);

            // The running status is checked next with no separate Start call, and the ping after
            // it is given up to 60 seconds to answer.
            Assert.Equal((true, null), ServiceInstaller.Install(Path.Combine(AppContext.BaseDirectory, "BackupToDriveService.Service.exe")));
            Assert.Equal("Çalışıyor", ServiceInstaller.GetStatusText());
            Assert.True(Repo.WaitFor(() => client.PingAsync().Result is { Success: true }, 60000));
            Assert.False(ServiceInstaller.Install(Path.Combine(AppContext.BaseDirectory, "BackupToDriveService.Service.exe")).Success);

            Assert.Equal((true, null), ServiceInstaller.Stop());
            Assert.Equal("Durdu", ServiceInstaller.GetStatusText());
            Assert.Null(client.PingAsync().Result);

            Assert.Equal((true, null), ServiceInstaller.Restart());
            Assert.True(ServiceInstaller.IsRunning());

            Assert.Equal((true, null), ServiceInstaller.Uninstall());
            Assert.False(ServiceInstaller.IsInstalled());
            Assert.Equal((false, "Servis exe dosyası bulunamadı: /yok.exe"), ServiceInstaller.Install("/yok.exe"));
        }
        finally
        {
            // Runs whatever the outcome, so a failed step still gets a stop attempt; its result is
            // ignored.
            ServiceInstaller.Stop();
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("IpcSettings__PipeName", null);
        }
    }
}
