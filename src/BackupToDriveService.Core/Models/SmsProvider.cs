/*
 * Channels for sending SMS: Twilio or a generic webhook endpoint.
 */
namespace BackupToDriveService.Core.Models;

public enum SmsProvider
{
    Twilio,
    GenericWebhook
}
