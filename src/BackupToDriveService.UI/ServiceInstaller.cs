/*
 * Queries and controls the backup Windows service through ServiceController, and installs or
 * removes it by running sc.exe. The status methods first look for the service among all installed
 * services and return a text or false instead of throwing. Start, Stop, Restart, Install and
 * Uninstall return a (Success, Error) tuple whose error is an exception message or sc.exe output.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace BackupToDriveService.UI
{
    /// <summary>
    /// BackupToDriveService Windows servisinin sorgulanması ve yönetilmesi.
    /// </summary>
    public static class ServiceInstaller
    {
        public const string ServiceName = "BackupToDriveService";

        public static bool IsInstalled()
        {
            var services = ServiceController.GetServices();
            // Case is ignored, since Windows service names are case-insensitive.
            return Array.Exists(services, s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetStatusText()
        {
            // Checked first so that a missing service gets its own label instead of the catch's
            // generic fallback.
            if (!IsInstalled()) return "Kurulu değil";
            try
            {
                using var sc = new ServiceController(ServiceName);
                sc.Refresh();
                // States with no mapping, such as Paused, show the enum name.
                return sc.Status switch
                {
                    ServiceControllerStatus.Running => "Çalışıyor",
                    ServiceControllerStatus.Stopped => "Durdu",
                    ServiceControllerStatus.StartPending => "Başlatılıyor...",
                    ServiceControllerStatus.StopPending => "Durduruluyor...",
                    _ => sc.Status.ToString()
                };
            }
            catch { return "Bilinmiyor"; }
        }

        public static bool IsRunning()
        {
            if (!IsInstalled()) return false;
            try
            {
                using var sc = new ServiceController(ServiceName);
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        public static (bool Success, string? Error) Start()
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                sc.Refresh();
                // Start does nothing when the service is already running or starting, so repeated
                // clicks still succeed. It returns once the request is sent and does not wait for
                // Running.
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                    sc.Start();
                return (true, null);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        public static (bool Success, string? Error) Stop()
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                sc.Refresh();
                // Likewise, Stop only sends the request and does not wait for Stopped.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    sc.Stop();
                return (true, null);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        public static (bool Success, string? Error) Restart()
        {
            var stop = Stop();
            if (!stop.Success) return stop;
            try
            {
                using var sc = new ServiceController(ServiceName);
                // Since Stop does not wait, Restart waits here up to 10 seconds for Stopped; a
                // timeout is swallowed and Start is tried anyway.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            catch { }
            return Start();
        }

        /// <summary>
        /// Servisi sc.exe ile kurar ve başlatır.
        /// </summary>
        public static (bool Success, string? Error) Install(string exePath)
        {
            // Checking first gives a readable error instead of a service created with a path that
            // does not exist.
            if (!File.Exists(exePath))
                return (false, $"Servis exe dosyası bulunamadı: {exePath}");

            // sc.exe expects a space after each "name=" option; start= auto makes the service
            // start with Windows.
            var result = RunSc($"create {ServiceName} binPath= \"{exePath}\" start= auto DisplayName= \"Backup to Google Drive Service\"");
            if (!result.Success) return result;

            // The result is ignored, so installation counts as successful even if setting the
            // description fails.
            RunSc($"description {ServiceName} \"Çoklu görevli, zamanlanmış klasör yedekleme servisi (Google Drive + lokal).\"");
            return Start();
        }

        public static (bool Success, string? Error) Uninstall()
        {
            // The Stop result is ignored; deletion is attempted even when stopping fails.
            Stop();
            return RunSc($"delete {ServiceName}");
        }

        private static (bool Success, string? Error) RunSc(string arguments)
        {
            try
            {
                // Both streams are redirected and no window is shown, so the output can be
                // returned as error text.
                var psi = new ProcessStartInfo("sc.exe", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc == null) return (false, "sc.exe başlatılamadı.");

                // Çıktı/hata okumalarını eşzamanlı başlat (deadlock/sonsuz bekleme önlemi)
                var outTask = proc.StandardOutput.ReadToEndAsync();
                var errTask = proc.StandardError.ReadToEndAsync();

                // sc.exe normalde saniyeler içinde biter; 15 sn zaman aşımı (UI donmasın)
                if (!proc.WaitForExit(15000))
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return (false, "sc.exe zaman aşımına uğradı (15 sn).");
                }
                // After exit, each stream read gets up to 2 seconds to finish; an unfinished read
                // counts as empty.
                outTask.Wait(2000);
                errTask.Wait(2000);

                var error = errTask.Status == TaskStatus.RanToCompletion ? errTask.Result : string.Empty;
                var output = outTask.Status == TaskStatus.RanToCompletion ? outTask.Result : string.Empty;

                // On a non-zero exit, stderr text is preferred, and stdout is used when stderr is
                // blank.
                return proc.ExitCode == 0
                    ? (true, null)
                    : (false, string.IsNullOrWhiteSpace(error) ? output : error);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
    }
}
