using BackupToDriveService.Core.Signing;

namespace BackupToDriveService.Core.Updates;

/// <summary>
/// Güncelleme bildiriminin yayıncı tarafından imzalandığının kontrolü. Uygulamaya gömülü
/// açık anahtarla denetlenir.
/// </summary>
public static class UpdateManifestVerifier
{
    /// <summary>
    /// Base64 public key handed to SignedPayload.TryOpen; any manifest not signed with the matching
    /// private key fails verification.
    /// </summary>
    private const string PublicKeyBase64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwHVQi2sqwRDAad9cKwAvUmJJd/jTc5ma9I" +
        "2Elva7wcqqxkl773ssTp2idYWnIgPAAdBClPvlv7ZwOzShEkjO8oC9CovptMPL4uxRSdRkMZNCG3Fc" +
        "vwN26+5/V6/tGjdEUroySP+eF8Z/U+lnM6YeQTGf7RG5X6SvUAYZaqbskKe+4r64j5AUWDEBOs1YWY" +
        "wRN6vQi2Ljxd+Ni5haPaOxlc0t+ktm4m0DI2YjmJL0MVkuYTbNVlyai72ldWztaO1vYBt/z6cxQSqN" +
        "VFPl/qvVL8PWD+iLlPkWSAbYTrddCIQTk0+9azH1nRTGURoR87YEkF+JceKdB00TjPn3rwK0YQIDAQAB";

    /// <summary>
    /// Kabul edilen en yüksek imzalı içerik biçimi sürümü.
    /// </summary>
    public const int MaxFormatVersion = 1;

    /// <summary>Sarılanı açar ve doğrular; sağlanmazsa içerik reddedilir.</summary>
    public static bool TryVerify(string manifestContent, out UpdateManifest? manifest, out string? error)
        => SignedPayload.TryOpen(manifestContent, PublicKeyBase64, MaxFormatVersion, out manifest, out error);
}
