/*
 * Fills notification templates by replacing a fixed set of {Name} tokens with values from a
 * dictionary. It also formats byte counts and durations for those values.
 */
using System.Text;

namespace BackupToDriveService.Core.Services;

public static class NotificationTemplateEngine
{
    public static readonly string[] AvailableTokens = new[]
    {
        "{JobName}",
        "{DateTime}",
        "{Attempt}",
        "{MaxAttempts}",
        "{Duration}",
        "{ZipSize}",
        "{ZipSizeBytes}",
        "{ErrorMessage}",
        "{DriveName}",
        "{FreeGb}",
        "{MinGb}"
    };

    public static string Render(string template, IReadOnlyDictionary<string, string> tokens)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(template);
        // Only the listed tokens are replaced; a listed token with no dictionary entry becomes
        // empty, and any other braced text is left as written.
        foreach (var token in AvailableTokens)
        {
            var key = token.Trim(new[] { '{', '}' });
            var value = tokens.TryGetValue(key, out var v) ? v : string.Empty;
            sb.Replace(token, value);
        }
        return sb.ToString();
    }

    public static string FormatBytes(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var index = 0;

        // Divides by 1024 until the value is under 1024 or has reached TB: 1536 bytes gives "1.5
        // KB (1,536 bayt)" in an English culture, and larger sizes stay in TB.
        while (size >= 1024 && index < suffixes.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return $"{size:0.##} {suffixes[index]} ({bytes:N0} bayt)";
    }

    /// <summary>
    /// Under an hour gives mm:ss; from an hour on, whole hours lead, so 1 h 5 min gives "1:05:00".
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
        => duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}:{duration:mm\\:ss}" : duration.ToString(@"mm\:ss");
}
