using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Models;

namespace BackupToDriveService.Core;

/// <summary>
/// Tek bir işin ayarlarını, ham (şifresi çözülmemiş) genel ayarlara göre çözümler: işin kendine
/// özel bir geçersizleme varsa onu, yoksa genel ayarı etkin sayar; gizli şifreleri o anda çözer.
/// </summary>
public static class JobSettingsResolver
{
    /// <summary>
    /// Google Drive ayarları. Belirteç deposu yolu boşsa, geçersiz kılınmış işte işe özel yol,
    /// aksi halde varsayılan yol kullanılır.
    /// </summary>
    public static GoogleDriveSettingsData ResolveGoogle(BackupJob job, GlobalSettings global, SecretProtector protector)
    {
        // The override replaces the whole Google section, not single fields, so an override must
        // carry every value it needs.
        GoogleDriveSettingsData source = job.GoogleOverride ?? global.GoogleDrive;
        return new GoogleDriveSettingsData
        {
            AuthMethod = source.AuthMethod,
            OAuthClientId = source.OAuthClientId,
            OAuthClientSecret = protector.Decrypt(source.OAuthClientSecret),
            OAuthTokenStorePath = string.IsNullOrWhiteSpace(source.OAuthTokenStorePath)
                ? (job.GoogleOverride is not null ? AppPaths.JobOAuthTokenPath(job.Id) : AppPaths.DefaultOAuthTokenPath)
                : source.OAuthTokenStorePath,
            ServiceAccountKeyPath = source.ServiceAccountKeyPath,
            ApplicationName = source.ApplicationName
        };
    }

    /// <summary>
    /// As with Google, an email override replaces the global email section as a whole.
    /// </summary>
    public static EmailSettingsData ResolveEmail(BackupJob job, GlobalSettings global, SecretProtector protector)
        => MapEmail(job.EmailOverride ?? global.Email, protector);

    /// <summary>
    /// Yalnızca genel E-posta ayarı (geçersiz kılma hesaba katılmadan).
    /// </summary>
    public static EmailSettingsData ResolveGlobalEmail(GlobalSettings global, SecretProtector protector)
        => MapEmail(global.Email, protector);

    /// <summary>
    /// Only Password is decrypted; every other field is copied as stored, so a new secret field
    /// here needs its own Decrypt call.
    /// </summary>
    private static EmailSettingsData MapEmail(EmailSettingsData source, SecretProtector protector) => new()
    {
        Enabled = source.Enabled,
        SmtpHost = source.SmtpHost,
        SmtpPort = source.SmtpPort,
        UseSsl = source.UseSsl,
        Username = source.Username,
        Password = protector.Decrypt(source.Password),
        FromAddress = source.FromAddress,
        FromName = source.FromName,
        ToAddresses = source.ToAddresses
    };

    /// <summary>
    /// SMS ayarları — yalnızca genel; işe özel bir geçersiz kılma yoktur.
    /// </summary>
    public static SmsSettings ResolveSms(GlobalSettings global, SecretProtector protector)
    {
        SmsSettings raw = global.Sms;
        // A fresh object is built so the decrypted token never lands in the stored global
        // settings.
        return new SmsSettings
        {
            Enabled = raw.Enabled,
            Provider = raw.Provider,
            TwilioAccountSid = raw.TwilioAccountSid,
            TwilioAuthToken = protector.Decrypt(raw.TwilioAuthToken),
            TwilioFromNumber = raw.TwilioFromNumber,
            WebhookUrl = raw.WebhookUrl,
            WebhookMethod = raw.WebhookMethod,
            WebhookBodyTemplate = raw.WebhookBodyTemplate,
            WebhookContentType = raw.WebhookContentType,
            WebhookHeaders = new Dictionary<string, string>(raw.WebhookHeaders),
            ToPhoneNumbers = raw.ToPhoneNumbers
        };
    }
}
