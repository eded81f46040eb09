using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupToDriveService.Core.Config;

/// <summary>
/// Kuruluma özgü AES anahtarı/IV'si. Anahtar ilk ihtiyaç anında rastgele üretilir ve
/// <see cref="AppPaths.SecretKeyFile"/> dosyasına Windows DPAPI (LocalMachine kapsamı) ile
/// şifrelenerek kaydedilir. Sonraki çağrılar kayıtlı anahtarı okur.
/// </summary>
public static class InstallationKeyStore
{
    /// <summary>
    /// The key JSON is protected as a whole, so its layout only needs to round-trip through this
    /// class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static readonly object Lock = new();

    /// <param name="WasCreated">true ise anahtar bu çağrıda üretilip kaydedildi.</param>
    public readonly record struct InstallationKey(string KeyBase64, string IvBase64, bool WasCreated);

    public static InstallationKey GetOrCreate()
    {
        // The lock only covers threads in this process; the CreateNew handling below covers other
        // processes.
        lock (Lock)
        {
            var existing = TryRead();
            if (existing != null)
            {
                return new InstallationKey(existing.KeyBase64, existing.IvBase64, false);
            }

            AppPaths.EnsureDirectories();
            var (keyBase64, ivBase64) = SecretProtector.GenerateRandomKeyPair();
            var material = new KeyMaterial { KeyBase64 = keyBase64, IvBase64 = ivBase64 };

            // LocalMachine scope lets any account on this machine decrypt it, but the file cannot
            // be decrypted on another machine.
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(material, JsonOptions)),
                optionalEntropy: null,
                DataProtectionScope.LocalMachine);

            // Aynı anda iki süreç dosyayı oluşturmaya çalışırsa: ilk oluşturan kazanır, diğeri onun
            // yazdığı anahtarı okuyup kullanır.
            try
            {
                // CreateNew fails with IOException if the file already exists, which is how a
                // competing writer is detected.
                using var file = new FileStream(AppPaths.SecretKeyFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var bytes = Encoding.ASCII.GetBytes(Convert.ToBase64String(protectedBytes));
                file.Write(bytes, 0, bytes.Length);
            }
            catch (IOException)
            {
                // On IOException the other writer's key is read back and used; if nothing readable
                // exists, the original exception is rethrown. The short wait lets that writer, which
                // holds the file open from its creation, finish writing the key first.
                Thread.Sleep(500);
                existing = TryRead();
                if (existing != null)
                {
                    return new InstallationKey(existing.KeyBase64, existing.IvBase64, false);
                }
                throw;
            }

            // WasCreated is true only for the call that actually wrote the file.
            return new InstallationKey(keyBase64, ivBase64, true);
        }
    }

    /// <summary>
    /// Reports only that the file is present, not that it can be decrypted.
    /// </summary>
    public static bool Exists => File.Exists(AppPaths.SecretKeyFile);

    private static KeyMaterial? TryRead()
    {
        if (!File.Exists(AppPaths.SecretKeyFile))
        {
            return null;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(File.ReadAllText(AppPaths.SecretKeyFile).Trim());
            var material = JsonSerializer.Deserialize<KeyMaterial>(
                Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.LocalMachine)),
                JsonOptions);
            // A file that decrypts but has an empty key or IV is treated as absent, so GetOrCreate
            // would attempt CreateNew and fail on the existing file.
            return string.IsNullOrWhiteSpace(material?.KeyBase64) || string.IsNullOrWhiteSpace(material.IvBase64)
                ? null
                : material;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            // Decryption, Base64 or JSON failures are not treated as absence, so a copied or
            // damaged key is never silently replaced.
            throw new InvalidOperationException(
                $"Kurulum şifreleme anahtarı okunamadı. Dosya bozulmuş ya da başka bir makineden kopyalanmış olabilir: {AppPaths.SecretKeyFile}",
                ex);
        }
    }

    private class KeyMaterial
    {
        public string KeyBase64 { get; set; } = string.Empty;
        public string IvBase64 { get; set; } = string.Empty;
    }
}
