using System.Reflection;

namespace BackupToDriveService.Core;

/// <summary>
/// Uygulamanın çalışan sürümünü derlemeye gömülü sürüm bilgisinden okur.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Ekrana basılan sürüm metni; başına sürüm öneki konur.
    /// </summary>
    public static string Display => "v" + Current;

    /// <summary>
    /// Derlemenin üst bilgi sürümü (InformationalVersion); yoksa derleme sürümünün ilk üç parçası.
    /// </summary>
    public static string Current { get; } = Read();

    private static string Read()
    {
        // The entry assembly can be null when hosted from unmanaged code, so this falls back to
        // the assembly defining this type.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

        // "1.2.7+{sha}" biçimindeki üst bilgi sürümünden "+{sha}" soneki temizlenir.
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational.IndexOf('+');
            // Without a '+' the informational version is returned whole; "1.2.7+abc" becomes
            // "1.2.7", which IsNewer can then parse.
            return plus < 0 ? informational : informational[..plus];
        }

        return assembly.GetName().Version?.ToString(3) ?? "bilinmiyor";
    }
}
