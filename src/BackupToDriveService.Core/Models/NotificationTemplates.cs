/*
 * Default Turkish notification texts for three outcomes, success, failure and low disk space, each
 * as an email subject/body pair and a one-line SMS string. Words in braces are placeholders filled
 * by name; SmsNotifier.Render supplies JobName, DateTime, Duration, ZipSize, ErrorMessage,
 * DriveName, FreeGb and MinGb.
 */
namespace BackupToDriveService.Core.Models;

public class NotificationTemplates
{
    /// <summary>
    /// The success body reports the attempt number through {Attempt} and the failure body the total
    /// through {MaxAttempts}; neither key appears in the SMS strings.
    /// </summary>
    public NotificationTemplate Success { get; set; } = new()
    {
        Subject = "[Backup] {JobName}: Yedekleme başarılı",
        Body = "\"{JobName}\" görevi başarıyla tamamlandı.\n\nTarih/Saat : {DateTime}\nDeneme     : {Attempt}. denemede başarılı oldu\nSüre       : {Duration}\nZip boyutu : {ZipSize}\n"
    };

    public NotificationTemplate Failure { get; set; } = new()
    {
        Subject = "[Backup] {JobName}: Yedekleme BAŞARISIZ",
        Body = "\"{JobName}\" görevi, {MaxAttempts} denemenin tamamında başarısız oldu.\n\nTarih/Saat : {DateTime}\nSon hata   : {ErrorMessage}\n"
    };

    public NotificationTemplate DiskSpaceAlert { get; set; } = new()
    {
        Subject = "[Backup] {JobName}: KRİTİK - Disk alanı yetersiz",
        Body = "\"{JobName}\" görevi BAŞLATILAMADI çünkü hedef sürücüde yeterli boş disk alanı yok.\n\nTarih/Saat     : {DateTime}\nSürücü         : {DriveName}\nBoş alan       : {FreeGb} GB\nMinimum gerekli: {MinGb} GB\n"
    };

    public string SmsSuccess { get; set; } =
        "{JobName}: Yedekleme başarılı ({Duration}, {ZipSize}).";

    public string SmsFailure { get; set; } =
        "{JobName}: Yedekleme BAŞARISIZ! Son hata: {ErrorMessage}";

    public string SmsDiskSpaceAlert { get; set; } =
        "{JobName}: KRİTİK - Disk alanı yetersiz ({FreeGb} GB / min {MinGb} GB).";
}
