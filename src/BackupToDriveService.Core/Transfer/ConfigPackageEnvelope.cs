namespace BackupToDriveService.Core.Transfer;

/// <summary>
/// Yapılandırma aktarım paketinin zarfı. <see cref="Encrypted"/> doğruysa
/// <see cref="PayloadBase64"/>, <see cref="SaltBase64"/> (PBKDF2 tuzu),
/// <see cref="NonceBase64"/> ve <see cref="TagBase64"/> (AES-GCM) alanlarıyla şifrelenmiştir.
/// </summary>
public class ConfigPackageEnvelope
{
    public int FormatVersion { get; set; } = 1;

    public DateTimeOffset ExportedAtUtc { get; set; }

    public string ExportedByVersion { get; set; } = string.Empty;

    public string SourceMachine { get; set; } = string.Empty;

    public int JobCount { get; set; }

    public bool IncludesGlobalSettings { get; set; }

    public bool IncludesSecrets { get; set; }

    public bool Encrypted { get; set; }

    public string? SaltBase64 { get; set; }

    /// <summary>
    /// PBKDF2 iteration count for deriving the key from the password; only meaningful when
    /// Encrypted is true.
    /// </summary>
    public int Iterations { get; set; }

    public string? NonceBase64 { get; set; }

    public string? TagBase64 { get; set; }

    /// <summary>
    /// Holds the serialized payload, either as is or as AES-GCM ciphertext when Encrypted is true.
    /// </summary>
    public string PayloadBase64 { get; set; } = string.Empty;
}
