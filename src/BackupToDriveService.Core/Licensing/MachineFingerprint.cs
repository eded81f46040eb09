/*
 * Derives a stable per-machine fingerprint for binding a license and compares it with the
 * fingerprint stored in a license. The machine identity is read once, prefixed with a fixed salt
 * and hashed with SHA-256. The first half of the digest is formatted as eight hyphen-separated
 * groups of four hex characters. Comparison strips hyphens and spaces and ignores case.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BackupToDriveService.Core.Licensing
{
    /// <summary>
    /// Bu makinenin lisansa bağlandığı parmak izi: Windows'ta makine GUID'i, diğer sistemlerde
    /// /etc/machine-id; SHA-256 özetinin ilk 16 baytı, dörtlü gruplar halinde.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Computed once per process, so a change to the machine identity is only seen after a
        /// restart.
        /// </summary>
        private static readonly Lazy<string> CurrentValue = new(Compute);

        public static string Current => CurrentValue.Value;

        /// <summary>Büyük/küçük harf, boşluk ve tire farkı gözetmeden karşılaştırır.</summary>
        public static bool Matches(string licenseFingerprint, string currentFingerprint)
            => Normalize(licenseFingerprint).Length > 0 && Normalize(licenseFingerprint) == Normalize(currentFingerprint);

        public static string DescribeMismatch(string licenseFingerprint, string currentFingerprint)
            => $"Lisans başka bir makine için düzenlenmiş (lisanstaki parmak izi: {Display(licenseFingerprint)}, bu makinenin parmak izi: {Display(currentFingerprint)}).";

        private static string Display(string fingerprint) => string.IsNullOrWhiteSpace(fingerprint) ? "-" : fingerprint.Trim();

        /// <summary>
        /// Null becomes empty, so Matches never succeeds when the license fingerprint is null,
        /// blank or only hyphens; "ab12-cd34" and "AB12 CD34" both normalize to "AB12CD34".
        /// </summary>
        private static string Normalize(string fingerprint)
            => (fingerprint ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();

        private static string Compute()
        {
            var identity = ReadMachineIdentity();
            byte[] digest;
            using (var sha = SHA256.Create())
            {
                // Trimming and lower-casing first means identities that differ only in case or
                // surrounding whitespace produce the same hash.
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes("BackupToDriveService:" + identity.Trim().ToLowerInvariant()));
            }
            // 16 bytes give 32 uppercase hex characters, which are cut into eight groups of four
            // and joined with seven hyphens.
            var hex = Convert.ToHexString(digest, 0, 16);
            var groups = new string[8];
            for (var i = 0; i < groups.Length; i++)
            {
                groups[i] = hex.Substring(i * 4, 4);
            }
            return string.Join("-", groups);
        }

        private static string ReadMachineIdentity()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The 64-bit registry view is forced so a 32-bit process reads the same
                // MachineGuid as a 64-bit one.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                {
                    return guid;
                }
            }

            // Also reached on Windows when MachineGuid is missing or empty; the paths are tried in
            // order and the first non-empty content wins.
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0)
                    {
                        return id;
                    }
                }
            }

            // Kimlik okunamazsa makine adı kullanılır.
            return Environment.MachineName;
        }
    }
}
