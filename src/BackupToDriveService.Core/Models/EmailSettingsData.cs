/*
 * Holds SMTP settings for email notifications: server, port, SSL flag, login, sender and
 * recipients, defaulting to enabled on port 587 with SSL and no recipients.
 */
namespace BackupToDriveService.Core.Models;

public class EmailSettingsData
{
    public bool Enabled { get; set; } = true;

    public string SmtpHost { get; set; } = string.Empty;

    public int SmtpPort { get; set; } = 587;

    public bool UseSsl { get; set; } = true;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string FromAddress { get; set; } = string.Empty;

    public string FromName { get; set; } = "Backup Servisi";

    public List<string> ToAddresses { get; set; } = [];
}
