namespace BackupToDriveService.Core.Licensing;

/// <summary>
/// Lisans sunucusunun yenileme yanıtı: yeni lisans verildi, yenileme reddedildi ya da lisans iptal edildi.
/// </summary>
public enum LicenseRenewalStatus
{
    Renewed,
    Refused,
    Revoked
}
