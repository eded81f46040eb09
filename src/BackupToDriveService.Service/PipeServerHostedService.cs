/*
 * Hosts the named-pipe endpoint through which the management tool controls the service, starting
 * and stopping the pipe with the host and sending every request to one handler. That handler first
 * notes a UI request with the update service, then maps the command to a call on the job runner,
 * the update service or the license service. It stamps every response with the service version,
 * the license state and the update status. Log streaming reaches the pipe server through the log
 * hub passed to it.
 */
using BackupToDriveService.Core;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.Core.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Service;

/// <summary>
/// Yönetim aracı ile IPC üzerinden haberleşen motor. Durum sorgulama, yeniden yükleme,
/// "şimdi çalıştır", iptal, güncelleme ve lisans kurma çağrılarını ilgili servislere devreder.
/// Günlük akışı (LogBroadcastHub) da boru sunucusuna verilir.
/// </summary>
public class PipeServerHostedService : IHostedService
{
    private readonly PipeServer _pipeServer;

    public PipeServerHostedService(
        IConfiguration configuration,
        MultiJobRunner runner,
        UpdateBackgroundService updates,
        LicenseService license,
        LogBroadcastHub logHub,
        ILogger<PipeServerHostedService> logger)
    {
        // Falls back to a fixed pipe name when the IpcSettings:PipeName key is missing.
        var pipeName = configuration["IpcSettings:PipeName"] ?? "BackupToDriveService.Pipe";

        // The handler lambda captures the injected services, so the static handlers below need no
        // instance state.
        _pipeServer = new PipeServer(pipeName,
            (request, ct) => HandleAsync(request, runner, updates, license, logger, ct),
            logHub,
            logger);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _pipeServer.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _pipeServer.Stop();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Her yanıt; sürüm, güncelleme ve lisans bilgisiyle zenginleştirilir.
    /// </summary>
    private static Task<PipeResponse> HandleAsync(
        PipeRequest request,
        MultiJobRunner runner,
        UpdateBackgroundService updates,
        LicenseService license,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Runs for every command, Ping and unknown ones included, before dispatch.
        updates.NoteUiRequest();
        var response = Handle(request, runner, updates, license, logger);
        // Added after dispatch, so license or update state is reported as it stands after the
        // command ran.
        response.ServiceVersion = AppVersion.Current;
        response.License = runner.License;
        response.Update = updates.Status;
        // Handling is synchronous, and the result is wrapped in a completed task to fit the pipe
        // server's async callback.
        return Task.FromResult(response);
    }

    private static PipeResponse Handle(
        PipeRequest request,
        MultiJobRunner runner,
        UpdateBackgroundService updates,
        LicenseService license,
        ILogger logger)
    {
        switch (request.Command)
        {
            case PipeCommandType.Ping:
                return new PipeResponse { Success = true };

            case PipeCommandType.GetStatus:
                return new PipeResponse { Success = true, Statuses = runner.GetStatuses() };

            case PipeCommandType.ReloadConfig:
                runner.RequestReload();
                return new PipeResponse { Success = true };

            case PipeCommandType.RunNow:
                // The license is checked before the runner, so a blocked request returns the
                // license headline instead of being accepted and then dropped by the loop.
                if (!runner.License.BackupsAllowed)
                    return new PipeResponse { Success = false, Error = runner.License.Headline };
                // A missing JobId and an unknown one both produce the not-found error.
                if (request.JobId is { } jobId && runner.RequestRunNow(jobId))
                    return new PipeResponse { Success = true };
                return new PipeResponse { Success = false, Error = "Görev bulunamadı." };

            case PipeCommandType.CancelRun:
                // Fails when no job is running or a different one is; a queued run-now request is
                // not cancelled.
                if (request.JobId is { } cancelJobId && runner.RequestCancel(cancelJobId))
                    return new PipeResponse { Success = true };
                return new PipeResponse { Success = false, Error = "İptal edilecek çalışan bir görev bulunamadı." };

            case PipeCommandType.CheckForUpdateNow:
                updates.RequestImmediateCheck();
                return new PipeResponse { Success = true };

            case PipeCommandType.InstallUpdateNow:
                {
                    // The update service reports success and its error text as a pair, which are
                    // passed straight back to the caller.
                    var (ok, err) = updates.RequestInstallNow();
                    return ok
                        ? new PipeResponse { Success = true }
                        : new PipeResponse { Success = false, Error = err };
                }

            case PipeCommandType.DownloadUpdateNow:
                {
                    var (ok, err) = updates.RequestDownloadNow();
                    return ok
                        ? new PipeResponse { Success = true }
                        : new PipeResponse { Success = false, Error = err };
                }

            case PipeCommandType.InstallLicense:
                return InstallLicense(request, license, logger);

            default:
                return new PipeResponse { Success = false, Error = "Bilinmeyen komut." };
        }
    }

    /// <summary>
    /// Müşterinin arayüzden yüklediği lisans dosyası, lisans servisinin doğrulamasından
    /// geçerse kurulur; geçmezse ayrıntılı bir hata döndürülür.
    /// </summary>
    private static PipeResponse InstallLicense(PipeRequest request, LicenseService license, ILogger logger)
    {
        var content = request.LicenseFileContent;
        // Empty or whitespace content is refused before the license service sees it.
        if (string.IsNullOrWhiteSpace(content))
            return new PipeResponse { Success = false, Error = "Lisans dosyası boş." };

        // On rejection the service's own error is logged and also appended to the message shown to
        // the user.
        if (!license.TryInstallLicense(content, out var error))
        {
            logger.LogWarning("Lisans kurulumu reddedildi: {Hata}", error);
            return new PipeResponse
            {
                Success = false,
                Error = "Bu dosya geçerli bir lisans dosyası değil. Tarafımızdan gönderilen license.json dosyasını, e-postadan indirdiğiniz hâliyle (üzerinde değişiklik yapmadan) seçtiğinizden emin olun.\r\n\r\nAyrıntı: " + error
            };
        }

        var current = license.Current;
        // A null customer or license Id is logged as a dash.
        logger.LogInformation("Lisans arayüzden kuruldu: {Musteri} / {LisansNo} / {Durum}",
            current.Customer ?? "-", current.LicenseId ?? "-", current.State);
        return new PipeResponse { Success = true };
    }
}
