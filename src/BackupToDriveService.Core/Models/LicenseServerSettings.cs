/*
 * Configures license renewal: an on/off switch, the renewal endpoint and the interval, which
 * defaults to every 24 hours.
 */
namespace BackupToDriveService.Core.Models;

public class LicenseServerSettings
{
    public string RenewUrl { get; set; } = "https://lisans.calroria.example/api/btd/license/renew";

    public int RenewIntervalHours { get; set; } = 24;

    public bool Enabled { get; set; } = true;
}
