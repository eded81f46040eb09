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

    /// <summary>
    /// Only tokens in AvailableTokens are replaced; a known token missing from the dictionary
    /// becomes empty, and unknown braces stay as written.
    /// </summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> tokens)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(template);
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

        // Divides by 1024 until under 1024 or at TB; 1536 bytes gives "1.5 KB (1,536 bayt)".
        while (size >= 1024 && index < suffixes.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return $"{size:0.##} {suffixes[index]} ({bytes:N0} bayt)";
    }
}
