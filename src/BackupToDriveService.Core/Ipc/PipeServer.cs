using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Ipc;

/// <summary>
/// Adlandırılmış boru sunucusu. Her bağlantı tek bir istek satırı gönderir ve tek bir yanıt satırı
/// alır; SubscribeLogs isteğinde ise bağlantı açık kaldıkça günlük olayları akıtılır. Birden çok
/// istemciye aynı anda hizmet verir.
/// </summary>
public class PipeServer
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _pipeName;
    private readonly Func<PipeRequest, CancellationToken, Task<PipeResponse>> _handler;
    private readonly LogBroadcastHub _logHub;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stopping = new();
    private Thread? _acceptThread;

    public PipeServer(string pipeName, Func<PipeRequest, CancellationToken, Task<PipeResponse>> handler, LogBroadcastHub logHub, ILogger logger)
    {
        _pipeName = pipeName;
        _handler = handler;
        _logHub = logHub;
        _logger = logger;
    }

    public void Start()
    {
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PipeServer" };
        _acceptThread.Start();
    }

    public void Stop()
    {
        _stopping.Cancel();
        // A waiting accept is woken by a throwaway connection, so the loop sees the stop request.
        try
        {
            using var wake = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            wake.Connect(500);
        }
        catch { }
        _acceptThread?.Join(2000);
    }

    private void AcceptLoop()
    {
        NamedPipeServerStream? listening = null;
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                // The next instance is made before the connected one is handed on, so there is
                // always one waiting; clients never find the pipe gone between two connections.
                var pipe = listening ?? CreateInstance();
                listening = null;
                pipe.WaitForConnection();
                if (_stopping.IsCancellationRequested)
                {
                    pipe.Dispose();
                    break;
                }
                listening = CreateInstance();
                _ = Task.Run(() => ServeAsync(pipe));
            }
            catch (Exception ex)
            {
                listening?.Dispose();
                listening = null;
                if (_stopping.IsCancellationRequested) break;
                _logger.LogWarning(ex, "Boru bağlantısı kabul edilemedi.");
                Thread.Sleep(500);
            }
        }
        listening?.Dispose();
    }

    private NamedPipeServerStream CreateInstance()
        => new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                var reader = new StreamReader(pipe, Utf8);
                var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true };
                var line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) return;

                var request = PipeJson.Deserialize<PipeRequest>(line!) ?? new PipeRequest();
                if (request.Command == PipeCommandType.SubscribeLogs)
                {
                    StreamLogs(writer);
                    return;
                }

                PipeResponse response;
                try
                {
                    response = await _handler(request, _stopping.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Boru komutu işlenemedi: {Command}", request.Command);
                    response = new PipeResponse { Success = false, Error = ex.Message };
                }
                writer.WriteLine(PipeJson.Serialize(response));
            }
            catch (IOException)
            {
                // İstemci yanıtı beklemeden ayrıldı.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Boru isteği okunamadı.");
            }
        }
    }

    /// <summary>
    /// Events are queued per client and written from this connection's own task, so a slow client
    /// never holds up the logging pipeline; when the queue is full new events are dropped.
    /// </summary>
    private void StreamLogs(StreamWriter writer)
    {
        using var queue = new BlockingCollection<PipeLogEvent>(boundedCapacity: 5000);
        using var subscription = _logHub.Subscribe(e => queue.TryAdd(e));
        writer.WriteLine(PipeJson.Serialize(new PipeResponse { Success = true }));
        try
        {
            while (!_stopping.IsCancellationRequested)
            {
                // A keep-alive blank line every few seconds notices a client that went away.
                writer.WriteLine(queue.TryTake(out var logEvent, 5000, _stopping.Token) ? PipeJson.Serialize(logEvent) : string.Empty);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
}
