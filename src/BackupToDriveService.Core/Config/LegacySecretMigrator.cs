/*
 * Re-encrypts stored secrets that only the legacy protector can read. SecretFields exposes each
 * secret property as a SecretRef, and Migrate tests and rewrites each one in place.
 * MigrateIfNeeded saves the global settings or the job list only when its own count is above zero.
 * Any exception is logged and the count reached so far is still returned, so a failure after the
 * settings save reports those fields even though the jobs were not migrated.
 */
using BackupToDriveService.Core.Models;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Config;

/// <summary>
/// Bir kurulumun job+global ayarlarındaki hassas alan (SMTP şifresi, Drive/Twilio sırları) değerleri eski
/// depolama anahtarı/IV'leriyle açılabiliyor, ama yeni kurulum anahtarıyla açılamıyor mu diye kontrol eder
/// - yeni kurulum anahtarıyla yazılmış değere dokunmaz. Eski şifrelemeyle açılan değerler yeni
/// anahtarla yeniden şifrelenip kaydedilir. Boş değerlere dokunulmaz.
/// </summary>
public static class LegacySecretMigrator
{
    public static int MigrateIfNeeded(ConfigStore store, SecretProtector legacy, SecretProtector current, ILogger logger)
    {
        var migrated = 0;
        try
        {
            var settings = store.LoadGlobalSettings();
            var settingsMigrated = Migrate(SecretFields.OfGlobalSettings(settings), legacy, current);
            if (settingsMigrated > 0)
            {
                store.SaveGlobalSettings(settings);
                migrated += settingsMigrated;
            }

            var jobs = store.LoadJobs();
            // Sum enumerates every job, and the SecretRefs write into these loaded job objects,
            // which SaveJobs then persists.
            var jobsMigrated = jobs.Sum(job => Migrate(SecretFields.OfJob(job), legacy, current));
            if (jobsMigrated > 0)
            {
                store.SaveJobs(jobs);
                migrated += jobsMigrated;
            }

            if (migrated > 0)
            {
                logger.LogInformation("Şifreleme anahtarı bu kuruluma özgü anahtara taşındı: {Count} hassas alan yeniden şifrelendi.", migrated);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Sırların yeni şifreleme anahtarına taşınması sırasında hata oluştu.");
        }
        return migrated;
    }

    private static int Migrate(IEnumerable<SecretRef> fields, SecretProtector legacy, SecretProtector current)
    {
        var migrated = 0;
        foreach (var field in fields)
        {
            var value = field.Value;
            // Three kinds of value are skipped: empty values, values that current.IsEncrypted
            // rejects, and values that current.Decrypt already turns into non-empty text, meaning
            // they are under the new key.
            if (string.IsNullOrEmpty(value) || !current.IsEncrypted(value) || !string.IsNullOrEmpty(current.Decrypt(value)))
            {
                continue;
            }

            var plain = legacy.Decrypt(value);
            // If the legacy key also yields empty text, the value stays as stored and is not
            // counted.
            if (string.IsNullOrEmpty(plain))
            {
                continue;
            }

            field.Set(current.Encrypt(plain));
            migrated++;
        }
        return migrated;
    }
}

/// <summary>Bir alanın değerini okuyup güncellemeye yarayan (herhangi bir iç yapı sunmadan) küçük ref.</summary>
public sealed class SecretRef
{
    /// <summary>
    /// The delegates close over the owning settings object, so Set writes straight back into it.
    /// </summary>
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    public SecretRef(Func<string> get, Action<string> set) { _get = get; _set = set; }
    public string Value => _get();
    public void Set(string value) => _set(value);
}

public static class SecretFields
{
    public static IEnumerable<SecretRef> OfJob(BackupJob job)
    {
        // Only non-null overrides yield a ref, so a job with neither override contributes nothing.
        if (job.GoogleOverride is { } google) yield return new SecretRef(() => google.OAuthClientSecret, v => google.OAuthClientSecret = v);
        if (job.EmailOverride is { } email) yield return new SecretRef(() => email.Password, v => email.Password = v);
    }

    public static IEnumerable<SecretRef> OfGlobalSettings(GlobalSettings settings)
    {
        // Global settings always yield all three fields; Migrate skips the empty ones.
        yield return new SecretRef(() => settings.GoogleDrive.OAuthClientSecret, v => settings.GoogleDrive.OAuthClientSecret = v);
        yield return new SecretRef(() => settings.Email.Password, v => settings.Email.Password = v);
        yield return new SecretRef(() => settings.Sms.TwilioAuthToken, v => settings.Sms.TwilioAuthToken = v);
    }
}
