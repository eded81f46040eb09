using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupToDriveService.Core.Signing;

/// <summary>
/// İmzalı zarf — güncelleme bildirimi ve lisans dosyası gibi "sunucu üretir, istemci SADECE
/// okur/uygular" akışları için ortak imza formatı. İmza, <see cref="SignedEnvelope.PayloadBase64"/>
/// alanının çözülmüş baytları üzerindedir; FormatVersion ve KeyId imzalanmaz.
/// </summary>
public class SignedEnvelope
{
    /// <summary>
    /// FormatVersion and KeyId are outside the signature; changing them cannot forge content, but
    /// the version check depends on an unsigned value.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string KeyId { get; set; } = string.Empty;
    public string PayloadBase64 { get; set; } = string.Empty;  // UTF-8 JSON içeriğin Base64 hali
    public string Signature { get; set; } = string.Empty;      // RSA PKCS#1 v1.5 SHA256 (çözülmüş içerik baytları üzerinde)
}

public static class SignedPayload
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Zarfın imzasını <paramref name="publicKeyBase64"/> ile doğrular, SONRA içeriği T'ye
    /// deserialize eder. Herhangi bir aşamadaki hata (bozuk JSON, bozuk imza, bilinmeyen
    /// format, eksik anahtar) <paramref name="error"/> doldurularak false döndürür.
    /// </summary>
    /// <param name="maxFormatVersion">Tanınan en yüksek biçim sürümü (örn. 1). Dosyanın biçimi
    /// bundan yüksekse reddedilir.
    /// </param>
    public static bool TryOpen<T>(string fileContent, string publicKeyBase64, int maxFormatVersion, out T? payload, out string error) where T : class
    {
        payload = null;
        error = string.Empty;

        SignedEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SignedEnvelope>(fileContent, JsonOptions);
        }
        catch (JsonException ex)
        {
            error = "Dosya okunamadı: " + ex.Message;
            return false;
        }

        // Whitespace-only payload or signature counts as a missing field and is rejected before
        // any decoding.
        if (envelope is null || string.IsNullOrWhiteSpace(envelope.PayloadBase64) || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            error = "Dosya eksik veya bozuk.";
            return false;
        }

        // The version is rejected before the signature is checked, so an unknown format fails with
        // a version message instead of a signature error.
        if (envelope.FormatVersion > maxFormatVersion)
        {
            error = $"Dosya bu sürümün tanımadığı bir biçimde (v{envelope.FormatVersion}). Yazılımı güncelleyin.";
            return false;
        }

        byte[] payloadBytes, signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
            signatureBytes = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            error = "Dosyanın kodlaması bozuk.";
            return false;
        }

        // The signature is checked over the decoded bytes before deserialization, so type T never
        // parses content that has not been verified.
        if (!VerifySignature(payloadBytes, signatureBytes, publicKeyBase64, out error))
            return false;

        try
        {
            // The exact bytes that were verified are deserialized, with no re-encoding in between.
            payload = JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(payloadBytes), JsonOptions);
        }
        catch (JsonException ex)
        {
            error = "İçerik çözümlenemedi: " + ex.Message;
            return false;
        }

        // Literal JSON "null" deserializes to null without an error, so that case gets its own
        // failure.
        if (payload is null)
        {
            error = "İçerik boş.";
            return false;
        }

        return true;
    }

    private static bool VerifySignature(byte[] payloadBytes, byte[] signatureBytes, string publicKeyBase64, out string error)
    {
        error = string.Empty;
        // A key starting with "@@" is treated as not set, the same as an empty key.
        if (string.IsNullOrWhiteSpace(publicKeyBase64) || publicKeyBase64.StartsWith("@@", StringComparison.Ordinal))
        {
            error = "Bu yapıya doğrulama anahtarı gömülmemiş.";
            return false;
        }

        try
        {
            using RSA rsa = RSA.Create();
            // The key must be Base64 DER SubjectPublicKeyInfo; a malformed key throws
            // CryptographicException, or FormatException if the Base64 itself is bad.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                error = "İmza geçersiz - dosya değiştirilmiş olabilir.";
                return false;
            }
            return true;
        }
        catch (CryptographicException ex)
        {
            error = "İmza doğrulanamadı: " + ex.Message;
            return false;
        }
    }
}
