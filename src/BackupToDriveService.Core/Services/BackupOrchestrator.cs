/*
 * Runs one backup job with retries. Each attempt calls the backup manager with a zip path that is
 * fixed once per run, and the outcome becomes a run-history entry. Success, cancellation and a
 * disk-space shortage return at once. Other exceptions are logged, the configured SQL services are
 * started again, and the loop waits and retries unless the error counts as permanent. Email goes
 * out on success, on a disk alert and on final failure, with SMS as well when an SMS notifier was
 * supplied, and the local zip is finalized in a finally block on every exit path.
 */
using BackupToDriveService.Core.Models;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Services;

public class BackupOrchestrator
{
    private readonly ILogger<BackupOrchestrator> _logger;
    private readonly BackupJob _job;
    private readonly BackupManager _backupManager;
    private readonly EmailNotifier _emailNotifier;
    private readonly SmsNotifier? _smsNotifier;
    private readonly SqlServiceController _sqlServiceController;

    /// <summary>
    /// Raised at the start of each attempt with the 1-based attempt number and the total allowed,
    /// before any logging or backup work.
    /// </summary>
    public event Action<int, int>? AttemptStarted;

    public BackupOrchestrator(
        ILogger<BackupOrchestrator> logger,
        BackupJob job,
        BackupManager backupManager,
        EmailNotifier emailNotifier,
        SqlServiceController sqlServiceController,
        SmsNotifier? smsNotifier = null)
    {
        _logger = logger;
        _job = job;
        _backupManager = backupManager;
        _emailNotifier = emailNotifier;
        _sqlServiceController = sqlServiceController;
        _smsNotifier = smsNotifier;
    }

    public async Task<RunHistoryEntry> RunWithRetryAsync(CancellationToken cancellationToken)
    {
        // Negative retry counts are treated as zero, so at least one attempt runs; a RetryCount of
        // 3 gives 4 attempts.
        var maxAttempts = Math.Max(0, _job.RetryCount) + 1;
        var attempt = 0;
        Exception? lastException = null;
        // Captured once, so the reported duration spans every attempt and retry delay, not just
        // the successful attempt.
        var startedAt = DateTime.Now;
        // The same zip path is reused by every attempt and handed to FinalizeLocalBackup at the
        // end.
        var zipFilePath = _backupManager.CreateZipFilePath();

        try
        {
        while (attempt < maxAttempts)
        {
            attempt++;
            AttemptStarted?.Invoke(attempt, maxAttempts);
            try
            {
                _logger.LogInformation("Yedekleme denemesi {Attempt}/{MaxAttempts} başlıyor...", attempt, maxAttempts);
                await _backupManager.RunBackupAsync(zipFilePath, cancellationToken);

                var duration = DateTime.Now - startedAt;
                // Read before the finally block calls FinalizeLocalBackup; a missing or unreadable
                // file is reported as 0 bytes.
                var zipSizeBytes = GetZipSizeBytesSafe(zipFilePath);
                // Skipped folders do not fail the run: they turn it into a success with a warning,
                // which reaches both the email and the history entry.
                var skipped = _backupManager.SkippedSourceFolders;
                var warning = skipped.Count == 0
                    ? null
                    : $"Şu kaynak klasörlere erişilemedi ve yedeğe GİRMEDİ ({skipped.Count} adet): {string.Join(", ", skipped)}";
                _logger.LogInformation("Yedekleme {Attempt}. denemede başarılı oldu.", attempt);
                await _emailNotifier.SendSuccessEmailAsync(attempt, duration, zipSizeBytes, warning, cancellationToken);
                if (_smsNotifier is not null)
                {
                    await _smsNotifier.SendSuccessSmsAsync(duration, zipSizeBytes, cancellationToken);
                }
                return new RunHistoryEntry
                {
                    StartedAt = startedAt,
                    FinishedAt = DateTime.Now,
                    AttemptCount = attempt,
                    Result = RunResult.Success,
                    ZipSizeBytes = zipSizeBytes,
                    Warning = warning
                };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter counts this as cancellation only when this run's token was cancelled;
                // an OperationCanceledException from anything else falls through to the generic
                // handler and is retried.
                return new RunHistoryEntry
                {
                    StartedAt = startedAt,
                    FinishedAt = DateTime.Now,
                    AttemptCount = attempt,
                    Result = RunResult.Cancelled
                };
            }
            catch (InsufficientDiskSpaceException diskEx)
            {
                // Kalıcı bir hata, tekrar denense de düzelmeyecektir. Retry
                // bekleme yapmadan durdurulur.
                lastException = diskEx;
                _logger.LogCritical(diskEx, "Disk alanı yetersiz, yedekleme durduruldu (bu çalışmada tekrar denenmeyecek).");
                await _emailNotifier.SendDiskSpaceAlertEmailAsync(
                    diskEx.DriveName, diskEx.FreeSpaceGb, diskEx.MinimumRequiredGb, cancellationToken);
                if (_smsNotifier is not null)
                {
                    await _smsNotifier.SendDiskSpaceAlertSmsAsync(
                        diskEx.DriveName, diskEx.FreeSpaceGb, diskEx.MinimumRequiredGb, cancellationToken);
                }
                return new RunHistoryEntry
                {
                    StartedAt = startedAt,
                    FinishedAt = DateTime.Now,
                    AttemptCount = attempt,
                    Result = RunResult.DiskSpaceAlert,
                    ErrorMessage = diskEx.Message
                };
            }
            catch (Exception ex)
            {
                // This is the only branch that sets lastException without returning, so the code
                // after the loop is reached only after passing through here.
                lastException = ex;
                _logger.LogError(ex, "Deneme {Attempt}/{MaxAttempts} başarısız oldu.", attempt, maxAttempts);

                var permanent = IsPermanentFailure(ex);

                // Services are restarted after every failed attempt, permanent or not, so they are
                // running during the retry delay or after giving up; a failure to start them is
                // logged and does not change the retry decision.
                if (_job.SqlServiceNames.Count > 0)
                {
                    try
                    {
                        foreach (var svcName in _job.SqlServiceNames)
                        {
                            _sqlServiceController.StartService(svcName, _job.ServiceControlTimeoutSeconds);
                        }
                    }
                    catch (Exception startEx)
                    {
                        _logger.LogCritical(startEx, "KRİTİK: Bekleme öncesi servisler başlatılamadı! Elle kontrol edin: {Services}",
                            string.Join(", ", _job.SqlServiceNames));
                    }
                }

                // A permanent failure breaks out to the final-failure path and its notifications
                // instead of using up the remaining attempts.
                if (permanent)
                {
                    _logger.LogWarning("Bu hata tekrar denemekle düzelmez (kalıcı hata), kalan denemeler atlanıyor: {Message}", ex.Message);
                    break;
                }

                // No delay follows the last attempt; the loop ends and the failure path runs.
                if (attempt < maxAttempts)
                {
                    _logger.LogInformation("{DelaySeconds} saniye sonra tekrar denenecek...", _job.RetryDelaySeconds);
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_job.RetryDelaySeconds), cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellation during the wait ends the run as Cancelled rather than
                        // Failed, so no failure email is sent.
                        return new RunHistoryEntry
                        {
                            StartedAt = startedAt,
                            FinishedAt = DateTime.Now,
                            AttemptCount = attempt,
                            Result = RunResult.Cancelled
                        };
                    }
                }
            }
        }

        _logger.LogCritical(lastException, "Yedekleme {Attempt} denemede başarısız oldu.", attempt);
        await _emailNotifier.SendFailureEmailAsync(attempt, lastException!, cancellationToken);
        if (_smsNotifier is not null)
        {
            await _smsNotifier.SendFailureSmsAsync(lastException!, cancellationToken);
        }
        return new RunHistoryEntry
        {
            StartedAt = startedAt,
            FinishedAt = DateTime.Now,
            AttemptCount = attempt,
            Result = RunResult.Failed,
            ErrorMessage = lastException?.Message
        };
        }
        finally
        {
            // Runs on every return, including the cancellation and disk-space exits.
            _backupManager.FinalizeLocalBackup(zipFilePath);
        }
    }

    /// <summary>
    /// Access, missing-folder and InvalidOperationException errors are not retried; a Drive upload
    /// that does not complete throws IOException and is retried.
    /// </summary>
    private static bool IsPermanentFailure(Exception ex) => ex is
        UnauthorizedAccessException or
        DirectoryNotFoundException or
        InvalidOperationException;

    /// <summary>
    /// Never throws: any exception from the file lookup is logged as a warning and becomes 0, so a
    /// size problem cannot turn a finished backup into a failure.
    /// </summary>
    private long GetZipSizeBytesSafe(string zipFilePath)
    {
        try
        {
            var fileInfo = new FileInfo(zipFilePath);
            return fileInfo.Exists ? fileInfo.Length : 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Zip dosya boyutu okunamadı: {ZipFilePath}", zipFilePath);
            return 0;
        }
    }
}
