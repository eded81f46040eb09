/*
 * Configures SMS alerts, off by default: Provider picks either the Twilio fields or the Webhook
 * fields, and each message is addressed to every number in ToPhoneNumbers.
 */
namespace BackupToDriveService.Core.Models;

public class SmsSettings
{
    public bool Enabled { get; set; }

    public SmsProvider Provider { get; set; }

    public string TwilioAccountSid { get; set; } = string.Empty;

    public string TwilioAuthToken { get; set; } = string.Empty;

    public string TwilioFromNumber { get; set; } = string.Empty;

    public string WebhookUrl { get; set; } = string.Empty;

    public string WebhookMethod { get; set; } = "POST";

    /// <summary>
    /// May contain {Phone} and {Message}, which are replaced with URL-escaped values before
    /// sending.
    /// </summary>
    public string WebhookBodyTemplate { get; set; } = string.Empty;

    public string WebhookContentType { get; set; } = "application/json";

    public Dictionary<string, string> WebhookHeaders { get; set; } = new();

    public List<string> ToPhoneNumbers { get; set; } = [];
}
