/*
 * Starts the real service host in-process through ServiceHost and reaches it only over its named
 * pipe or through its registered services. The tests check job listing and reload, the refusals an
 * unlicensed install gives, log streaming to a subscriber, skipped scheduled runs and the update
 * check's signature refusal. Each test prepares its data-root files in a DataRootSandbox before
 * the host starts, because the host reads them at startup.
 */
using System.Text;
using System.Text.Json;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Scheduling;
using BackupToDriveService.Core.Updates;
using BackupToDriveService.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Tests;

/// <summary>The service host as Program builds it, reached through its pipe as the tool reaches it.</summary>
public sealed class ServiceHost : IDisposable
{
    public ServiceHost()
    {
        // A fresh pipe name per host keeps hosts from different tests, or an installed service,
        // from answering each other's clients.
        PipeName = "btd-test-" + Guid.NewGuid().ToString("N");
        Hub = new LogBroadcastHub();
        // The pipe name is passed as a configuration command-line override, the same form Program
        // receives its arguments in.
        Host = Program.BuildHost(["--IpcSettings:PipeName=" + PipeName], Hub);
        Host.Start();
        Client = new PipeClient(PipeName);
    }

    public string PipeName { get; }
    public LogBroadcastHub Hub { get; }
    public IHost Host { get; }
    public PipeClient Client { get; }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        // Stopping waits at most ten seconds, then the host is disposed regardless.
        Host.StopAsync().Wait(10000);
        Host.Dispose();
    }
}

public class ServiceTests
{
    [Fact]
    public async Task Pipe_ListsJobs_Reloads_AndRefusesRunNowAndUnsignedLicences()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var first = new BackupJob { Id = sandbox.Track(Guid.NewGuid()), Name = "Birinci" };
        // Jobs are saved before the host starts, so its first status already lists them.
        store.SaveJobs([first]);
        using var service = new ServiceHost();

        var status = await service.Client.GetStatusAsync();
        Assert.True(status!.Success);
        Assert.Equal(["Birinci"], status.Statuses!.Select(s => s.Name));
        Assert.Equal(BackupToDriveService.Core.AppVersion.Current, status.ServiceVersion);
        Assert.Equal(BackupToDriveService.Core.Licensing.LicenseState.Missing, status.License!.State);
        Assert.NotNull(status.Update);

        store.SaveJobs([first, new BackupJob { Id = sandbox.Track(Guid.NewGuid()), Name = "İkinci", Enabled = false }]);
        // After the reload the added job is listed, and its state reads Disabled.
        Assert.True((await service.Client.ReloadConfigAsync())!.Success);
        var reloaded = (await service.Client.GetStatusAsync())!.Statuses!;
        Assert.Equal(JobState.Disabled, reloaded.Single(s => s.Name == "İkinci").State);

        // Without a license, run-now is refused with the not-activated headline, and cancel finds
        // no running job.
        var runNow = await service.Client.RunNowAsync(first.Id);
        Assert.Equal((false, "Yazılım etkinleştirilmedi"), (runNow!.Success, runNow.Error));
        Assert.Equal("İptal edilecek çalışan bir görev bulunamadı.", (await service.Client.CancelRunAsync(first.Id))!.Error);

        // Blank text is refused before any parsing; an unsigned file gets a general message with
        // the signature error appended as detail, and nothing is written.
        Assert.Equal("Lisans dosyası boş.", (await service.Client.InstallLicenseAsync(" "))!.Error);
        var unsigned = await service.Client.InstallLicenseAsync(LicensingTests.UnsignedLicense());
        Assert.False(unsigned!.Success);
        Assert.StartsWith("Bu dosya geçerli bir lisans dosyası değil.", unsigned.Error);
        Assert.Contains("Ayrıntı: İmza", unsigned.Error);
        Assert.False(File.Exists(AppPaths.LicenseFile));

        // A pipe nobody listens on makes Ping return null instead of throwing.
        Assert.Null(await new PipeClient("btd-test-yok").PingAsync());
    }

    [Fact]
    public async Task ALineLoggedInTheService_ReachesALogSubscriber()
    {
        using var sandbox = new DataRootSandbox();
        using var service = new ServiceHost();
        var received = new List<PipeLogEvent>();
        using var cts = new CancellationTokenSource();
        var connected = new TaskCompletionSource<bool>();

        // The onConnected callback signals that the subscription is open; logging before it fires
        // could emit the line before anyone listens, and the line would be lost.
        var subscription = service.Client.SubscribeLogsAsync(e => { lock (received) received.Add(e); }, cts.Token, () => connected.TrySetResult(true));
        Assert.True(await Task.WhenAny(connected.Task, Task.Delay(5000)) == connected.Task);
        service.Get<ILoggerFactory>().CreateLogger("Test").LogWarning("Deneme satırı {No}", 42);

        // The message template is rendered, so 42 appears in the text, and the level arrives as
        // its name.
        Assert.True(Repo.WaitFor(() => { lock (received) return received.Any(e => e.Message == "Deneme satırı 42" && e.Level == "Warning"); }));
        cts.Cancel();
        // Cancelling the token must end the subscription task within five seconds.
        Assert.True(await Task.WhenAny(subscription, Task.Delay(5000)) == subscription);
    }

    [Fact]
    public void WithoutALicence_ADueJobIsRecordedAsSkipped_AndItsNextRunMoves()
    {
        using var sandbox = new DataRootSandbox();
        // A one-second interval makes the job due almost at once after start; Track lets the
        // sandbox delete its history file.
        var job = new BackupJob { Id = sandbox.Track(Guid.NewGuid()), Name = "Sık", Triggers = [new TriggerDefinition { Kind = TriggerKind.Interval, IntervalPeriod = TimeSpan.FromSeconds(1) }] };
        new ConfigStore().SaveJobs([job]);
        using var service = new ServiceHost();
        var runner = service.Get<MultiJobRunner>();

        // The due run is recorded as Skipped with the not-activated message, zero attempts and a
        // history entry, and its next run moves past the skipped one.
        Assert.True(Repo.WaitFor(() => runner.GetStatuses().Single().LastResult == RunResult.Skipped));
        var status = runner.GetStatuses().Single();
        Assert.Equal("Yazılım etkinleştirilmedi", status.LastErrorMessage);
        Assert.True(status.NextRunAt > status.LastRunAt);
        var entry = new ConfigStore().LoadHistory(job.Id).First();
        Assert.Equal((RunResult.Skipped, 0, "Yazılım etkinleştirilmedi"), (entry.Result, entry.AttemptCount, entry.ErrorMessage));
    }

    [Fact]
    public void UpdateCheck_AgainstAnUnsignedManifest_IsRefused_AndNothingCanBeInstalled()
    {
        using var sandbox = new DataRootSandbox();
        // The manifest offers a far higher version but is wrapped with a signature not made with
        // the product key.
        var manifest = JsonSerializer.Serialize(new UpdateManifest { Version = "99.0.0", DownloadUrl = "http://127.0.0.1:1/setup.exe" });
        using var server = new LocalHttpServer(JsonSerializer.Serialize(new
        {
            FormatVersion = 1,
            PayloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)),
            Signature = Convert.ToBase64String(new byte[256])
        }));
        var settings = new GlobalSettings();
        settings.Update.ManifestUrl = server.Url + "stable.json";
        // Settings are saved before the host starts, so the update service uses the local manifest
        // URL.
        new ConfigStore().SaveGlobalSettings(settings);
        using var service = new ServiceHost();
        var updates = service.Get<UpdateBackgroundService>();

        updates.RequestImmediateCheck();
        // The check fails on the signature, so no version is offered although the manifest was
        // fetched.
        Assert.True(Repo.WaitFor(() => updates.Status.State == UpdateState.Failed));
        Assert.Equal("İmza geçersiz - dosya değiştirilmiş olabilir.", updates.Status.Error);
        Assert.Null(updates.Status.AvailableVersion);
        Assert.Contains(server.Requests, r => r.StartsWith("GET /stable.json"));

        // With nothing downloaded, install is refused, and a download request is refused as well.
        Assert.Equal((false, "Kurulmaya hazır, indirilmiş bir güncelleme yok. Önce güncellemeyi indirin."), updates.RequestInstallNow());
        Assert.False(updates.RequestDownloadNow().Ok);
    }
}
