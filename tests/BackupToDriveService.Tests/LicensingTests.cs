/*
 * Tests the licensing core: LicenseService reading and installing the license file, the
 * LicenseEvaluator rules for expiry, grace, revocation and machine mismatch, fingerprint matching,
 * and TrustedClock's guard against a clock set back. Evaluator cases pass an explicit fingerprint
 * and a fixed Now, so they touch no files. Cases that use the service or the clock run inside a
 * DataRootSandbox, so the real data-root files are moved aside first. ServiceTests reuses
 * UnsignedLicense to exercise the pipe's install path.
 */
using System.Text;
using System.Text.Json;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Licensing;

namespace BackupToDriveService.Tests;

public class LicensingTests
{
    /// <summary>
    /// Fixed instant, so every expiry in the evaluator cases is a whole number of days away from
    /// it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    private const string Machine = "AAAA-BBBB-CCCC-DDDD";

    /// <summary>
    /// Defaults give a subscription with no expiry, seven grace days and a fingerprint equal to
    /// Machine; each case overrides only what it tests.
    /// </summary>
    private static LicensePayload Payload(LicenseEdition edition = LicenseEdition.Subscription, DateTimeOffset? expires = null, int graceDays = 7, string fingerprint = Machine)
        => new() { LicenseId = "L-1", Customer = "Müşteri", Edition = edition, ExpiresUtc = expires, GraceDays = graceDays, Fingerprint = fingerprint };

    /// <summary>A well-formed envelope whose signature was not made with the product key.</summary>
    internal static string UnsignedLicense() => JsonSerializer.Serialize(new
    {
        FormatVersion = 1,
        KeyId = "test",
        PayloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Payload(fingerprint: MachineFingerprint.Current)))),
        Signature = Convert.ToBase64String(new byte[256])
    });

    [Fact]
    public void WithoutALicenseFile_BackupsAreNotActivated()
    {
        using var sandbox = new DataRootSandbox();
        // With no license file the evaluation is Missing and backups are refused; the pipe and
        // scheduler tests expect the same not-activated headline.
        var evaluation = new LicenseService(new TrustedClock()).Current;

        Assert.Equal((LicenseState.Missing, LicenseIssue.NotActivated, false), (evaluation.State, evaluation.Issue, evaluation.BackupsAllowed));
        Assert.Equal("Yazılım etkinleştirilmedi", evaluation.Headline);
    }

    [Fact]
    public void TryInstallLicense_RefusesUnsignedAlteredAndBrokenFiles_WithoutWritingThem()
    {
        using var sandbox = new DataRootSandbox();
        var service = new LicenseService(new TrustedClock());

        // The unsigned envelope carries this machine's fingerprint, so only the signature check
        // can reject it.
        Assert.False(service.TryInstallLicense(UnsignedLicense(), out var unsigned));
        Assert.StartsWith("İmza", unsigned);
        // Each refusal is told apart by its message: a signature error, a read error for broken
        // JSON, and a version error naming the unsupported FormatVersion 9.
        Assert.False(service.TryInstallLicense("{ bozuk", out var broken));
        Assert.StartsWith("Dosya okunamadı", broken);
        Assert.False(service.TryInstallLicense("{\"FormatVersion\":9,\"PayloadBase64\":\"e30=\",\"Signature\":\"AAAA\"}", out var newer));
        Assert.Contains("(v9)", newer);
        // None of the refused inputs may reach disk.
        Assert.False(File.Exists(AppPaths.LicenseFile));

        // Writing the file directly bypasses TryInstallLicense; Invalidate is called so the next
        // Current is evaluated from that file, which must come out Invalid with SignatureInvalid.
        File.WriteAllText(AppPaths.LicenseFile, UnsignedLicense());
        service.Invalidate();
        Assert.Equal((LicenseState.Invalid, LicenseIssue.SignatureInvalid, false), (service.Current.State, service.Current.Issue, service.Current.BackupsAllowed));
    }

    [Fact]
    public void Evaluate_ExpiryRules()
    {
        // A null expiry gives Valid with no day count.
        var forever = LicenseEvaluator.Evaluate(Payload(), Machine, Now, null);
        Assert.Equal((LicenseState.Valid, true, (int?)null), (forever.State, forever.BackupsAllowed, forever.DaysLeft));

        // Ten days before expiry a subscription is ExpiringSoon, and the headline counts the days.
        var soon = LicenseEvaluator.Evaluate(Payload(expires: Now.AddDays(10)), Machine, Now, null);
        Assert.Equal((LicenseState.ExpiringSoon, (int?)10), (soon.State, soon.DaysLeft));
        Assert.Equal("Lisans geçerli - 10 gün kaldı", soon.Headline);

        // A trial twenty days from expiry stays Valid; its headline names the trial and its days
        // left.
        var trial = LicenseEvaluator.Evaluate(Payload(LicenseEdition.Trial, Now.AddDays(20)), Machine, Now, null);
        Assert.Equal((LicenseState.Valid, "Deneme sürümü - 20 gün kaldı"), (trial.State, trial.Headline));

        // Three days past expiry with GraceDays 7 leaves 7 - 3 = 4 days of grace, and backups
        // still run.
        var grace = LicenseEvaluator.Evaluate(Payload(expires: Now.AddDays(-3)), Machine, Now, null);
        Assert.Equal((LicenseState.Grace, LicenseIssue.Expired, true, (int?)4), (grace.State, grace.Issue, grace.BackupsAllowed, grace.DaysLeft));

        // Eight days past expiry exceeds the seven grace days, so backups stop.
        var stopped = LicenseEvaluator.Evaluate(Payload(expires: Now.AddDays(-8)), Machine, Now, null);
        Assert.Equal((LicenseState.Stopped, false), (stopped.State, stopped.BackupsAllowed));

        // A perpetual edition ignores its expiry date: it is Valid and has no day count.
        var perpetual = LicenseEvaluator.Evaluate(Payload(LicenseEdition.Perpetual, Now.AddDays(10)), Machine, Now, null);
        Assert.Equal((LicenseState.Valid, (int?)null), (perpetual.State, perpetual.DaysLeft));
    }

    [Fact]
    public void Evaluate_RevocationAndMachineMismatch_TheWorseVerdictWins()
    {
        // Revocation uses the same grace window as expiry: backups continue two days after it and
        // stop eight days after it.
        var revoked = LicenseEvaluator.Evaluate(Payload(), Machine, Now, null, revokedUtc: Now.AddDays(-2));
        Assert.Equal((LicenseState.Grace, LicenseIssue.Revoked, true), (revoked.State, revoked.Issue, revoked.BackupsAllowed));
        var revokedLong = LicenseEvaluator.Evaluate(Payload(), Machine, Now, null, revokedUtc: Now.AddDays(-8));
        Assert.Equal((LicenseState.Stopped, false), (revokedLong.State, revokedLong.BackupsAllowed));

        // With no first-mismatch time, the mismatch grace is expected to be 7 days although the
        // payload's GraceDays is 3, so that window does not come from GraceDays.
        var newMismatch = LicenseEvaluator.Evaluate(Payload(graceDays: 3), "ZZZZ-0000", Now, null);
        Assert.Equal((LicenseState.Grace, LicenseIssue.MachineMismatch, (int?)7), (newMismatch.State, newMismatch.Issue, newMismatch.DaysLeft));
        Assert.Contains("ZZZZ-0000", newMismatch.MismatchDescription);

        // A mismatch first seen ten days ago has used up that window, and an expiry a hundred days
        // away does not save it.
        var oldMismatch = LicenseEvaluator.Evaluate(Payload(expires: Now.AddDays(100)), "ZZZZ-0000", Now, Now.AddDays(-10));
        Assert.Equal((LicenseState.Stopped, LicenseIssue.MachineMismatch), (oldMismatch.State, oldMismatch.Issue));

        // An expiry thirty days past already stops backups, so this stricter verdict wins over the
        // fresh mismatch's grace.
        var expiredBeatsMismatchGrace = LicenseEvaluator.Evaluate(Payload(expires: Now.AddDays(-30)), "ZZZZ-0000", Now, null);
        Assert.Equal((LicenseState.Stopped, LicenseIssue.Expired), (expiredBeatsMismatchGrace.State, expiredBeatsMismatchGrace.Issue));

        // Fingerprints compare case-insensitively; the current one is eight groups of four
        // uppercase hex digits.
        Assert.True(MachineFingerprint.Matches("aaaa-bbbb-cccc-dddd", Machine));
        Assert.Matches("^([0-9A-F]{4}-){7}[0-9A-F]{4}$", MachineFingerprint.Current);
    }

    [Fact]
    public void TrustedClock_NoticesAClockSetBack_AndDoesNotGoBackwards()
    {
        using var sandbox = new DataRootSandbox();
        var clock = new TrustedClock();
        // A fresh anchor does not report a rollback, and the effective time falls between the
        // wall-clock reads taken around it.
        Assert.False(clock.ClockLooksRolledBack);
        var before = DateTimeOffset.UtcNow;
        Assert.InRange(clock.EffectiveUtcNow, before, DateTimeOffset.UtcNow);
        // Reading the time creates the anchor file.
        Assert.True(File.Exists(AppPaths.TimeAnchorFile));

        var future = DateTimeOffset.UtcNow.AddDays(3);
        // An anchor three days ahead of the wall clock makes the clock look set back; the
        // effective time then stays at the anchor instead of going backwards.
        File.WriteAllText(AppPaths.TimeAnchorFile, JsonSerializer.Serialize(new { LatestSeenUtc = future }));

        Assert.True(clock.ClockLooksRolledBack);
        Assert.Equal(future, clock.EffectiveUtcNow);
    }
}
