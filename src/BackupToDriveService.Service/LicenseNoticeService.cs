/*
 * Runs an hourly background check that asks LicenseNoticePlanner which notice is due for the
 * current license evaluation at trusted-clock time, then emails it using the global email
 * settings. Each notice is identified by its key combined with the license id and expiry. Only the
 * most recently sent combination is stored, in a small JSON file written through a temporary file.
 * A planned notice whose combination equals the stored one is skipped.
 */
using System.Text.Json;
using BackupToDriveService.Core;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Licensing;
using BackupToDriveService.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Service;

/// <summary>
/// Lisans durumuna göre LicenseNoticePlanner'ın planladığı uyarıyı genel e-posta ayarlarıyla
/// gönderir. Her lisansın her uyarı anahtarı (ör. "expiry-14") bir kez gider; son gönderilen anahtar,
/// gönderildiği lisansın kimliği ve bitiş tarihiyle birlikte AppPaths.LicenseNotifyStateFile'da tutulur.
/// </summary>
public class LicenseNoticeService : BackgroundService
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LicenseNoticeService> _logger;
    private readonly ConfigStore _configStore;
    private readonly SecretProtector _protector;
    private readonly LicenseService _license;

    public LicenseNoticeService(ILoggerFactory loggerFactory, ConfigStore configStore, SecretProtector protector, LicenseService license)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LicenseNoticeService>();
        _configStore = configStore;
        _protector = protector;
        _license = license;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check runs one minute after start and later checks run every CheckInterval;
        // the wait is raised before the check, so a failed check is also followed by a full hour.
        var wait = TimeSpan.FromMinutes(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(wait, stoppingToken);
                wait = CheckInterval;
                await SendNoticeIfDueAsync(_license.Current, _license.Clock.EffectiveUtcNow, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay or the send ends the loop.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lisans uyarısı gönderilemedi.");
            }
        }
    }

    /// <summary>Planlanan uyarı daha önce gönderilmemişse gönderir; gönderildiyse true.</summary>
    public async Task<bool> SendNoticeIfDueAsync(LicenseEvaluation evaluation, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var notice = LicenseNoticePlanner.Plan(evaluation, now);
        // Yenilenen lisansın ilk uyarısı eski lisansa son gidenle aynı anahtarı taşıyabilir; lisansla birlikte karşılaştırılır.
        var sentKey = $"{notice?.Key}|{evaluation.LicenseId}|{evaluation.ExpiresUtc:O}";
        // A null plan returns false without reading settings or writing the state file.
        if (notice is null || sentKey == LoadLastKey())
        {
            return false;
        }

        var settings = _configStore.LoadGlobalSettings();
        var email = JobSettingsResolver.ResolveGlobalEmail(settings, _protector);
        // When email is disabled, this returns false without saving the key, so the same notice is
        // tried again on each hourly check until email is enabled.
        if (!email.Enabled)
        {
            return false;
        }

        var notifier = new EmailNotifier(_loggerFactory.CreateLogger<EmailNotifier>(), email, settings.Templates, "Lisans", false, false);
        await notifier.SendSystemNoticeAsync(notice.Subject, notice.Body, cancellationToken);
        // The key is saved only after sending completes; if sending throws, nothing is stored and
        // the notice is retried at the next check.
        SaveLastKey(sentKey);
        _logger.LogInformation("Lisans uyarısı gönderildi: {Key}", notice.Key);
        return true;
    }

    private static string? LoadLastKey()
    {
        try
        {
            // A missing or unreadable state file yields null, so any planned notice counts as not
            // yet sent.
            return File.Exists(AppPaths.LicenseNotifyStateFile)
                ? JsonSerializer.Deserialize<NoticeState>(File.ReadAllText(AppPaths.LicenseNotifyStateFile), JsonOptions)?.LastKey
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveLastKey(string key)
    {
        AppPaths.EnsureDirectories();
        // Writing to a temporary file and moving it over the target means a partly written state
        // file is never read; unlike TrustedClock, failures here propagate to the caller.
        var tempPath = AppPaths.LicenseNotifyStateFile + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(new NoticeState { LastKey = key, SentUtc = DateTimeOffset.UtcNow }, JsonOptions));
        File.Move(tempPath, AppPaths.LicenseNotifyStateFile, overwrite: true);
    }

    private class NoticeState
    {
        public string? LastKey { get; set; }

        public DateTimeOffset SentUtc { get; set; }
    }
}
