using System.IO.Pipes;
using System.Text;

namespace BackupToDriveService.Core.Ipc;

/// <summary>
/// Yönetim aracının servisle konuştuğu boru istemcisi. Servise ulaşılamazsa komut çağrıları null
/// döner; hiçbiri istisna atmaz.
/// </summary>
public class PipeClient
{
    private const int ConnectTimeoutMs = 2000;
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _pipeName;

    public PipeClient(string pipeName)
    {
        _pipeName = pipeName;
    }

    public Task<PipeResponse?> PingAsync() => SendAsync(new PipeRequest { Command = PipeCommandType.Ping });

    public Task<PipeResponse?> GetStatusAsync() => SendAsync(new PipeRequest { Command = PipeCommandType.GetStatus });

    public Task<PipeResponse?> ReloadConfigAsync() => SendAsync(new PipeRequest { Command = PipeCommandType.ReloadConfig });

    public Task<PipeResponse?> RunNowAsync(Guid jobId) => SendAsync(new PipeRequest { Command = PipeCommandType.RunNow, JobId = jobId });

    public Task<PipeResponse?> CancelRunAsync(Guid jobId) => SendAsync(new PipeRequest { Command = PipeCommandType.CancelRun, JobId = jobId });

    public Task<PipeResponse?> CheckForUpdateNowAsync() => SendAsync(new PipeRequest { Command = PipeCommandType.CheckForUpdateNow });

    public Task<PipeResponse?> DownloadUpdateNowAsync() => SendAsync(new PipeRequest { Command = PipeCommandType.DownloadUpdateNow });

    public Task<PipeResponse?> InstallUpdateNowAsync() => SendAsync(new PipeRequest { Command = PipeCommandType.InstallUpdateNow });

    public Task<PipeResponse?> InstallLicenseAsync(string licenseFileContent)
        => SendAsync(new PipeRequest { Command = PipeCommandType.InstallLicense, LicenseFileContent = licenseFileContent });

    /// <summary>Tek istek, tek yanıt. Servis çalışmıyorsa ya da yanıt okunamazsa null.</summary>
    public Task<PipeResponse?> SendAsync(PipeRequest request) => Task.Run(() =>
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            pipe.Connect(ConnectTimeoutMs);
            var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
            var reader = new StreamReader(pipe, Utf8);
            writer.WriteLine(PipeJson.Serialize(request));
            var line = reader.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : PipeJson.Deserialize<PipeResponse>(line!);
        }
        catch (Exception)
        {
            return null;
        }
    });

    /// <summary>
    /// Servisin canlı günlük akışına abone olur ve akış sürdükçe bekler. Servise ulaşılamazsa, akış
    /// biterse ya da <paramref name="cancellationToken"/> iptal edilirse döner; istisna atmaz.
    /// Bağlantı kurulunca <paramref name="onConnected"/> çağrılır.
    /// </summary>
    public Task SubscribeLogsAsync(Action<PipeLogEvent> onEvent, CancellationToken cancellationToken, Action? onConnected = null) => Task.Run(() =>
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            pipe.Connect(ConnectTimeoutMs);
            // Closing the pipe is what wakes a blocked read when the caller cancels.
            using var registration = cancellationToken.Register(pipe.Dispose);
            var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
            var reader = new StreamReader(pipe, Utf8);
            writer.WriteLine(PipeJson.Serialize(new PipeRequest { Command = PipeCommandType.SubscribeLogs }));
            if (PipeJson.Deserialize<PipeResponse>(reader.ReadLine() ?? "null")?.Success != true) return;
            onConnected?.Invoke();

            string? line;
            while (!cancellationToken.IsCancellationRequested && (line = reader.ReadLine()) != null)
            {
                if (line.Length > 0 && PipeJson.Deserialize<PipeLogEvent>(line) is { } logEvent)
                {
                    onEvent(logEvent);
                }
            }
        }
        catch (Exception)
        {
            // Ulaşılamayan servis, kopan bağlantı ya da iptal: çağıran yeniden bağlanmayı kendisi dener.
        }
    });
}
