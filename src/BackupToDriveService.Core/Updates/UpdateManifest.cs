namespace BackupToDriveService.Core.Updates;

/// <summary>
/// Güncelleme kaynağında yayınlanan sürüm bildirimi. İmzası
/// <see cref="UpdateManifestVerifier"/> ile doğrulanır.
/// </summary>
public class UpdateManifest
{
    /// <summary>
    /// Compared with AppVersion.Current through Version.TryParse; a value that does not parse never
    /// counts as newer.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    public DateTimeOffset ReleasedUtc { get; set; }

    /// <summary>
    /// Used as the setup file name suffix, so it also decides which cached installer is reused.
    /// </summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// Used for progress only when the response has no Content-Length; zero turns progress
    /// reporting off.
    /// </summary>
    public long SizeBytes { get; set; }

    /// <summary>İndirilen kurulum dosyasının SHA-256 özeti (büyük/küçük harf duyarsız hex).</summary>
    public string Sha256 { get; set; } = string.Empty;

    public string? ReleaseNotes { get; set; }

    /// <summary>"stable" (varsayılan) veya "beta".</summary>
    public string Channel { get; set; } = "stable";

    /// <summary>
    /// Geçiş için asgari mevcut sürüm.
    /// </summary>
    public string? MinimumUpgradableFrom { get; set; }
}
