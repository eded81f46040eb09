using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupToDriveService.Core.Config;

namespace BackupToDriveService.Core.Licensing
{
    public class LicenseRenewalRequest
    {
        public string LicenseId { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        public DateTimeOffset? CurrentExpiresUtc { get; set; }
    }

    public class LicenseRenewalResponse
    {
        public LicenseRenewalStatus Status { get; set; }

        /// <summary>
        /// Server clock reading at the instant the response was issued.
        /// </summary>
        public DateTimeOffset? ServerTimeUtc { get; set; }

        /// <summary>Raw, signed license file.</summary>
        public string License { get; set; }

        /// <summary>
        /// Customer-facing explanation.
        /// </summary>
        public string Message { get; set; }
    }

    public class LicenseRenewalState
    {
        public DateTimeOffset? LastAttemptUtc { get; set; }

        public DateTimeOffset? LastSuccessUtc { get; set; }

        public LicenseRenewalStatus? LastStatus { get; set; }

        /// <summary>Human-readable reason for the last non-success, for troubleshooting only.</summary>
        public string LastError { get; set; }

        /// <summary>
        /// UTC moment of the verified <see cref="LicenseRenewalStatus.Revoked"/> response.
        /// </summary>
        public DateTimeOffset? RevokedUtc { get; set; }
    }

    /// <summary>
    /// Persistence for <see cref="LicenseRenewalState"/>. Every read/write goes straight to the file.
    /// </summary>
    public static class LicenseRenewalStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        private static readonly object Lock = new();

        public static LicenseRenewalState Load()
        {
            lock (Lock)
            {
                try
                {
                    if (!File.Exists(AppPaths.LicenseRenewalStateFile))
                    {
                        return new LicenseRenewalState();
                    }
                    // A null result or a parse failure yields an empty state; corrupt data
                    // silently clears any recorded revocation.
                    return JsonSerializer.Deserialize<LicenseRenewalState>(File.ReadAllText(AppPaths.LicenseRenewalStateFile), JsonOptions) ?? new LicenseRenewalState();
                }
                catch
                {
                    return new LicenseRenewalState();
                }
            }
        }

        public static void Save(LicenseRenewalState state)
        {
            lock (Lock)
            {
                try
                {
                    AppPaths.EnsureDirectories();
                    // The data is written to a temporary file and then moved over the target, so
                    // readers never see a half-written file.
                    var tempPath = AppPaths.LicenseRenewalStateFile + ".tmp";
                    File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
                    File.Move(tempPath, AppPaths.LicenseRenewalStateFile, overwrite: true);
                }
                catch
                {
                    // Advisory only - failing to persist the renewal state must not break anything.
                }
            }
        }
    }
}
