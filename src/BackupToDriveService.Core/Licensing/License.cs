/*
 * Turns a decoded license payload, the current machine fingerprint and a supplied time into one
 * verdict on whether backups may run, with user-facing headline and detail text. Evaluate copies
 * the license identity fields into a shared record and then runs two independent checks. The
 * expiry check looks at revocation first, then expiry and grace. The fingerprint check looks at
 * mismatch grace. Evaluate returns whichever result has the greater LicenseState value. Every
 * branch goes through Clone, so identity fields and the rolled-back-clock flag appear in each
 * result. Nothing here reads the clock or disk: the time, the mismatch start and the revocation
 * instant all come from the caller.
 */
using System;
using System.Text.Json;
using BackupToDriveService.Core.Config;

namespace BackupToDriveService.Core.Licensing
{
    /// <summary>
    /// The decoded, signed license document.
    /// </summary>
    public class LicensePayload
    {
        /// <summary>License identifier.</summary>
        public string LicenseId { get; set; } = string.Empty;

        public string Customer { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to Subscription when the payload omits it. Trial only changes wording, while
        /// Perpetual turns ExpiresUtc into a renewal deadline in EvaluateExpiry.
        /// </summary>
        public LicenseEdition Edition { get; set; } = LicenseEdition.Subscription;

        public DateTimeOffset IssuedUtc { get; set; }

        /// <summary>Null means the license never expires.</summary>
        public DateTimeOffset? ExpiresUtc { get; set; }

        /// <summary>
        /// Days after expiry or revocation during which backups keep running. EvaluateExpiry treats
        /// a negative value as zero, and the fingerprint check raises it to at least
        /// MinimumMismatchGraceDays.
        /// </summary>
        public int GraceDays { get; set; } = 7;

        /// <summary>Null means unlimited backup jobs.</summary>
        public int? MaxJobs { get; set; }

        /// <summary>
        /// Compared with the current machine fingerprint through MachineFingerprint.Matches. A
        /// non-match starts the mismatch grace period.
        /// </summary>
        public string Fingerprint { get; set; } = string.Empty;
    }

    public static class LicenseEvaluator
    {
        /// <summary>
        /// A non-perpetual license expiring within this window is reported as
        /// <see cref="LicenseState.ExpiringSoon"/>.
        /// </summary>
        public static readonly TimeSpan WarningWindow = TimeSpan.FromDays(14);

        /// <summary>
        /// A perpetual license whose renewal date is within this window is reported as
        /// <see cref="LicenseState.ExpiringSoon"/>.
        /// </summary>
        public static readonly TimeSpan RenewalWarningWindow = TimeSpan.FromDays(7);

        /// <summary>
        /// Floor on the grace period after a fingerprint mismatch, no matter how small the issued
        /// grace is.
        /// </summary>
        public const int MinimumMismatchGraceDays = 7;

        /// <summary>
        /// Result for an absent license file: Missing state with backups blocked. No identity
        /// fields are filled, because there is no payload to copy them from.
        /// </summary>
        public static LicenseEvaluation NotActivated()
        {
            return new LicenseEvaluation
            {
                State = LicenseState.Missing,
                Issue = LicenseIssue.NotActivated,
                BackupsAllowed = false,
                Headline = "Yazılım etkinleştirilmedi",
                Detail = "Yedeklemelerin çalışabilmesi için lisans dosyası yüklenmelidir. Lisansınız ya da 14 günlük deneme talebiniz için aşağıdaki makine parmak izini destek@backup-support.example adresine gönderin; size özel lisans dosyasını e-posta ile iletelim.",
            };
        }

        /// <summary>
        /// Result for a license that cannot be read or fails verification. The caller supplies the
        /// detail text, and backups are blocked.
        /// </summary>
        public static LicenseEvaluation Tampered(string detail)
        {
            return new LicenseEvaluation
            {
                State = LicenseState.Invalid,
                Issue = LicenseIssue.SignatureInvalid,
                BackupsAllowed = false,
                Headline = "Lisans dosyası geçersiz",
                Detail = detail,
            };
        }

        /// <summary>
        /// Pure core - takes the current time as a parameter.
        ///
        /// <paramref name="mismatchFirstSeenUtc"/> is the UTC instant the current machine fingerprint
        /// first stopped matching the license. While it is null the grace period counts from right now.
        /// </summary>
        public static LicenseEvaluation Evaluate(LicensePayload payload, string currentFingerprint, DateTimeOffset effectiveNow, DateTimeOffset? mismatchFirstSeenUtc, bool clockLooksRolledBack = false, DateTimeOffset? revokedUtc = null)
        {
            var common = new LicenseEvaluation
            {
                LicenseId = payload.LicenseId,
                Customer = payload.Customer,
                Edition = payload.Edition,
                MaxJobs = payload.MaxJobs,
                ExpiresUtc = payload.ExpiresUtc,
                ClockLooksRolledBack = clockLooksRolledBack,
            };
            // Both checks always run. The fingerprint check returns null when the fingerprints
            // match, and then only the expiry result matters.
            var expiryEvaluation = EvaluateExpiry(payload, effectiveNow, common, revokedUtc);
            var mismatchEvaluation = EvaluateFingerprint(payload, currentFingerprint, effectiveNow, mismatchFirstSeenUtc, common);

            if (mismatchEvaluation == null)
            {
                return expiryEvaluation;
            }
            // The result with the greater LicenseState value wins, so the enum's declaration order
            // decides severity. On equal values the mismatch result is returned, which keeps its
            // MismatchDescription.
            return mismatchEvaluation.State >= expiryEvaluation.State ? mismatchEvaluation : expiryEvaluation;
        }

        private static LicenseEvaluation EvaluateExpiry(LicensePayload payload, DateTimeOffset now, LicenseEvaluation common, DateTimeOffset? revokedUtc)
        {
            // Revocation overrides expiry entirely: even a perpetual or non-expiring license gets
            // only GraceDays counted from the revocation instant. Example: revoked at day 0 with
            // GraceDays 7 and now at day 2.5 gives Grace with 5 days left, since 4.5 is rounded
            // up.
            if (revokedUtc.HasValue)
            {
                var revokedGraceEnds = revokedUtc.Value.AddDays(Math.Max(0, payload.GraceDays));
                if (now < revokedGraceEnds)
                {
                    var revokedDaysLeft = WholeDaysBetween(now, revokedGraceEnds);
                    return Clone(common, LicenseState.Grace, LicenseIssue.Revoked, backupsAllowed: true, headline: $"Lisans iptal edildi - yedeklemeler {revokedDaysLeft} gün daha çalışacak", detail: "Lütfen destek ile iletişime geçin.", graceEnds: revokedGraceEnds, daysLeft: revokedDaysLeft);
                }
                return Clone(common, LicenseState.Stopped, LicenseIssue.Revoked, backupsAllowed: false, headline: "Lisans iptal edildi - yedeklemeler durduruldu", detail: "Yedeklemeler geçerli bir lisans tanımlanana kadar çalışmayacaktır.", graceEnds: revokedGraceEnds, daysLeft: 0);
            }

            // With no expiry date and no revocation the license is valid with no countdown.
            // DaysLeft and GraceEndsUtc stay null, so the notice planner produces nothing for this
            // result.
            if (!payload.ExpiresUtc.HasValue)
            {
                return Clone(common, LicenseState.Valid, LicenseIssue.None, backupsAllowed: true, headline: "Lisans geçerli (süresiz)", detail: null, graceEnds: null, daysLeft: null);
            }

            var expiry = payload.ExpiresUtc.Value;
            // Math.Max keeps a negative GraceDays from pulling the grace end before expiry. With
            // GraceDays 0 the grace branch below is never taken, and expiry leads straight to
            // Stopped.
            var graceEnds = expiry.AddDays(Math.Max(0, payload.GraceDays));
            var isPerpetual = payload.Edition == LicenseEdition.Perpetual;

            if (now < expiry)
            {
                var daysLeft = WholeDaysBetween(now, expiry);
                // For a perpetual license ExpiresUtc is a renewal deadline. It reads as valid with
                // no day count until the last RenewalWarningWindow, and after that it warns that
                // renewal is failing.
                if (isPerpetual)
                {
                    var renewalCloseToExpiry = expiry - now <= LicenseEvaluator.RenewalWarningWindow;
                    return Clone(common, renewalCloseToExpiry ? LicenseState.ExpiringSoon : LicenseState.Valid, LicenseIssue.None, backupsAllowed: true, headline: renewalCloseToExpiry ? "Lisans yenilenemiyor - lütfen destek ile iletişime geçin" : "Lisans geçerli (süresiz)", detail: renewalCloseToExpiry ? "Yazılım lisansını sunucudan yenileyemiyor. Bu durum sürerse yedeklemeler duracaktır." : null, graceEnds: graceEnds, daysLeft: renewalCloseToExpiry ? daysLeft : null);
                }
                var label = payload.Edition == LicenseEdition.Trial ? "Deneme sürümü" : "Lisans geçerli";
                // Example: expiry 10 days 3 hours away gives daysLeft 11 (ceiling of 10.125) and
                // ExpiringSoon, because that gap is within the 14-day WarningWindow.
                var closeToExpiry = expiry - now <= WarningWindow;
                return Clone(common, closeToExpiry ? LicenseState.ExpiringSoon : LicenseState.Valid, LicenseIssue.None, backupsAllowed: true, headline: $"{label} - {daysLeft} gün kaldı", detail: closeToExpiry ? "Kesintisiz devam için lisansınızı yenileyin." : null, graceEnds: graceEnds, daysLeft: daysLeft);
            }

            // Past expiry but before the grace end, backups still run. Here the day count runs to
            // the grace end rather than to expiry.
            if (now < graceEnds)
            {
                var graceDaysLeft = WholeDaysBetween(now, graceEnds);
                return Clone(common, LicenseState.Grace, LicenseIssue.Expired, backupsAllowed: true, headline: isPerpetual ? $"Lisans yenilenemedi - yedeklemeler {graceDaysLeft} gün daha çalışacak" : $"Lisans süresi doldu - yedeklemeler {graceDaysLeft} gün daha çalışacak", detail: isPerpetual ? "Yazılım lisansını sunucudan yenileyemiyor. Lütfen destek ile iletişime geçin." : "Ödeme yapılmazsa bu sürenin sonunda yedeklemeler duracaktır.", graceEnds: graceEnds, daysLeft: graceDaysLeft);
            }

            // Stopped keeps graceEnds so the notice footer can show when backups last ran.
            return Clone(common, LicenseState.Stopped, LicenseIssue.Expired, backupsAllowed: false, headline: isPerpetual ? "Lisans yenilenemedi - yedeklemeler durduruldu" : "Lisans süresi doldu - yedeklemeler durduruldu", detail: "Yedeklemeler lisans yenilenene kadar çalışmayacaktır.", graceEnds: graceEnds, daysLeft: 0);
        }

        private static LicenseEvaluation EvaluateFingerprint(LicensePayload payload, string currentFingerprint, DateTimeOffset now, DateTimeOffset? mismatchFirstSeenUtc, LicenseEvaluation common)
        {
            // Returning null signals that there is no mismatch, and Evaluate then uses the expiry
            // result alone.
            if (MachineFingerprint.Matches(payload.Fingerprint, currentFingerprint))
            {
                return null;
            }

            var mismatchDescription = MachineFingerprint.DescribeMismatch(payload.Fingerprint, currentFingerprint);
            // Mismatch grace is the larger of the issued grace and the floor. Example: GraceDays 3
            // gives 7 days and GraceDays 10 gives 10. A negative value also resolves to the floor.
            var graceDays = Math.Max(payload.GraceDays, MinimumMismatchGraceDays);
            // With no recorded first sighting the window starts at now, so such a call always
            // reports the full grace period.
            var graceEnds = (mismatchFirstSeenUtc ?? now).AddDays(graceDays);

            if (now < graceEnds)
            {
                var daysLeft = WholeDaysBetween(now, graceEnds);
                // The description goes into its own field as well as into Detail.
                return Clone(common, LicenseState.Grace, LicenseIssue.MachineMismatch, backupsAllowed: true, headline: $"Lisans bu makineyle eşleşmiyor - yedeklemeler {daysLeft} gün daha çalışacak", detail: mismatchDescription + " Yazılım içinden destek talebi göndererek lisansı bu makineye taşıyabilirsiniz.", graceEnds: graceEnds, daysLeft: daysLeft, mismatchDescription: mismatchDescription);
            }

            return Clone(common, LicenseState.Stopped, LicenseIssue.MachineMismatch, backupsAllowed: false, headline: "Lisans bu makineyle eşleşmiyor - yedeklemeler durduruldu", detail: mismatchDescription + " Yazılım içinden destek talebi gönderin, lisansı bu makineye taşıyalım.", graceEnds: graceEnds, daysLeft: 0, mismatchDescription: mismatchDescription);
        }

        /// <summary>
        /// Rounds UP so "2 days" stays visible right up until the moment of cut-off instead of
        /// flickering to "1 day" a few hours early.
        /// </summary>
        private static int WholeDaysBetween(DateTimeOffset from, DateTimeOffset to)
        {
            var remaining = to - from;
            // Example: 1 day 2 hours remaining yields 2. A gap of exactly zero, or a negative one,
            // yields 0.
            return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalDays);
        }

        /// <summary>
        /// Builds every result from the shared identity fields plus the branch-specific state. Only
        /// the fingerprint branches pass mismatchDescription; every other branch leaves it null.
        /// </summary>
        private static LicenseEvaluation Clone(LicenseEvaluation common, LicenseState state, LicenseIssue issue, bool backupsAllowed, string headline, string detail, DateTimeOffset? graceEnds, int? daysLeft, string mismatchDescription = null)
        {
            return new LicenseEvaluation
            {
                State = state,
                Issue = issue,
                BackupsAllowed = backupsAllowed,
                Headline = headline,
                Detail = detail,
                LicenseId = common.LicenseId,
                Customer = common.Customer,
                Edition = common.Edition,
                MaxJobs = common.MaxJobs,
                ExpiresUtc = common.ExpiresUtc,
                GraceEndsUtc = graceEnds,
                DaysLeft = daysLeft,
                MismatchDescription = mismatchDescription,
                ClockLooksRolledBack = common.ClockLooksRolledBack,
            };
        }
    }

    /// <summary>
    /// One outbound e-mail warning derived from a license state, as produced by the
    /// <see cref="LicenseNoticePlanner"/>.
    /// </summary>
    public sealed record LicenseNotice(string Key, string Subject, string Body);
}
