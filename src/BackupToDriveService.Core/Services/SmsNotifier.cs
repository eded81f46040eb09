/*
 * Sends SMS alerts for a single job. The three Send*SmsAsync methods return at once when SMS is
 * off globally or for that outcome. Otherwise they render text and pass it to SendAsync, which
 * logs failures instead of throwing. SendToAllAsync sends one request per phone number through the
 * chosen provider, and a failure there stops the remaining numbers. SendTestSmsAsync skips the
 * enabled checks and returns errors as a result tuple.
 */
using System.Net.Http.Headers;
using System.Text;
using BackupToDriveService.Core.Models;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Services;

/// <summary>
/// Yedekleme sonucuna gore SMS bildirimi gonderir. SmsProvider'a gore ya Twilio
/// REST API'sine ya da kullanici tarafindan yapilandirilabilir bir webhook'a istek gonderilir.
/// </summary>
public class SmsNotifier
{
    /// <summary>
    /// A single static client is shared by every instance; its 20-second timeout applies per
    /// request and surfaces as an exception that SendAsync logs.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ILogger<SmsNotifier> _logger;
    private readonly SmsSettings _settings;
    private readonly NotificationTemplates _templates;
    private readonly string _jobName;
    private readonly bool _notifyOnSuccess;
    private readonly bool _notifyOnFailure;

    public SmsNotifier(ILogger<SmsNotifier> logger, SmsSettings settings, NotificationTemplates templates, string jobName, bool notifyOnSuccess, bool notifyOnFailure)
    {
        _logger = logger;
        _settings = settings;
        _templates = templates;
        _jobName = jobName;
        _notifyOnSuccess = notifyOnSuccess;
        _notifyOnFailure = notifyOnFailure;
    }

    public Task SendSuccessSmsAsync(TimeSpan duration, long zipSizeBytes, CancellationToken cancellationToken)
    {
        if (!_settings.Enabled || !_notifyOnSuccess)
        {
            return Task.CompletedTask;
        }

        var text = Render(_templates.SmsSuccess, duration: duration, zipSizeBytes: zipSizeBytes);
        return SendAsync(text, cancellationToken);
    }

    public Task SendFailureSmsAsync(Exception lastException, CancellationToken cancellationToken)
    {
        if (!_settings.Enabled || !_notifyOnFailure)
        {
            return Task.CompletedTask;
        }

        // The null-conditional avoids a throw on a null exception, and {ErrorMessage} then renders
        // empty.
        var text = Render(_templates.SmsFailure, errorMessage: lastException?.Message);
        return SendAsync(text, cancellationToken);
    }

    public Task SendDiskSpaceAlertSmsAsync(string driveName, double freeGb, int minGb, CancellationToken cancellationToken)
    {
        // Gated by the failure flag because there is no separate flag for disk alerts, so turning
        // off failure SMS also silences low-disk SMS.
        if (!_settings.Enabled || !_notifyOnFailure)
        {
            return Task.CompletedTask;
        }

        var text = Render(_templates.SmsDiskSpaceAlert, driveName: driveName, freeGb: freeGb, minGb: minGb);
        return SendAsync(text, cancellationToken);
    }

    /// <summary>
    /// Sends a fixed text stamped with local time to every number without checking Enabled or the
    /// notify flags, so SMS can be tried before it is switched on; an empty number list or missing
    /// credentials comes back as (false, message).
    /// </summary>
    public async Task<(bool Success, string? ErrorMessage)> SendTestSmsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await SendToAllAsync($"BackupToDriveService test mesajı - {DateTime.Now:HH:mm:ss}", cancellationToken);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Fills every placeholder on each call, whatever the template uses, and hands the map to
    /// NotificationTemplateEngine.Render; when no duration is passed {Duration} is empty, while a
    /// size of 0 still goes through FormatBytes.
    /// </summary>
    private string Render(
        string template,
        TimeSpan? duration = null,
        long zipSizeBytes = 0,
        string? errorMessage = null,
        string? driveName = null,
        double freeGb = 0,
        int minGb = 0)
    {
        var values = new Dictionary<string, string>
        {
            ["JobName"] = _jobName,
            ["DateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["Duration"] = duration.HasValue ? NotificationTemplateEngine.FormatDuration(duration.Value) : string.Empty,
            ["ZipSize"] = NotificationTemplateEngine.FormatBytes(zipSizeBytes),
            ["ErrorMessage"] = errorMessage ?? string.Empty,
            ["DriveName"] = driveName ?? string.Empty,
            ["FreeGb"] = freeGb.ToString("0.##"),
            ["MinGb"] = minGb.ToString()
        };

        return NotificationTemplateEngine.Render(template, values);
    }

    /// <summary>
    /// Every exception, including cancellation, is caught and logged here, so the returned task
    /// completes normally even when no SMS went out.
    /// </summary>
    private async Task SendAsync(string message, CancellationToken cancellationToken)
    {
        try
        {
            await SendToAllAsync(message, cancellationToken);
            _logger.LogInformation("SMS bildirimi gönderildi.");
        }
        catch (Exception ex)
        {
            // SMS notification failures are swallowed and logged.
            _logger.LogError(ex, "SMS bildirimi gönderilemedi.");
        }
    }

    private async Task SendToAllAsync(string message, CancellationToken cancellationToken)
    {
        if (_settings.ToPhoneNumbers.Count == 0)
        {
            throw new InvalidOperationException("SMS gönderilecek telefon numarası tanımlı değil.");
        }

        // Numbers are sent one after another; an exception on one number ends the loop, so later
        // numbers get nothing while earlier ones were already sent.
        foreach (var phone in _settings.ToPhoneNumbers)
        {
            // A provider value with no matching case sends nothing and raises no error.
            switch (_settings.Provider)
            {
                case SmsProvider.Twilio:
                    await SendViaTwilioAsync(phone, message, cancellationToken);
                    break;
                case SmsProvider.GenericWebhook:
                    await SendViaWebhookAsync(phone, message, cancellationToken);
                    break;
            }
        }
    }

    private async Task SendViaTwilioAsync(string phone, string message, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.TwilioAccountSid) || string.IsNullOrWhiteSpace(_settings.TwilioAuthToken))
        {
            throw new InvalidOperationException("Twilio AccountSid / AuthToken tanımlı değil.");
        }

        var url = $"https://api.twilio.com/2010-04-01/Accounts/{_settings.TwilioAccountSid}/Messages.json";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_settings.TwilioAccountSid}:{_settings.TwilioAuthToken}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["To"] = phone,
            ["From"] = _settings.TwilioFromNumber,
            ["Body"] = message
        });

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"Twilio SMS gönderimi başarısız ({(int)response.StatusCode}): {responseBody}");
        }
    }

    private async Task SendViaWebhookAsync(string phone, string message, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.WebhookUrl))
        {
            throw new InvalidOperationException("SMS webhook URL'si tanımlı değil.");
        }

        // Both values are percent-escaped before going into the template, whatever the content
        // type, so a space in the message becomes %20.
        var escapedPhone = Uri.EscapeDataString(phone);
        var escapedMessage = Uri.EscapeDataString(message);
        // A null template counts as empty, and a template without the placeholders is sent
        // unchanged for every number.
        var body = (_settings.WebhookBodyTemplate ?? string.Empty)
            .Replace("{Phone}", escapedPhone)
            .Replace("{Message}", escapedMessage);

        // Any method other than GET, matched case-insensitively, is sent as POST, including an
        // empty setting.
        var method = string.Equals(_settings.WebhookMethod, "GET", StringComparison.OrdinalIgnoreCase)
            ? HttpMethod.Get
            : HttpMethod.Post;

        var url = _settings.WebhookUrl;
        if (method == HttpMethod.Get)
        {
            // For GET the filled template becomes the query string, and no body is attached.
            url = $"{_settings.WebhookUrl}?{body}";
        }

        using var request = new HttpRequestMessage(method, url);
        if (method == HttpMethod.Post)
        {
            request.Content = new StringContent(body, Encoding.UTF8, _settings.WebhookContentType);
        }

        foreach (var header in _settings.WebhookHeaders)
        {
            // Headers are added without format checks and the returned bool is ignored, so a
            // header the request collection refuses, such as Content-Type, which belongs to the
            // content, is dropped without error.
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"SMS webhook isteği başarısız ({(int)response.StatusCode}): {responseBody}");
        }
    }
}
