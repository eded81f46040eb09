/*
 * Drives licence renewal and notice mail from a ServiceHost against local HTTP and SMTP endpoints
 * in a sandboxed data root. The renewal tests check what RenewOnceAsync records in
 * LicenseRenewalStore for a refusal, an answer that cannot be verified and an unreachable server,
 * and that the current licence stays as it was; the last test checks that an expiry notice is
 * mailed once per key and licence.
 */
using System.Diagnostics;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Licensing;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Service;

namespace BackupToDriveService.Tests;

public class LicenseRenewalTests
{
    private static LicenseServerSettings Server(string url) => new() { Enabled = true, RenewUrl = url };

    [Fact]
    public async Task RenewalAgainstTheStandInServer_RecordsTheRefusal_AndLeavesTheLicenceAsItWas()
    {
        using var sandbox = new DataRootSandbox();
        File.WriteAllText(AppPaths.LicenseFile, LicensingTests.UnsignedLicense());
        var port = LocalHttpServer.FreePort();
        // The first line of the python3 script's output is read and checked before any request is
        // made.
        using var standIn = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repo.Root, "stubs", "license-server.py")}\" {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        try
        {
            Assert.Contains("stand-in", standIn.StandardOutput.ReadLine());
            using var service = new ServiceHost();
            var license = service.Get<LicenseService>();
            var before = license.Current;

            var state = await service.Get<LicenseRenewalService>().RenewOnceAsync(Server($"http://127.0.0.1:{port}/api/btd/license/renew"), CancellationToken.None);

            Assert.StartsWith("Lisans sunucusu yenilemeyi reddetti (403)", state.LastError);
            var stored = LicenseRenewalStore.Load();
            Assert.NotNull(stored.LastAttemptUtc);
            // A refusal counts only as an attempt: no success, revocation or status is stored,
            // just the time and the error text.
            Assert.Equal((null, null, (LicenseRenewalStatus?)null), (stored.LastSuccessUtc, stored.RevokedUtc, stored.LastStatus));
            Assert.Equal(state.LastError, stored.LastError);
            // The script's next output line must contain this machine's fingerprint, showing it
            // was sent with the request.
            Assert.Contains(MachineFingerprint.Current, standIn.StandardOutput.ReadLine());
            Assert.Equal((before.State, before.Issue), (license.Current.State, license.Current.Issue));
        }
        finally
        {
            // Killed in finally so a failed assertion does not leave the process running.
            standIn.Kill();
        }
    }

    [Fact]
    public async Task AnUnsignedAnswerThatSaysRevoked_DoesNotRevoke_AndAnUnreachableServerIsRecorded()
    {
        using var sandbox = new DataRootSandbox();
        using var fake = new LocalHttpServer("{\"Status\":\"Revoked\",\"ServerTimeUtc\":\"2026-12-01T00:00:00Z\"}");
        using var service = new ServiceHost();
        var renewal = service.Get<LicenseRenewalService>();

        var state = await renewal.RenewOnceAsync(Server(fake.Url), CancellationToken.None);
        Assert.StartsWith("Lisans sunucusunun yanıtı doğrulanamadı", state.LastError);
        // An answer that says Revoked but cannot be verified changes neither the revocation time
        // nor the stored status.
        Assert.Null(LicenseRenewalStore.Load().RevokedUtc);
        Assert.Null(LicenseRenewalStore.Load().LastStatus);

        var unreachable = await renewal.RenewOnceAsync(Server($"http://127.0.0.1:{LocalHttpServer.FreePort()}/"), CancellationToken.None);
        Assert.StartsWith("Lisans sunucusuna ulaşılamadı", unreachable.LastError);
        // No licence file was written in this sandbox, so the state is Missing.
        Assert.Equal(LicenseState.Missing, service.Get<LicenseService>().Current.State);
    }

    [Fact]
    public async Task APlannedNotice_IsMailedOncePerKeyAndLicence()
    {
        using var sandbox = new DataRootSandbox();
        using var smtp = new FakeSmtpServer();
        var settings = new GlobalSettings();
        settings.Email = new EmailSettingsData { SmtpHost = "127.0.0.1", SmtpPort = smtp.Port, UseSsl = false, FromAddress = "yedek@example.com", ToAddresses = ["bt@example.com"] };
        new ConfigStore().SaveGlobalSettings(settings);
        using var service = new ServiceHost();
        var notices = service.Get<LicenseNoticeService>();
        var now = DateTimeOffset.UtcNow;
        var expiry = now.AddDays(10);
        // Evaluates licence L-7 for this machine, expiring at the given time, as of when, and asks
        // for a notice at that moment.
        Task<bool> SendAt(DateTimeOffset expires, DateTimeOffset when) => notices.SendNoticeIfDueAsync(LicenseEvaluator.Evaluate(
            new LicensePayload { LicenseId = "L-7", Customer = "Müşteri", ExpiresUtc = expires, Fingerprint = MachineFingerprint.Current },
            MachineFingerprint.Current, when, null), when, CancellationToken.None);

        // Ten days before expiry the first notice is due and sent, and its subject names 10 days.
        Assert.True(await SendAt(expiry, now));
        // One day later the same licence and key give no second mail.
        Assert.False(await SendAt(expiry, now.AddDays(1)));
        // A payload with only a fingerprint set yields no notice.
        Assert.False(await notices.SendNoticeIfDueAsync(LicenseEvaluator.Evaluate(new LicensePayload { Fingerprint = MachineFingerprint.Current }, MachineFingerprint.Current, now, null), now, CancellationToken.None));

        Assert.True(Repo.WaitFor(() => smtp.Messages.Count == 1));
        var mail = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(smtp.Messages[0])));
        Assert.Equal("[BackupToDrive] Lisansınız 10 gün sonra doluyor", mail.Subject);
        Assert.Contains("Lisans no     : L-7", mail.TextBody);

        // The renewed licence's "expiry-14" is the key last sent for the old one, and still goes out.
        Assert.True(await SendAt(expiry.AddYears(1), expiry.AddYears(1).AddDays(-10)));
        // Waiting for a second message confirms the renewed licence's notice was actually
        // delivered.
        Assert.True(Repo.WaitFor(() => smtp.Messages.Count == 2));
    }
}
