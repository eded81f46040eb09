namespace BackupToDriveService.Core.Licensing;

/// <summary>
/// Valid'den Stopped'a kadar olan sıra ağırlık sırasıdır: LicenseEvaluator iki kararın kötüsünü
/// enum sırasıyla (>=) seçer, bu yüzden sıra değiştirilmemelidir.
/// </summary>
public enum LicenseState
{
    Missing,
    Invalid,
    Valid,
    ExpiringSoon,
    Grace,
    Stopped
}
