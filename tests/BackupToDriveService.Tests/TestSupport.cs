/*
 * Shared fixtures for the tests. DataRootSandbox isolates the machine-wide data-root files,
 * loopback SMTP and HTTP fakes record what the notifiers and the update checker send, and
 * ListLogger captures log lines. Repo offers the checkout root, a fresh SecretProtector and a
 * polling wait. The fakes bind only to loopback on OS-chosen ports and keep what they receive in
 * lists, which tests read after their calls return or after WaitFor sees a change.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BackupToDriveService.Core.Config;
using Microsoft.Extensions.Logging;

// Tests share AppPaths.DataRoot with every run on the machine, so they never run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupToDriveService.Tests;

/// <summary>
/// Saves the data-root files a test may touch, removes them for the test and puts them back
/// afterwards; also gives the test a scratch folder and removes history files it names.
/// </summary>
public sealed class DataRootSandbox : IDisposable
{
    /// <summary>
    /// These are the data-root files a test may create or change; anything else in the data root is
    /// left alone.
    /// </summary>
    private static readonly string[] Files =
    {
        AppPaths.JobsFile, AppPaths.GlobalSettingsFile, AppPaths.LicenseFile, AppPaths.LicenseStateFile,
        AppPaths.LicenseNotifyStateFile, AppPaths.LicenseRenewalStateFile, AppPaths.TimeAnchorFile
    };

    /// <summary>
    /// Original bytes of the files that existed at start, keyed by path.
    /// </summary>
    private readonly Dictionary<string, byte[]> _saved = new();
    private readonly List<Guid> _historyJobs = new();

    public DataRootSandbox()
    {
        // Directories are created first so the file checks and later writes have somewhere to go.
        AppPaths.EnsureDirectories();
        foreach (var file in Files.Where(File.Exists))
        {
            _saved[file] = File.ReadAllBytes(file);
            File.Delete(file);
        }
        TempDir = Path.Combine(Path.GetTempPath(), "btd-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(TempDir);
        // BTD_SCM_FILE is pointed at a path under the scratch folder for the test's lifetime and
        // cleared in Dispose.
        Environment.SetEnvironmentVariable("BTD_SCM_FILE", Path.Combine(TempDir, "scm", "services.json"));
    }

    public string TempDir { get; }

    /// <summary>
    /// Creates the named subfolder if needed and returns its full path, so repeated calls give the
    /// same folder.
    /// </summary>
    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(TempDir, name)).FullName;

    /// <summary>
    /// Records a job id whose history file Dispose deletes, and hands the id back so it can be used
    /// inline.
    /// </summary>
    public Guid Track(Guid jobId)
    {
        _historyJobs.Add(jobId);
        return jobId;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BTD_SCM_FILE", null);
        // Files the test created are deleted first, then the saved originals are written back, so
        // files absent at start stay absent.
        foreach (var file in Files.Where(File.Exists)) File.Delete(file);
        foreach (var pair in _saved) File.WriteAllBytes(pair.Key, pair.Value);
        foreach (var id in _historyJobs) File.Delete(AppPaths.HistoryFile(id));
        // Any error deleting the scratch folder is swallowed, so cleanup cannot fail a test.
        try { Directory.Delete(TempDir, recursive: true); } catch { }
    }
}

/// <summary>Keeps every rendered log line, so a test can see what the code reported.</summary>
public sealed class ListLogger<T> : ILogger<T>
{
    public List<string> Lines { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level is enabled, so nothing is filtered out before it is recorded.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Lines is locked because log calls may come from other threads; each entry is the level
        // name followed by the rendered message.
        lock (Lines) Lines.Add(logLevel + ": " + formatter(state, exception));
    }
}

/// <summary>A loopback SMTP listener that accepts every message and keeps its raw text.</summary>
public sealed class FakeSmtpServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; Port reads the chosen one back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public FakeSmtpServer()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public List<string> Messages { get; } = new();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            // The accept loop runs in the background and ends when Stop makes the pending accept
            // throw.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            // Each connection is served on its own task, so several clients can be open at once.
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            // ASCII with CRLF line ends and auto-flush, so each reply reaches the client as soon
            // as it is written.
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 localhost ESMTP");
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Only the command word counts; every command other than DATA and QUIT is accepted
                // with a 250 reply.
                var command = line.Split(' ')[0].ToUpperInvariant();
                if (command == "DATA")
                {
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    // Message lines are collected until the lone dot that ends DATA; the dot line
                    // itself is not stored.
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                    lock (Messages) Messages.Add(data.ToString());
                    writer.WriteLine("250 OK");
                }
                else if (command == "QUIT")
                {
                    writer.WriteLine("221 Bye");
                    // QUIT ends the session, and the using blocks close the connection.
                    return;
                }
                else writer.WriteLine(command is "EHLO" or "HELO" ? "250 localhost" : "250 OK");
            }
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>A loopback HTTP listener answering every request with one fixed reply and keeping the request bodies.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer(string responseBody, int statusCode = 200)
    {
        // HttpListener needs a fixed port in its prefix, so a free one is found first by probing.
        Port = FreePort();
        Url = $"http://127.0.0.1:{Port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Each request is stored as method, raw URL, a newline and the UTF-8 body before
                // the reply goes out, so once a client's call returns, its request is already
                // recorded.
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl + "\n" + reader.ReadToEnd());
                var bytes = Encoding.UTF8.GetBytes(responseBody);
                // Every request gets the same status and body.
                context.Response.StatusCode = statusCode;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }

    public string Url { get; }

    public List<string> Requests { get; } = new();

    public static int FreePort()
    {
        // Binding to port 0 and then stopping yields a port that was free a moment ago.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Closing the listener makes GetContextAsync throw, which ends the loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

public static class Repo
{
    /// <summary>The checkout's root, found by walking up from the test output folder.</summary>
    public static string Root
    {
        get
        {
            // Walks up from the test binaries' folder until a folder holding the solution file is
            // found, and throws if it passes the root without finding one.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BackupToDriveService.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("BackupToDriveService.sln bulunamadı.");
        }
    }

    /// <summary>A protector with a fresh key, as a new installation has.</summary>
    public static SecretProtector NewProtector()
    {
        // A random key and IV on each call, so each protector behaves as a new installation.
        var (key, iv) = SecretProtector.GenerateRandomKeyPair();
        return new SecretProtector(key, iv);
    }

    /// <summary>Waits until the condition holds or the time is up.</summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 50 ms; a last check after the timeout lets a condition that turned true
        // during the final sleep still count.
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }
}
