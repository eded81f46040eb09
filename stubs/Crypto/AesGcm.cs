// STAND-IN: .NET Framework 4.8'de bulunmayan System.Security.Cryptography.AesGcm sınıfının küçük
// karşılığı. İş BouncyCastle'ın GCM şifreleyicisine devredilir; ConfigPackageService yazıldığı gibi kalır.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Provides the AesGcm members on top of BouncyCastle's GCM mode, splitting its combined
/// ciphertext-plus-tag output into two arrays and joining them again for decryption. Unlike .NET's
/// AesGcm, the constructor checks neither key length nor tag size, and nonces are not limited to 12
/// bytes.
/// </summary>
public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
    {
        var cipher = Create(true, nonce, associatedData);
        var output = new byte[cipher.GetOutputSize(plaintext.Length)];
        var length = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        cipher.DoFinal(output, length);
        // BouncyCastle etiketi şifreli metnin sonuna ekler; .NET'teki gibi ayrı dizilere bölünür.
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSizeInBytes);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
    {
        var cipher = Create(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[cipher.GetOutputSize(input.Length)];
        try
        {
            var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, length);
        }
        catch (InvalidCipherTextException ex)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
        }
        Buffer.BlockCopy(output, 0, plaintext, 0, ciphertext.Length);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);

    private GcmBlockCipher Create(bool forEncryption, byte[] nonce, byte[]? associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce, associatedData));
        return cipher;
    }
}
