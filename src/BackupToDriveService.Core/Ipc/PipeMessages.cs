using System.Text.Json;
using System.Text.Json.Serialization;
using BackupToDriveService.Core.Licensing;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Updates;

namespace BackupToDriveService.Core.Ipc;

/// <summary>Yönetim aracının servise gönderebildiği komutlar.</summary>
public enum PipeCommandType
{
    Ping,
    GetStatus,
    ReloadConfig,
    RunNow,
    CancelRun,
    CheckForUpdateNow,
    InstallUpdateNow,
    DownloadUpdateNow,
    InstallLicense,
    // Bağlantı açık kaldıkça servisin günlük olayları akıtılır.
    SubscribeLogs
}

public class PipeRequest
{
    public PipeCommandType Command { get; set; }

    public Guid? JobId { get; set; }

    public string? LicenseFileContent { get; set; }
}

/// <summary>
/// Her yanıt servis sürümünü, lisans ve güncelleme durumunu da taşır.
/// </summary>
public class PipeResponse
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public List<JobRuntimeStatus>? Statuses { get; set; }

    public string? ServiceVersion { get; set; }

    public LicenseEvaluation? License { get; set; }

    public UpdateStatusInfo? Update { get; set; }
}

/// <summary>Canlı günlük akışındaki tek satır; Level tam addır (Information, Warning, Error, Fatal...).</summary>
public class PipeLogEvent
{
    public DateTime Timestamp { get; set; }

    public string Level { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Boru üzerindeki biçim: her ileti tek satırlık JSON, enum'lar adlarıyla.
/// </summary>
internal static class PipeJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string line) => JsonSerializer.Deserialize<T>(line, Options);
}
