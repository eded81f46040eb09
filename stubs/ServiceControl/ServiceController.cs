// STAND-IN: Windows hizmet denetim yöneticisinin (System.ServiceProcess.ServiceController) yerine
// geçen küçük sürüm. Yalnız Windows dışı derlemelere girer (Mono'nunki NotImplementedException atar).
// Hizmetler ve durumları bir JSON dosyasında tutulur (BTD_SCM_FILE, yoksa geçici klasörde
// btd-scm/services.json); kayıtları aynı klasördeki sc.exe betiği ekler/siler. binPath'i olan bir
// hizmet başlatılınca mono ile çalıştırılır, durdurulunca süreci sonlandırılır.
using System.Diagnostics;
using System.Text.Json;

namespace System.ServiceProcess;

/// <summary>
/// Keeps services and their states in a JSON file, read and rewritten under one static lock; a
/// service with a binPath is run with mono on start and killed on stop.
/// </summary>
public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

/// <summary>WaitForStatus süresi dolduğunda atılır (gerçek sınıftaki gibi).</summary>
public class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message) { }
}

public class ServiceController : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object FileLock = new();

    public ServiceController(string name)
    {
        ServiceName = name;
    }

    public string ServiceName { get; }

    public string DisplayName => Find(Load())?.DisplayName ?? throw NotFound();

    /// <summary>
    /// Read afresh from the state file on every access, whereas the real ServiceController caches
    /// Status until Refresh is called, which is why Refresh here is empty.
    /// </summary>
    public ServiceControllerStatus Status
    {
        get
        {
            lock (FileLock)
            {
                var all = Load();
                var entry = Find(all) ?? throw NotFound();
                // binPath'li bir hizmetin süreci kendiliğinden bittiyse hizmet durmuş sayılır.
                if (entry.Status == nameof(ServiceControllerStatus.Running) && entry.Pid is { } pid && !IsAlive(pid))
                {
                    entry.Status = nameof(ServiceControllerStatus.Stopped);
                    entry.Pid = null;
                    Save(all);
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), entry.Status);
            }
        }
    }

    public static string StateFile =>
        Environment.GetEnvironmentVariable("BTD_SCM_FILE") is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetTempPath(), "btd-scm", "services.json");

    public static ServiceController[] GetServices()
        => Load().Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Select(k => new ServiceController(k)).ToArray();

    public void Refresh() { }

    public void Start()
    {
        lock (FileLock)
        {
            // Status fails for an unknown service and records a service whose program has ended as stopped.
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'. An instance of the service is already running.");
            }
            var all = Load();
            var entry = Find(all)!;
            if (!string.IsNullOrWhiteSpace(entry.BinPath))
            {
                var process = Process.Start(new ProcessStartInfo("mono", "\"" + entry.BinPath + "\"") { UseShellExecute = false })
                    ?? throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.");
                entry.Pid = process.Id;
            }
            // Marked Running at once; the real Start returns without waiting, so callers there may
            // still see StartPending.
            entry.Status = nameof(ServiceControllerStatus.Running);
            Save(all);
        }
    }

    public void Stop()
    {
        lock (FileLock)
        {
            var all = Load();
            var entry = Find(all) ?? throw NotFound();
            if (entry.Status == nameof(ServiceControllerStatus.Stopped))
            {
                throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'. The service has not been started.");
            }
            if (entry.Pid is { } pid && IsAlive(pid))
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
                process.WaitForExit(10000);
            }
            entry.Pid = null;
            // Likewise Stopped at once, where the real Stop can leave the service StopPending.
            entry.Status = nameof(ServiceControllerStatus.Stopped);
            Save(all);
        }
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            }
            Thread.Sleep(100);
        }
    }

    public void Dispose() { }

    private Entry? Find(Dictionary<string, Entry> all)
        => all.FirstOrDefault(kv => string.Equals(kv.Key, ServiceName, StringComparison.OrdinalIgnoreCase)).Value;

    private InvalidOperationException NotFound()
        => new($"Cannot open {ServiceName} service on computer '.'.");

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static Dictionary<string, Entry> Load()
    {
        lock (FileLock)
        {
            return File.Exists(StateFile)
                ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StateFile), JsonOptions) ?? new()
                : new();
        }
    }

    private static void Save(Dictionary<string, Entry> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        var temp = StateFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(all, JsonOptions));
        File.Move(temp, StateFile, overwrite: true);
    }

    private sealed class Entry
    {
        public string DisplayName { get; set; } = string.Empty;
        public string? BinPath { get; set; }
        public string Status { get; set; } = nameof(ServiceControllerStatus.Stopped);
        public int? Pid { get; set; }
    }
}
