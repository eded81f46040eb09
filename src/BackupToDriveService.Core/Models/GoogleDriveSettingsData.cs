/*
 * Holds Google Drive access settings for either OAuth, using a client id, a secret and a token
 * store path, or a service account key file, selected by AuthMethod.
 */
namespace BackupToDriveService.Core.Models;

public class GoogleDriveSettingsData
{
    // "OAuth" veya "ServiceAccount"
    public string AuthMethod { get; set; } = "OAuth";

    public string OAuthClientId { get; set; } = string.Empty;

    public string OAuthClientSecret { get; set; } = string.Empty;

    public string OAuthTokenStorePath { get; set; } = string.Empty;

    public string ServiceAccountKeyPath { get; set; } = string.Empty;

    public string ApplicationName { get; set; } = "BackupToDriveService";
}
