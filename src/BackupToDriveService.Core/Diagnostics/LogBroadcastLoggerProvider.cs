/*
 * Forwards logging pipeline entries at Information and above to the live log hub. Each category
 * gets its own small logger that formats the entry, appends any exception type and message, and
 * publishes it as a pipe log event. Level names are mapped to the long forms the live view shows.
 */
using BackupToDriveService.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Diagnostics;

/// <summary>
/// Günlük hattındaki her Information ve üstü kaydı <see cref="LogBroadcastHub"/>'a verir; yönetim
/// aracının canlı günlüğü buradan beslenir.
/// </summary>
public sealed class LogBroadcastLoggerProvider(LogBroadcastHub hub) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new HubLogger(hub);

    public void Dispose() { }

    /// <summary>Seviye adları dosya günlüğündeki kısaltmaların tam hâlidir (INF → Information).</summary>
    private static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => "Verbose",
        LogLevel.Critical => "Fatal",
        _ => level.ToString()
    };

    private sealed class HubLogger(LogBroadcastHub hub) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// LogLevel.None has the highest value, so it must be excluded on its own or it would pass
        /// the &gt;= test.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            if (exception is not null)
            {
                // Only the exception type name and message are added; the stack trace is not sent
                // to the stream.
                message += Environment.NewLine + exception.GetType().Name + ": " + exception.Message;
            }
            hub.Publish(new PipeLogEvent { Timestamp = DateTime.Now, Level = LevelName(logLevel), Message = message });
        }
    }
}
