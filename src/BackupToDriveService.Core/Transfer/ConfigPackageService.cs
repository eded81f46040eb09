/*
 * Moves backup jobs and global settings between machines as a single JSON package file. Export
 * deep-copies the data, turns protected secret fields into plain text or blanks, and serializes
 * the copy. When a passphrase is given, it encrypts the copy with a PBKDF2-derived AES-256-GCM key
 * and stores the salt, nonce, tag and iteration count in the envelope. On the receiving machine,
 * ReadEnvelope parses and checks the envelope without decrypting it. Open then decrypts or decodes
 * the payload and protects the secret fields again with the local SecretProtector.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Models;

namespace BackupToDriveService.Core.Transfer;

/// <summary>
/// Görevleri ve genel ayarları taşınabilir bir pakete yazar (çok makineli dağıtım).
///
/// Zarf:
///   { "FormatVersion": 1, "ExportedAtUtc": "...", "ExportedByVersion": "...",
///     "SourceMachine": "...", "Encrypted": true|false, "JobCount": N,
///     "IncludesGlobalSettings": bool, "IncludesSecrets": bool,
///     "SaltBase64": "...", "Iterations": N, "NonceBase64": "...",
///     "TagBase64": "...", "PayloadBase64": "..." }
///
/// Şifreleme (parola ile): PBKDF2-SHA256 + AES-256-GCM (AEAD — bütünlük/sahtecilik
/// korumalı). Parola yoksa PayloadBase64 düz Base64'tür.
/// </summary>
public class ConfigPackageService(SecretProtector protector)
{
    /// <summary>
    /// Each package stores its own iteration count, so changing this value only affects new
    /// exports; existing packages still decrypt with their stored count.
    /// </summary>
    private const int Pbkdf2Iterations = 300_000;
    private const int SaltSize = 16;
    /// <summary>
    /// A 12-byte nonce and a 16-byte tag match AesGcm's standard nonce size and its largest tag
    /// size; a 32-byte key gives AES-256.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    private readonly SecretProtector _protector = protector;

    /// <summary>
    /// The same options serve the deep copy, the payload and the envelope, so enums are written as
    /// names in all three.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public void Export(string path, List<BackupJob> jobs, GlobalSettings? globalSettings, bool includeSecrets, string passphrase)
    {
        // Because secrets require a passphrase, plain-text secrets only leave this method inside
        // an encrypted payload. A passphrase without includeSecrets still encrypts the package,
        // but its secrets are blank.
        if (includeSecrets && string.IsNullOrEmpty(passphrase))
            throw new ArgumentException("Şifre içeren paket parolasız oluşturulamaz.", nameof(passphrase));

        // Aktarım formatının kendi parolası (passphrase) hedef makinede girileceği için,
        // paketteki şifreli alanlar ÖNCE düz metne alınır — hedefte yeniden korunacak.
        // Bu olmadan paket hedefte işe yaramaz.

        ConfigPackagePayload payload = new()
        {
            Jobs = jobs is null ? null : Clone(jobs),
            GlobalSettings = globalSettings is null ? null : Clone(globalSettings),
        };

        // With includeSecrets, each secret passes through _protector.Decrypt; otherwise every
        // secret field becomes an empty string. Only the Clone copies are changed, so the caller's
        // objects keep their protected values.
        Func<string, string> transform = includeSecrets ? _protector.Decrypt : _ => string.Empty;
        if (payload.Jobs is not null)
            foreach (BackupJob job in payload.Jobs)
                Transform(SecretFields.OfJob(job), transform);
        if (payload.GlobalSettings is not null)
            Transform(SecretFields.OfGlobalSettings(payload.GlobalSettings), transform);

        byte[] payloadBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOptions));
        // Encrypted follows whether a passphrase was given, not includeSecrets.
        ConfigPackageEnvelope envelope = new()
        {
            ExportedAtUtc = DateTimeOffset.UtcNow,
            ExportedByVersion = AppVersion.Current,
            SourceMachine = Environment.MachineName,
            JobCount = payload.Jobs?.Count ?? 0,
            IncludesGlobalSettings = payload.GlobalSettings is not null,
            IncludesSecrets = includeSecrets,
            Encrypted = !string.IsNullOrEmpty(passphrase)
        };

        // ŞİFRELEME FORMATI KARARI: PBKDF2(parola) → AES-256 anahtarı → AES-GCM ile şifreleme.
        // PBKDF2'nin iş faktörü (300k tur) parola kaba kuvvetini pahalı kılar; rastgele tuz
        // aynı parolanın her dışa aktarımda farklı bir anahtar üretmesini sağlar.
        // Parola boş ise PayloadBase64 içeriği base64 düz olarak kalır.
        if (envelope.Encrypted)
            Encrypt(envelope, payloadBytes, passphrase!);
        else
            envelope.PayloadBase64 = Convert.ToBase64String(payloadBytes);

        // The package is written to a ".tmp" sibling and then moved over path, so an existing
        // package is replaced only once the new one is fully written.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(envelope, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Only format 1 or lower with a non-empty payload is accepted. The payload is not decrypted,
    /// so fields such as Encrypted and JobCount can be read before any passphrase is supplied.
    /// </summary>
    public static ConfigPackageEnvelope ReadEnvelope(string path)
    {
        ConfigPackageEnvelope envelope = JsonSerializer.Deserialize<ConfigPackageEnvelope>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("Dosya okunamadı veya geçerli bir aktarım paketi değil.");
        if (envelope.FormatVersion > 1)
            throw new InvalidDataException($"Bu paket daha yeni bir sürümle oluşturulmuş (biçim v{envelope.FormatVersion}). Yazılımı güncelleyin.");
        if (string.IsNullOrWhiteSpace(envelope.PayloadBase64))
            throw new InvalidDataException("Paketin içeriği boş.");
        return envelope;
    }

    public ConfigPackagePayload Open(ConfigPackageEnvelope envelope, string passphrase)
    {
        byte[] payloadBytes;
        // The envelope's flag decides whether to decrypt, not the passphrase argument; a
        // passphrase given for an unencrypted package is ignored.
        if (envelope.Encrypted)
        {
            if (string.IsNullOrEmpty(passphrase))
                throw new CryptographicException("Bu paket parola korumalı.");
            payloadBytes = Decrypt(envelope, passphrase);
        }
        else
        {
            // An unencrypted payload is plain Base64; invalid text makes Convert throw
            // FormatException.
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
        }

        string json = Encoding.UTF8.GetString(payloadBytes);

        ConfigPackagePayload payload = JsonSerializer.Deserialize<ConfigPackagePayload>(json, JsonOptions)
            ?? throw new InvalidDataException("Paket içeriği çözümlenemedi.");

        // Secret fields, which are plain text or empty after export, are protected again with this
        // machine's SecretProtector; empty values also go through Encrypt.
        if (payload.Jobs is not null)
            foreach (BackupJob job in payload.Jobs)
                Transform(SecretFields.OfJob(job), _protector.Encrypt);
        if (payload.GlobalSettings is not null)
            Transform(SecretFields.OfGlobalSettings(payload.GlobalSettings), _protector.Encrypt);

        return payload;
    }

    private static void Encrypt(ConfigPackageEnvelope envelope, byte[] payloadBytes, string passphrase)
    {
        // A fresh random salt and nonce for each export mean the same passphrase and data never
        // produce the same key and ciphertext twice.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] key = DeriveKey(passphrase, salt, Pbkdf2Iterations);

        // GCM adds no padding, so the ciphertext has the plaintext's length and the 16-byte tag is
        // stored separately.
        byte[] cipherText = new byte[payloadBytes.Length];
        byte[] tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, payloadBytes, cipherText, tag);   // aad = null — bütünlük GCM tag'ı ile

        envelope.SaltBase64 = Convert.ToBase64String(salt);
        envelope.Iterations = Pbkdf2Iterations;
        envelope.NonceBase64 = Convert.ToBase64String(nonce);
        envelope.TagBase64 = Convert.ToBase64String(tag);
        envelope.PayloadBase64 = Convert.ToBase64String(cipherText);
    }

    private static byte[] Decrypt(ConfigPackageEnvelope envelope, string passphrase)
    {
        // Encrypt fills these three fields for every encrypted package; if any is missing, the
        // package is rejected with InvalidDataException.
        if (envelope.SaltBase64 is null || envelope.NonceBase64 is null || envelope.TagBase64 is null)
            throw new InvalidDataException("Şifreli paketin başlık bilgileri eksik.");

        byte[] salt = Convert.FromBase64String(envelope.SaltBase64);
        byte[] nonce = Convert.FromBase64String(envelope.NonceBase64);
        byte[] tag = Convert.FromBase64String(envelope.TagBase64);
        byte[] cipherText = Convert.FromBase64String(envelope.PayloadBase64);
        // The key uses the iteration count stored in the package, not the current constant.
        byte[] key = DeriveKey(passphrase, salt, envelope.Iterations);

        byte[] plain = new byte[cipherText.Length];
        using var aes = new AesGcm(key, TagSize);
        // Yanlış parola ya da değiştirilmiş içerik → CryptographicException (düz AES'te sessiz bozulur, GCM'de yakalanır)
        aes.Decrypt(nonce, cipherText, tag, plain);
        return plain;
    }

    /// <summary>
    /// An iteration count of zero or less falls back to 300,000. The passphrase is hashed as UTF-8
    /// bytes, and the result is 32 bytes long.
    /// </summary>
    private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations <= 0 ? Pbkdf2Iterations : iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>
    /// Bir nesnedeki SecretRef alanlarını bir dönüşüm ile dolaştırır.
    /// </summary>
    private static void Transform(IEnumerable<SecretRef> fields, Func<string, string> transform)
    {
        // Each field's value is replaced in place by the transform's result; which fields are
        // visited is decided by SecretFields.
        foreach (SecretRef field in fields)
            field.Set(transform(field.Value));
    }

    private static T Clone<T>(T value)
    {
        // The JSON round trip with the shared options builds new objects, so members the
        // serializer skips are not carried into the copy.
        string json = JsonSerializer.Serialize(value, JsonOptions);
        return JsonSerializer.Deserialize<T>(json, JsonOptions)!;
    }
}
