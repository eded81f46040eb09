/*
 * Produces the current LicenseEvaluation. It reads the license file, verifies its signature and
 * passes the payload to LicenseEvaluator. The evaluator also gets the trusted clock's time, the
 * persisted first sighting of a fingerprint mismatch, and any revocation instant stored by
 * LicenseRenewalStore. Results are cached for 60 seconds under a lock. Installing a license writes
 * it through a temporary file, clears the mismatch record and drops the cache. Each evaluation
 * creates, keeps or deletes the mismatch state file as a side effect.
 */
using System;
using System.IO;
using System.Text.Json;
using BackupToDriveService.Core.Config;

namespace BackupToDriveService.Core.Licensing
{
    /// <summary>
    /// Loads, verifies and caches the current license.
    /// </summary>
    public class LicenseService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>
        /// How long a verdict is reused before the disk + signature verification is redone.
        /// Installing a license file also calls <see cref="Invalidate"/>.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(60);

        private readonly TrustedClock _clock;
        /// <summary>
        /// _cached and _cachedAtUtc are only read or written while _lock is held.
        /// </summary>
        private LicenseEvaluation _cached;
        private DateTimeOffset _cachedAtUtc;
        private readonly object _lock = new();

        public LicenseService(TrustedClock clock)
        {
            _clock = clock;
        }

        public string Fingerprint => MachineFingerprint.Current;

        /// <summary>
        /// The clock used for the license evaluation in <see cref="Current"/>.
        /// </summary>
        public TrustedClock Clock => _clock;

        public LicenseEvaluation Current
        {
            get
            {
                lock (_lock)
                {
                    // Cache age is measured with the system clock, not _clock. A null _cached, as
                    // left by Invalidate, always forces a fresh evaluation.
                    if (_cached != null && (DateTimeOffset.UtcNow - _cachedAtUtc) < CacheDuration)
                    {
                        return _cached;
                    }

                    // Evaluate runs inside the lock, so concurrent readers wait for a single disk
                    // read and verification.
                    _cached = Evaluate();
                    _cachedAtUtc = DateTimeOffset.UtcNow;
                    return _cached;
                }
            }
        }

        public bool BackupsAllowed => Current.BackupsAllowed;

        public void Invalidate()
        {
            lock (_lock)
            {
                _cached = null;
            }
        }

        /// <summary>
        /// Validate and persist a new license file.
        /// </summary>
        public bool TryInstallLicense(string fileContent, out string error)
        {
            // The content is verified before anything touches disk, so a rejected file leaves the
            // installed license as it was.
            if (!LicenseVerifier.TryVerify(fileContent, out _, out error))
            {
                return false;
            }

            try
            {
                AppPaths.EnsureDirectories();
                var tempPath = AppPaths.LicenseFile + ".tmp";
                File.WriteAllText(tempPath, fileContent);
                // Writing to a temporary file first keeps a failed write from truncating the
                // installed license.
                File.Move(tempPath, AppPaths.LicenseFile, overwrite: true);
                // A newly installed license starts with no mismatch history, so a later mismatch
                // against it gets a fresh grace window.
                ClearMismatchState();
                Invalidate();
                return true;
            }
            catch (Exception ex)
            {
                error = "Lisans dosyası yazılamadı: " + ex.Message;
                return false;
            }
        }

        private LicenseEvaluation Evaluate()
        {
            if (!File.Exists(AppPaths.LicenseFile))
            {
                return LicenseEvaluator.NotActivated();
            }

            string fileContent;
            try
            {
                fileContent = File.ReadAllText(AppPaths.LicenseFile);
            }
            catch (Exception ex)
            {
                return LicenseEvaluator.Tampered("Lisans dosyası okunamadı: " + ex.Message);
            }

            // A verification failure and a null payload are both reported as an invalid file.
            if (!LicenseVerifier.TryVerify(fileContent, out var payload, out var verifyError) || payload == null)
            {
                return LicenseEvaluator.Tampered(verifyError);
            }

            var currentFingerprint = MachineFingerprint.Current;
            var mismatchFirstSeen = ResolveMismatchFirstSeen(payload!.Fingerprint, currentFingerprint);

            // A stored revocation instant puts even a valid license into revocation grace, or
            // stops backups once that grace has passed.
            var revokedUtc = LicenseRenewalStore.Load().RevokedUtc;

            return LicenseEvaluator.Evaluate(payload!, currentFingerprint, _clock.EffectiveUtcNow, mismatchFirstSeen, clockLooksRolledBack: _clock.ClockLooksRolledBack, revokedUtc: revokedUtc);
        }

        /// <summary>
        /// Returns the instant this fingerprint mismatch first started, persisting it if this is
        /// the first time we have seen it. Clears any previously recorded mismatch once the
        /// fingerprint matches again (e.g. the machine is restored or the license re-issued).
        /// </summary>
        private DateTimeOffset? ResolveMismatchFirstSeen(string licenseFingerprint, string currentFingerprint)
        {
            // A match deletes the record, so a later mismatch starts a new grace period.
            if (MachineFingerprint.Matches(licenseFingerprint, currentFingerprint))
            {
                ClearMismatchState();
                return null;
            }

            var state = LoadMismatchState();
            // A record for a different fingerprint is replaced and grace restarts at now. The
            // comparison ignores case.
            if (state == null || !string.Equals(state.Fingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                var now = _clock.EffectiveUtcNow;
                SaveMismatchState(new MismatchState { Fingerprint = currentFingerprint, FirstSeenUtc = now });
                return now;
            }

            return state.FirstSeenUtc;
        }

        private static MismatchState LoadMismatchState()
        {
            try
            {
                if (!File.Exists(AppPaths.LicenseStateFile))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<MismatchState>(File.ReadAllText(AppPaths.LicenseStateFile), JsonOptions);
            }
            catch
            {
                // An unreadable or corrupt state file counts as no record, which restarts mismatch
                // grace on the next evaluation.
                return null;
            }
        }

        private static void SaveMismatchState(MismatchState state)
        {
            try
            {
                AppPaths.EnsureDirectories();
                var tempPath = AppPaths.LicenseStateFile + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
                File.Move(tempPath, AppPaths.LicenseStateFile, overwrite: true);
            }
            catch
            {
                // Non-fatal: the caller simply re-evaluates (and may re-persist) next time.
            }
        }

        private static void ClearMismatchState()
        {
            try
            {
                if (File.Exists(AppPaths.LicenseStateFile))
                {
                    File.Delete(AppPaths.LicenseStateFile);
                }
            }
            catch
            {
            }
        }

        private class MismatchState
        {
            public string Fingerprint { get; set; } = string.Empty;

            public DateTimeOffset FirstSeenUtc { get; set; }
        }
    }
}
