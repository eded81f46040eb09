using System.Security.Cryptography;
using System.Text;

namespace BackupToDriveService.Core.Config;

/// <summary>
/// Ayarlardaki hassas alanları (SMTP şifresi, Drive/Twilio sırları) kurulum anahtarı ve IV'si ile
/// AES olarak şifreler. Şifreli değer düz Base64 metindir. Açılamayan bir değer boş metin verir;
/// boş değer boş kalır.
/// </summary>
public class SecretProtector
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly byte[] _key;
    private readonly byte[] _iv;

    public SecretProtector(string keyBase64, string ivBase64)
    {
        _key = Convert.FromBase64String(keyBase64);
        _iv = Convert.FromBase64String(ivBase64);
    }

    /// <summary>Yeni bir kurulum için rastgele 256 bit anahtar ve 128 bit IV (Base64).</summary>
    public static (string KeyBase64, string IvBase64) GenerateRandomKeyPair()
    {
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.GenerateKey();
        aes.GenerateIV();
        return (Convert.ToBase64String(aes.Key), Convert.ToBase64String(aes.IV));
    }

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        using var aes = CreateAes();
        using var encryptor = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
    }

    /// <summary>
    /// Bozuk, şifresiz ya da başka bir anahtarla şifrelenmiş değer için boş metin döner.
    /// </summary>
    public string Decrypt(string cipherText)
    {
        if (!IsEncrypted(cipherText))
        {
            return string.Empty;
        }

        try
        {
            using var aes = CreateAes();
            using var decryptor = aes.CreateDecryptor();
            var cipher = Convert.FromBase64String(cipherText);
            return StrictUtf8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Değerin şifreli biçimde olup olmadığını anahtardan bağımsız söyler: Base64 ve AES blok
    /// boyutunun katı.
    /// </summary>
    public bool IsEncrypted(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            var bytes = Convert.FromBase64String(value);
            return bytes.Length > 0 && bytes.Length % 16 == 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private Aes CreateAes()
    {
        var aes = Aes.Create();
        aes.Key = _key;
        aes.IV = _iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }
}
