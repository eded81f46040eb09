/*
 * Starts the backup service. Main creates the folders and a daily Serilog file logger, runs the
 * host, logs any fatal exception and flushes the log on exit. BuildHost reads appsettings.json,
 * loads or creates the per-machine key and runs both legacy migrations before the host exists, so
 * every hosted service starts on migrated config. The same LogBroadcastHub instance feeds the
 * logging provider and is registered for injection, which is how log events reach pipe
 * subscribers.
 */
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Diagnostics;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.Core.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace BackupToDriveService.Service;

/// <summary>
/// Servisin girişi: Windows'ta Windows servisi, diğer sistemlerde konsol programı olarak çalışan
/// genel bir host. Günlükler AppPaths.LogsFolder altına günde bir dosya (backup-YYYYMMDD.log)
/// olarak ve yönetim aracının canlı akışına yazılır.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The log folder must exist before the file sink opens its first file.
        AppPaths.EnsureDirectories();
        // With daily rolling, Serilog inserts the date into "backup-.log" and keeps at most 60
        // such files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogsFolder, "backup-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 60, shared: true)
            .CreateLogger();
        try
        {
            BuildHost(args, new LogBroadcastHub()).Run();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Servis beklenmeyen bir hatayla durdu.");
        }
        finally
        {
            // Flushes buffered events, including the Fatal entry above, before the process ends.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Kurulum anahtarı ve eski ayar göçleri host çalışmadan önce yapılır; servisler tek örnek
    /// olarak hem enjekte edilebilir hem barındırılır.
    /// </summary>
    public static IHost BuildHost(string[] args, LogBroadcastHub logHub)
    {
        // Host logging does not exist yet, so the migrators log through a logger built straight
        // from Log.Logger.
        var startupLogger = new SerilogLoggerFactory(Log.Logger).CreateLogger("BackupToDriveService");
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        var installKey = InstallationKeyStore.GetOrCreate();
        var protector = new SecretProtector(installKey.KeyBase64, installKey.IvBase64);
        var configStore = new ConfigStore();

        new LegacyConfigMigrator(protector, configStore, startupLogger)
            .MigrateIfNeeded(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));

        var defaultKey = configuration["EncryptionSettings:DefaultKeyBase64"];
        var defaultIv = configuration["EncryptionSettings:DefaultIvBase64"];
        // The old-key protector is only built when both values are present, because
        // Convert.FromBase64String in its constructor throws on null.
        if (!string.IsNullOrWhiteSpace(defaultKey) && !string.IsNullOrWhiteSpace(defaultIv))
        {
            LegacySecretMigrator.MigrateIfNeeded(configStore, new SecretProtector(defaultKey, defaultIv), protector, startupLogger);
        }

        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseWindowsService(options => options.ServiceName = "BackupToDriveService")
            .ConfigureLogging(logging =>
            {
                // The default providers are dropped, so output goes only to the Serilog file and
                // the live pipe stream.
                logging.ClearProviders();
                logging.AddSerilog(Log.Logger);
                logging.AddProvider(new LogBroadcastLoggerProvider(logHub));
            })
            .ConfigureServices(services =>
            {
                // The instances already used by the migrations are registered, so the services
                // share that same config store and key.
                services.AddSingleton(configStore);
                services.AddSingleton(protector);
                services.AddSingleton(logHub);
                services.AddSingleton<TrustedClock>();
                services.AddSingleton<LicenseService>();
                services.AddSingleton<MultiJobRunner>();
                // Resolving the registered singleton makes the injected instance and the running
                // hosted service one object; AddHostedService<T> alone would build a second one.
                services.AddHostedService(sp => sp.GetRequiredService<MultiJobRunner>());
                services.AddSingleton<UpdateBackgroundService>();
                services.AddHostedService(sp => sp.GetRequiredService<UpdateBackgroundService>());
                services.AddHostedService<PipeServerHostedService>();
                services.AddSingleton<LicenseRenewalService>();
                services.AddHostedService(sp => sp.GetRequiredService<LicenseRenewalService>());
                services.AddSingleton<LicenseNoticeService>();
                services.AddHostedService(sp => sp.GetRequiredService<LicenseNoticeService>());
            })
            .Build();
    }
}
