/*
 * Stops and starts Windows services by name and lists services whose name or display name contains
 * SQL. StopServices walks the list in order and StartServices walks it backwards, so the first
 * service stopped is the last started. Each single-service call refreshes status, skips a service
 * already in the target state and then waits up to the timeout.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Services;

public class SqlServiceController
{
    private readonly ILogger<SqlServiceController> _logger;

    public SqlServiceController(ILogger<SqlServiceController> logger)
    {
        _logger = logger;
    }

    public void StopServices(IReadOnlyList<string> serviceNames, int timeoutSeconds)
    {
        foreach (var name in serviceNames)
        {
            StopService(name, timeoutSeconds);
        }
    }

    public void StartServices(IReadOnlyList<string> serviceNames, int timeoutSeconds)
    {
        // Reverse of the stop order: for [A, B], stopping runs A then B, and starting runs B then
        // A.
        foreach (var name in serviceNames.Reverse())
        {
            StartService(name, timeoutSeconds);
        }
    }

    public void StopService(string serviceName, int timeoutSeconds)
    {
        // Nothing here catches exceptions, so StopServices halts at the first failing service and
        // later ones stay running.
        using var sc = new ServiceController(serviceName);
        sc.Refresh();

        if (sc.Status == ServiceControllerStatus.Stopped)
        {
            _logger.LogInformation("{ServiceName} zaten durmuş durumda, atlanıyor.", serviceName);
            return;
        }

        _logger.LogInformation("{ServiceName} servisi durduruluyor...", serviceName);
        sc.Stop();
        // WaitForStatus throws System.ServiceProcess.TimeoutException if the state is not reached
        // in time, so the success log line only follows a confirmed stop.
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
        _logger.LogInformation("{ServiceName} durduruldu.", serviceName);
    }

    public void StartService(string serviceName, int timeoutSeconds)
    {
        using var sc = new ServiceController(serviceName);
        sc.Refresh();

        if (sc.Status == ServiceControllerStatus.Running)
        {
            _logger.LogInformation("{ServiceName} zaten çalışıyor, atlanıyor.", serviceName);
            return;
        }

        _logger.LogInformation("{ServiceName} servisi başlatılıyor...", serviceName);
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
        _logger.LogInformation("{ServiceName} başlatıldı.", serviceName);
    }

    /// <summary>
    /// Any name containing SQL in either field matches, case-insensitively; status is returned as
    /// the enum's text, such as Running.
    /// </summary>
    public static List<(string ServiceName, string DisplayName, string Status)> DetectSqlServices()
    {
        var services = ServiceController.GetServices();
        var found = services
            .Where(s => s.ServiceName.Contains("SQL", StringComparison.OrdinalIgnoreCase)
                     || s.DisplayName.Contains("SQL", StringComparison.OrdinalIgnoreCase))
            .Select(s => (s.ServiceName, s.DisplayName, s.Status.ToString()))
            .OrderBy(s => s.ServiceName)
            .ToList();
        // Every controller holds a service handle, so each one is released once read.
        foreach (var service in services) service.Dispose();
        return found;
    }
}
