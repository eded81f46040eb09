/*
 * Chooses at most one warning e-mail for a license evaluation. Plan dispatches on the state.
 * Stopped always yields a notice. Grace yields either a mismatch notice or one tied to the latest
 * day-since-expiry mark already reached. Valid or expiring yields one tied to the smallest
 * threshold not below the days left. Each notice's Key names that threshold or mark, so repeated
 * calls within one band produce the same key. Every body ends with a footer of identity and dates
 * built from the same evaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BackupToDriveService.Core.Licensing
{
    public static class LicenseNoticePlanner
    {
        /// <summary>
        /// Pre-expiry warning thresholds (days remaining, descending).
        /// </summary>
        public static readonly int[] PreExpiryThresholds = { 30, 14, 7, 3, 1 };
        /// <summary>
        /// Trials and perpetual renewals warn only within the last week.
        /// </summary>
        public static readonly int[] TrialThresholds = { 7, 3, 1 };
        public static readonly int[] PerpetualRenewalThresholds = { 7, 3, 1 };

        /// <summary>Days <em>after</em> expiry at which the grace-period warning repeats.</summary>
        public static readonly int[] GraceDayMarks = { 0, 2, 5 };

        /// <summary>
        /// Picks at most one notice to send for the current license state.
        /// </summary>
        public static LicenseNotice Plan(LicenseEvaluation evaluation, DateTimeOffset now)
        {
            var footer = BuildFooter(evaluation);

            switch (evaluation.State)
            {
                // The key only separates machine mismatch from every other issue, so a revoked
                // license that has stopped also gets stopped-expired.
                case LicenseState.Stopped:
                    return new LicenseNotice(
                        evaluation.Issue == LicenseIssue.MachineMismatch ? "stopped-mismatch" : "stopped-expired",
                        "[BackupToDrive] YEDEKLEMELER DURDU - lisans",
                        "DİKKAT: Yedeklemeler artık ÇALIŞMIYOR.\r\n\r\n" + evaluation.Headline + "\r\n" + (evaluation.Detail ?? string.Empty) + "\r\n\r\nBu sunucunun yedeği alınmamaktadır. Lütfen en kısa sürede işlem yapın.\r\n" + footer);

                case LicenseState.Grace:
                    return PlanGrace(evaluation, now, footer);

                case LicenseState.Valid:
                case LicenseState.ExpiringSoon:
                    return PlanUpcomingExpiry(evaluation, footer);

                // Missing, Invalid and any other state produce no notice.
                default:
                    return null;
            }
        }

        private static LicenseNotice PlanGrace(LicenseEvaluation evaluation, DateTimeOffset now, string footer)
        {
            // Mismatch grace uses one fixed key for the whole grace period, whatever the days
            // left.
            if (evaluation.Issue == LicenseIssue.MachineMismatch)
            {
                return new LicenseNotice(
                    "mismatch-grace",
                    "[BackupToDrive] Lisans bu makineyle eşleşmiyor",
                    evaluation.Headline + "\r\n\r\n" + (evaluation.Detail ?? string.Empty) + "\r\n\r\nYedeklemeler şimdilik çalışmaya devam ediyor.\r\n" + footer);
            }

            // Grace without an expiry date cannot be placed against GraceDayMarks, so it produces
            // no notice.
            if (!evaluation.ExpiresUtc.HasValue)
            {
                return null;
            }

            var daysSinceExpiry = (int)Math.Floor((now - evaluation.ExpiresUtc.Value).TotalDays);
            // Picks the latest mark already reached. Example: 3.4 days past expiry floors to 3;
            // marks 0 and 2 qualify, so the key is grace-2. A negative day count matches no mark,
            // gives -1, and returns null.
            var markDay = GraceDayMarks.Where(m => m <= daysSinceExpiry).DefaultIfEmpty(-1).Max();
            if (markDay < 0)
            {
                return null;
            }

            return new LicenseNotice(
                $"grace-{markDay}",
                evaluation.Edition == LicenseEdition.Perpetual
                    ? "[BackupToDrive] Lisans yenilenemedi - yedeklemeler yakında duracak"
                    : "[BackupToDrive] Lisans süresi doldu - yedeklemeler yakında duracak",
                evaluation.Headline + "\r\n\r\n" + (evaluation.Detail ?? string.Empty) + "\r\n\r\nYedeklemeler şu an ÇALIŞMAYA DEVAM EDİYOR, ancak bu süre dolduğunda duracaktır.\r\n" + footer);
        }

        private static LicenseNotice PlanUpcomingExpiry(LicenseEvaluation evaluation, string footer)
        {
            if (!evaluation.ExpiresUtc.HasValue || !evaluation.DaysLeft.HasValue)
            {
                return null;
            }

            var thresholds = evaluation.Edition switch
            {
                LicenseEdition.Trial => LicenseNoticePlanner.TrialThresholds,
                LicenseEdition.Perpetual => LicenseNoticePlanner.PerpetualRenewalThresholds,
                _ => LicenseNoticePlanner.PreExpiryThresholds,
            };
            // Picks the tightest threshold still at or above the days left. Example: a
            // subscription with DaysLeft 10 matches 30 and 14, so Min gives 14 and the key is
            // expiry-14. DaysLeft 31 matches nothing and returns null.
            var fired = thresholds.Where(t => t >= evaluation.DaysLeft.Value).DefaultIfEmpty(-1).Min();
            if (fired < 0)
            {
                return null;
            }

            if (evaluation.Edition == LicenseEdition.Perpetual)
            {
                return new LicenseNotice(
                    $"renewal-{fired}",
                    "[BackupToDrive] Lisans yenilenemiyor",
                    "Yazılım lisansını sunucudan yenileyemiyor.\r\n\r\n" + $"Bu durum {evaluation.DaysLeft} gün içinde çözülmezse yedeklemeler duracaktır. " + "Lütfen destek ile iletişime geçin.\r\n" + footer);
            }

            var noun = evaluation.Edition == LicenseEdition.Trial ? "Deneme süreniz" : "Lisansınız";
            return new LicenseNotice(
                $"expiry-{fired}",
                $"[BackupToDrive] {noun} {evaluation.DaysLeft} gün sonra doluyor",
                $"{noun} {evaluation.DaysLeft} gün sonra doluyor.\r\n\r\n" + "Süre dolduktan sonra yedeklemeler bir süre daha çalışmaya devam eder, ancak bu süre de dolarsa durur." + "\r\n" + footer);
        }

        /// <summary>
        /// Identity lines appear only when non-blank, and validity is shown in local time or as
        /// non-expiring. The last-run line appears only for Grace or Stopped results that carry a
        /// grace end.
        /// </summary>
        private static string BuildFooter(LicenseEvaluation evaluation)
        {
            var lines = new List<string>
            {
                string.Empty,
                "---",
            };
            if (!string.IsNullOrWhiteSpace(evaluation.Customer))
            {
                lines.Add("Lisans sahibi : " + evaluation.Customer);
            }
            if (!string.IsNullOrWhiteSpace(evaluation.LicenseId))
            {
                lines.Add("Lisans no     : " + evaluation.LicenseId);
            }
            lines.Add("Geçerlilik    : " + (evaluation.ExpiresUtc == null ? "süresiz" : evaluation.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            if (evaluation.GraceEndsUtc != null && evaluation.State is LicenseState.Grace or LicenseState.Stopped)
            {
                lines.Add("Son çalışma   : " + evaluation.GraceEndsUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            }
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
