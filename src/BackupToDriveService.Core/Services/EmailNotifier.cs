/*
 * Builds and sends plain-text SMTP notifications for a backup job through MailKit. Success,
 * failure and disk-space messages fill a shared token dictionary and render subject and body from
 * configurable templates. They are then sent through a wrapper that logs and swallows any send
 * error, so notifying cannot break the backup flow. Each message is gated by the global Enabled
 * switch and by the job's success or failure flag. System notices skip the flags, and the test
 * email skips both the gate and the error swallowing so that its caller sees the reason for a
 * failure.
 */
using BackupToDriveService.Core.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace BackupToDriveService.Core.Services;

public class EmailNotifier
{
    private readonly ILogger<EmailNotifier> _logger;
    private readonly EmailSettingsData _settings;
    private readonly NotificationTemplates _templates;
    private readonly string _jobName;
    private readonly bool _notifyOnSuccess;
    private readonly bool _notifyOnFailure;

    public EmailNotifier(
        ILogger<EmailNotifier> logger,
        EmailSettingsData settings,
        NotificationTemplates templates,
        string jobName,
        bool notifyOnSuccess,
        bool notifyOnFailure)
    {
        _logger = logger;
        _settings = settings;
        _templates = templates;
        _jobName = jobName;
        _notifyOnSuccess = notifyOnSuccess;
        _notifyOnFailure = notifyOnFailure;
    }

    public Task SendSuccessEmailAsync(int attemptNumber, TimeSpan duration, long zipSizeBytes, string? warning, CancellationToken cancellationToken)
    {
        if (!_settings.Enabled || !_notifyOnSuccess)
        {
            return Task.CompletedTask;
        }

        // MaxAttempts is passed as 0 here, so a success template gets "0" for {MaxAttempts}; only
        // the attempt number that succeeded carries a real value.
        var tokens = BuildTokens(attemptNumber, 0, duration, zipSizeBytes);
        var subject = NotificationTemplateEngine.Render(_templates.Success.Subject, tokens);
        var body = NotificationTemplateEngine.Render(_templates.Success.Body, tokens);

        // The warning is appended after rendering, so a template cannot move or suppress it.
        if (!string.IsNullOrWhiteSpace(warning))
        {
            subject = "[UYARI] " + subject;
            body += "\n\n--- UYARI ---\n" + warning + "\nYedek alındı ancak bu klasörler İÇİNDE DEĞİL.\n";
        }

        return SendEmailAsync(subject, body, cancellationToken);
    }

    public Task SendFailureEmailAsync(int totalAttempts, Exception lastException, CancellationToken cancellationToken)
    {
        // Disk-space alerts below share this failure flag; there is no separate switch for them.
        if (!_settings.Enabled || !_notifyOnFailure)
        {
            return Task.CompletedTask;
        }

        // On failure the attempt total goes into the MaxAttempts token and Attempt is 0; the error
        // text is the full exception string, stack trace included.
        var tokens = BuildTokens(0, totalAttempts, null, 0, lastException?.ToString() ?? lastException?.Message);
        var subject = NotificationTemplateEngine.Render(_templates.Failure.Subject, tokens);
        var body = NotificationTemplateEngine.Render(_templates.Failure.Body, tokens);
        return SendEmailAsync(subject, body, cancellationToken);
    }

    public Task SendDiskSpaceAlertEmailAsync(string driveName, double freeGb, int minimumRequiredGb, CancellationToken cancellationToken)
    {
        if (!_settings.Enabled || !_notifyOnFailure)
        {
            return Task.CompletedTask;
        }

        // Only the job, date and drive tokens carry real values; the attempt and size tokens
        // render as zeros and the duration as empty.
        var tokens = BuildTokens(driveName: driveName, freeGb: freeGb, minGb: minimumRequiredGb);
        var subject = NotificationTemplateEngine.Render(_templates.DiskSpaceAlert.Subject, tokens);
        var body = NotificationTemplateEngine.Render(_templates.DiskSpaceAlert.Body, tokens);
        return SendEmailAsync(subject, body, cancellationToken);
    }

    /// <summary>
    /// Sistem seviyesi (iş dışı) bilgi/uyarı e-postası gönderir; NotifyOnSuccess/OnFailure
    /// ayarlarından bağımsız olarak e-posta etkinse DAİMA gönderilir.
    /// </summary>
    public Task SendSystemNoticeAsync(string subject, string body, CancellationToken cancellationToken)
    {
        if (!_settings.Enabled)
        {
            return Task.CompletedTask;
        }
        return SendEmailAsync(subject, body, cancellationToken);
    }

    public async Task<(bool Success, string? Error)> SendTestEmailAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Calls the core sender directly, bypassing the Enabled check and the logging wrapper,
            // so a disabled or misconfigured setup still produces an error message for the caller.
            await SendEmailAsyncCore(
                "[Backup] Test e-postası",
                $"Bu, BackupToDriveService yönetim arayüzünden gönderilen bir test e-postasıdır.\n\nTarih/Saat: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n",
                cancellationToken);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private Dictionary<string, string> BuildTokens(
        int attempt = 0,
        int maxAttempts = 0,
        TimeSpan? duration = null,
        long zipSizeBytes = 0,
        string? errorMessage = null,
        string? driveName = null,
        double freeGb = 0,
        int minGb = 0)
    {
        // Every known token is always present and unused ones get defaults; for example, a freeGb
        // of 12.345 renders as "12.35" in the current culture, and a missing duration gives an
        // empty {Duration}.
        return new Dictionary<string, string>
        {
            ["JobName"] = _jobName,
            ["DateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["Attempt"] = attempt.ToString(),
            ["MaxAttempts"] = maxAttempts.ToString(),
            ["Duration"] = duration.HasValue ? NotificationTemplateEngine.FormatDuration(duration.Value) : string.Empty,
            ["ZipSize"] = NotificationTemplateEngine.FormatBytes(zipSizeBytes),
            ["ZipSizeBytes"] = zipSizeBytes.ToString(),
            ["ErrorMessage"] = errorMessage ?? string.Empty,
            ["DriveName"] = driveName ?? string.Empty,
            ["FreeGb"] = freeGb.ToString("0.##"),
            ["MinGb"] = minGb.ToString()
        };
    }

    /// <summary>
    /// Catches every exception, cancellation included, and only logs it, so the notification
    /// methods complete normally even when no mail was sent.
    /// </summary>
    private async Task SendEmailAsync(string subject, string body, CancellationToken cancellationToken)
    {
        try
        {
            await SendEmailAsyncCore(subject, body, cancellationToken);
            _logger.LogInformation("Bildirim e-postası gönderildi: {Subject}", subject);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bildirim e-postası gönderilemedi.");
        }
    }

    private async Task SendEmailAsyncCore(string subject, string body, CancellationToken cancellationToken)
    {
        // A missing host or an empty recipient list raises InvalidOperationException, which
        // SendEmailAsync logs and the test email returns as its error text.
        if (string.IsNullOrWhiteSpace(_settings.SmtpHost) || _settings.ToAddresses.Count == 0)
        {
            throw new InvalidOperationException("E-posta ayarları eksik (SmtpHost veya ToAddresses boş).");
        }

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(_settings.FromName, _settings.FromAddress));
        foreach (var to in _settings.ToAddresses)
        {
            // Parse throws on a malformed address, which aborts the whole send before any
            // connection is made.
            message.To.Add(MailboxAddress.Parse(to));
        }
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body };

        using var client = new SmtpClient();
        // UseSsl selects STARTTLS; otherwise MailKit's Auto option picks the security mode itself.
        var options = _settings.UseSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto;
        await client.ConnectAsync(_settings.SmtpHost, _settings.SmtpPort, options, cancellationToken);

        // Login happens only when a username is configured; with an empty one the message is sent
        // without authenticating.
        if (!string.IsNullOrEmpty(_settings.Username))
        {
            await client.AuthenticateAsync(_settings.Username, _settings.Password, cancellationToken);
        }

        await client.SendAsync(message, cancellationToken);
        // Passing true sends a QUIT command before the connection is closed.
        await client.DisconnectAsync(true, cancellationToken);
    }
}
