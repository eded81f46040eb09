// STAND-IN: .NET Framework 4.8'de bulunmayan Rfc2898DeriveBytes.Pbkdf2 ve
// RSA.ImportSubjectPublicKeyInfo üyelerinin karşılıkları (C# 14 uzantı üyeleri); iş BouncyCastle'a
// devredilir, ConfigPackageService ve SignedPayload yazıldığı gibi kalır.
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

/// <summary>
/// Supplies PBKDF2 and RSA SubjectPublicKeyInfo import by delegating to BouncyCastle.
/// </summary>
public static class CryptoExtensions
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            var generator = new Pkcs5S2ParametersGenerator(hashAlgorithm.Name switch
            {
                "SHA1" => new Sha1Digest(),
                "SHA256" => new Sha256Digest(),
                "SHA384" => new Sha384Digest(),
                "SHA512" => new Sha512Digest(),
                _ => throw new CryptographicException($"'{hashAlgorithm.Name}' is not a known hash algorithm.")
            });
            generator.Init(password, salt, iterations);
            return ((KeyParameter)generator.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }

    /// <summary>DER SubjectPublicKeyInfo biçimindeki RSA açık anahtarını içe alır.</summary>
    public static void ImportSubjectPublicKeyInfo(this RSA rsa, byte[] source, out int bytesRead)
    {
        try
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(source);
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            // bytesRead is set to the whole input length here, whereas .NET reports only the bytes
            // of the key structure it read.
            bytesRead = source.Length;
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("ASN1 corrupted data.", ex);
        }
    }
}
