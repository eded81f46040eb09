/*
 * Pairs a subject line with a body text for one email notification.
 */
namespace BackupToDriveService.Core.Models;

public class NotificationTemplate
{
    public string Subject { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;
}
