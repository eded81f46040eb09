using System.Security.Cryptography;
using System.Text.Json;
using BackupToDriveService.Core.Signing;

namespace BackupToDriveService.Core.Licensing
{
    /// <summary>
    /// Verifies the signature of a license file against the compiled-in public key and decodes
    /// the payload.
    /// </summary>
    public static class LicenseVerifier
    {
        private const string PublicKeyBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA6FQSI+dTDmGHfyaqyKqp5UwGL7akBZZml3NMn+GWJsXadBtP+1CxrHjvlasE+TyTXn1ry+N0Bseye9WbKZc3cdr6RZ9UQxykorJ+opPTVjE0LipHl8lG9Fb+xSJVPGD1u6zSXdbwLgkKYlYoLCQcFg/1Wx/HGBQtLIQeG+oXOEm0/nhLUx308bKDMgwhDVCfkqaNSHwVUkpDr+lXwWwc2gIpXajkq8tmZ4cGsx+28qPSxIBZvMgdExshlkxXl2bakEOP813jpYebpUhckhcVbCPa2pnAAEkXs3aGGK4feoktQzrVJGxJZUaROJeGlapCJ9f8HQW0Ug8KVqbhp1ZPZQIDAQAB";

        /// <summary>
        /// Format versions above this are passed as the maximum to SignedPayload.TryOpen.
        /// </summary>
        public const int MaxFormatVersion = 1;

        public static bool TryVerify(string fileContent, out LicensePayload payload, out string error)
        {
            return SignedPayload.TryOpen<LicensePayload>(fileContent, PublicKeyBase64, MaxFormatVersion, out payload, out error);
        }

        /// <summary>
        /// Lisans sunucusunun yenileme yanıtı da lisans dosyaları gibi aynı anahtarla imzalıdır.
        /// </summary>
        public static bool TryVerifyRenewal(string responseContent, out LicenseRenewalResponse response, out string error)
        {
            return SignedPayload.TryOpen<LicenseRenewalResponse>(responseContent, PublicKeyBase64, MaxFormatVersion, out response, out error);
        }
    }
}
