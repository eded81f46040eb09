/*
 * Runs the configured backup jobs one at a time from a single background loop, each job on its own
 * trigger schedule. The public methods (reload, run now, cancel, status) change shared state under
 * _stateLock and wake the loop through a semaphore. On each pass the loop takes a pending run-now
 * request first, then runs every enabled job whose next run time has passed, and otherwise sleeps
 * until the nearest run time or for at most five minutes. Each run builds fresh Google, SQL,
 * e-mail, SMS and orchestrator objects, writes attempt and progress into the job's status record,
 * then appends history and sets the next run time. When the license blocks backups, due jobs are
 * recorded as skipped instead of run.
 */
using BackupToDriveService.Core;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Diagnostics;
using BackupToDriveService.Core.Licensing;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Scheduling;
using BackupToDriveService.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Service;

/// <summary>
/// Tüm yapılandırılmış yedekleme görevlerini bağımsız zamanlamalarıyla çalıştırır.
/// Aynı anda en fazla 1 görev koşar (tüketici masaüstü sınıfı CPU/RAM/disk I/O paylaşımı için).
/// </summary>
public class MultiJobRunner : BackgroundService
{
    private readonly ILogger<MultiJobRunner> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ConfigStore _configStore;
    private readonly SecretProtector _protector;
    private readonly LicenseService _license;

    /// <summary>
    /// Starts at zero, so the loop's WaitAsync blocks until SignalWake releases it or the timeout
    /// ends; a release cuts the sleep short so reloads and run-now requests are seen at once.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(0);
    /// <summary>
    /// Guards every field below; both the loop and the public methods take it.
    /// </summary>
    private readonly object _stateLock = new();

    // --- Runner durumu (kilitli erişim) ---
    private List<BackupJob> _jobs = new();
    private GlobalSettings _globalSettings = new();
    /// <summary>
    /// One status record per configured job, keyed by job Id; LoadConfig keeps it in step with
    /// _jobs, and the loop skips any job that has no entry.
    /// </summary>
    private readonly Dictionary<Guid, JobRuntimeStatus> _statuses = [];
    /// <summary>
    /// Linked source of the run in progress, set only inside RunJobAsync so RequestCancel can reach
    /// it; null when nothing runs.
    /// </summary>
    private CancellationTokenSource? _currentRunCts;
    private Guid? _currentRunningJobId;
    /// <summary>
    /// Single slot: a second RequestRunNow before the loop picks up the first overwrites it, so
    /// only the last requested job runs.
    /// </summary>
    private Guid? _requestedRunNowJobId;
    /// <summary>
    /// MinValue makes the first license-skip warning log at once, since the gap to now is far over
    /// an hour.
    /// </summary>
    private DateTimeOffset _lastLicenseBlockLogUtc = DateTimeOffset.MinValue;

    public MultiJobRunner(
        ILogger<MultiJobRunner> logger,
        ILoggerFactory loggerFactory,
        ConfigStore configStore,
        SecretProtector protector,
        LicenseService license)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _configStore = configStore;
        _protector = protector;
        _license = license;
    }

    // --- Dışa açık yönetim (PipeServer / yönetim aracından çağrılır) ---

    public LicenseEvaluation License => _license.Current;
    public bool IsAnyJobRunning { get { lock (_stateLock) return _currentRunningJobId.HasValue; } }

    /// <summary>
    /// Reads the config on the caller's thread, then wakes the loop so the cleared next run times
    /// are recomputed right away rather than after the current sleep.
    /// </summary>
    public void RequestReload()
    {
        LoadConfig();
        _logger.LogInformation("Yapılandırma yeniden yüklendi (ReloadConfig).");
        SignalWake();
    }

    public bool RequestRunNow(Guid jobId)
    {
        lock (_stateLock)
        {
            // Unknown Ids are refused here, but neither the job's Enabled flag nor the license is
            // checked; the loop later drops the request if backups are not allowed.
            if (_jobs.All(j => j.Id != jobId)) return false;
            _requestedRunNowJobId = jobId;
        }
        SignalWake();
        return true;
    }

    public bool RequestCancel(Guid jobId)
    {
        lock (_stateLock)
        {
            // Only the job actually running can be cancelled; a pending run-now request for the
            // same job is left in place.
            if (_currentRunningJobId == jobId && _currentRunCts is not null)
            {
                // Cancels only this run's linked token, so the service's stopping token and the
                // loop itself are unaffected.
                _currentRunCts.Cancel();
                return true;
            }
        }
        return false;
    }

    public List<JobRuntimeStatus> GetStatuses()
    {
        // Returns copies made under the lock, so callers can read or serialize them while the
        // runner keeps changing the live records.
        lock (_stateLock)
            return _statuses.Values.Select(Clone).ToList();
    }

    // --- Arka plan döngüsü ---

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BackupToDriveService (çoklu görev) başlatıldı.");
        // Statuses must exist before the first pass, because the loop skips jobs that have no
        // status record.
        LoadConfig();

        while (!stoppingToken.IsCancellationRequested)
        {
            // Önce: elle "şimdi çalıştır".
            Guid? runNowJobId;
            // Read and clear in one locked step, so a request arriving afterwards is kept for the
            // next pass instead of being lost.
            lock (_stateLock) { runNowJobId = _requestedRunNowJobId; _requestedRunNowJobId = null; }

            if (runNowJobId is { } requested)
            {
                // A run-now job need not be enabled; if the license blocks backups the request is
                // dropped with no history entry, and continue returns to the top so further
                // run-now requests keep priority over scheduled jobs.
                var job = _jobs.FirstOrDefault(j => j.Id == requested);
                if (job is not null && _license.BackupsAllowed)
                    await RunJobAsync(job, stoppingToken);
                continue;
            }

            // Sonra: zamanı gelmiş, etkin görevler; yoksa en yakın gelecek zamana kadar beklenir.
            var now = DateTime.Now;
            var due = new List<BackupJob>();
            DateTime? earliest = null;

            lock (_stateLock)
            {
                foreach (var job in _jobs.Where(j => j.Enabled))
                {
                    if (!_statuses.TryGetValue(job.Id, out var st)) continue;
                    // The next run time is computed once and cached until a run, a skip or a
                    // reload replaces it, so a job whose time passed while the loop was busy is
                    // still found due here.
                    st.NextRunAt ??= job.Triggers.GetNextRun(now);
                    // No further trigger time: the job is neither run nor counted toward the wait.
                    if (st.NextRunAt is null) continue;

                    // Example: NextRunAt 02:00 with now at 02:00:30 makes the job due, while
                    // NextRunAt 02:10 only competes for earliest.
                    if (st.NextRunAt.Value <= now)
                    {
                        due.Add(job);
                    }
                    else if (earliest is null || st.NextRunAt.Value < earliest.Value)
                    {
                        earliest = st.NextRunAt.Value;
                    }
                }
            }

            if (due.Count > 0)
            {
                // Zamanı geldiği hâlde lisans yüzünden çalıştırılamayanlar geçmişe "atlandı" diye işlenir.
                var license = _license.Current;
                if (!license.BackupsAllowed)
                {
                    // Continue re-scans at once, using the next run times the skip has just set.
                    SkipDueJobsForLicense(due, license);
                    continue;
                }

                // Due jobs run one after another in the order of _jobs; a run-now request arriving
                // meanwhile waits until the whole batch is done.
                foreach (var job in due)
                {
                    // No further jobs start once the service is stopping; the outer loop then
                    // exits.
                    if (stoppingToken.IsCancellationRequested) break;
                    await RunJobAsync(job, stoppingToken);
                }
                continue;
            }

            // Example: a run 30 seconds away gives a 30-second wait, a run 2 hours away or no
            // scheduled run gives 5 minutes, so the schedule is re-scanned at least that often
            // even without a wake signal.
            var wait = earliest is null
                ? TimeSpan.FromMinutes(5)
                : earliest.Value - DateTime.Now;
            // The nearest time may have passed between the scan and this line, which would give a
            // negative span.
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            if (wait > TimeSpan.FromMinutes(5)) wait = TimeSpan.FromMinutes(5);

            try
            {
                // Returns on a wake signal and on timeout alike; both simply start another pass.
                await _wakeSignal.WaitAsync(wait, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Only the stopping token makes this wait throw, so leaving the loop here means
                // shutdown.
                break;
            }
        }

        _logger.LogInformation("BackupToDriveService durduruldu.");
    }

    /// <summary>
    /// Zamanı gelmiş görevleri, lisans nedeniyle çalıştırmak yerine geçmişe SKIP olarak yazarız.
    /// Sonraki çalışma zamanı her çağrıda yeniden hesaplanır; yoksa aynı iş sonsuza dek "zamanı geçmiş"
    /// sayılıp her tur boş geçer.
    /// </summary>
    private void SkipDueJobsForLicense(List<BackupJob> due, LicenseEvaluation license)
    {
        // All skipped entries share this one timestamp for start, finish and the next run
        // calculation.
        var now = DateTime.Now;
        foreach (var job in due)
        {
            // History is written outside the lock and the status is updated under it afterwards;
            // AttemptCount is zero because nothing was started.
            _configStore.AppendHistory(job.Id, new RunHistoryEntry
            {
                StartedAt = now,
                FinishedAt = now,
                Result = RunResult.Skipped,
                ErrorMessage = license.Headline,
                AttemptCount = 0
            }, 200);

            lock (_stateLock)
            {
                if (_statuses.TryGetValue(job.Id, out var st))
                {
                    st.LastRunAt = now;
                    st.LastResult = RunResult.Skipped;
                    st.LastErrorMessage = license.Headline;
                    st.NextRunAt = job.Triggers.GetNextRun(now);
                }
            }
        }

        // Uyarı saatte en çok bir kez günlüğe yazılır.
        if (DateTimeOffset.UtcNow - _lastLicenseBlockLogUtc > TimeSpan.FromHours(1))
        {
            // Called only from the loop, so this timestamp is read and written without the lock.
            _lastLicenseBlockLogUtc = DateTimeOffset.UtcNow;
            _logger.LogWarning("Lisans nedeniyle {Count} zamanlanmış çalışma atlandı: {Reason}",
                due.Count, license.Headline);
        }
    }

    private void SignalWake()
    {
        // Releases only when no wake is pending, so several requests in a row fold into one extra
        // pass; a release that races past the check just adds another harmless pass.
        try { if (_wakeSignal.CurrentCount == 0) _wakeSignal.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Replaces the jobs and global settings together under the lock; a run in progress keeps the
    /// job object it was handed.
    /// </summary>
    private void LoadConfig()
    {
        lock (_stateLock)
        {
            // Stale statuses are removed from a list copy of the matching Ids, since removing from
            // the dictionary while enumerating its keys would throw.
            _jobs = _configStore.LoadJobs();
            _globalSettings = _configStore.LoadGlobalSettings();

            // Artık var olmayan işlerin durumunu temizle.
            foreach (var removed in _statuses.Keys.Where(id => _jobs.All(j => j.Id != id)).ToList())
                _statuses.Remove(removed);

            foreach (var job in _jobs)
            {
                // New jobs get a fresh status record, while existing ones keep their last-run data
                // across reloads.
                if (!_statuses.TryGetValue(job.Id, out var st))
                {
                    st = new JobRuntimeStatus { JobId = job.Id };
                    _statuses[job.Id] = st;
                }
                st.Name = job.Name;
                // Çalışmıyorsa pasif işaretle, zamanlamayı yeniden hesaplat.
                if (st.State != JobState.Running)
                    st.State = job.Enabled ? JobState.Idle : JobState.Disabled;
                // Forces the loop to recompute the time from possibly changed triggers; for a
                // running job the run sets it again when it ends.
                st.NextRunAt = null;
            }
        }
    }

    private async Task RunJobAsync(BackupJob job, CancellationToken serviceStoppingToken)
    {
        // Linked to the stopping token so either shutdown or RequestCancel ends this run; the
        // source is disposed only after the finally below clears _currentRunCts, so RequestCancel
        // never touches a disposed source.
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(serviceStoppingToken);
        try
        {
            lock (_stateLock)
            {
                // Published under the lock so IsAnyJobRunning and RequestCancel see the run before
                // any work starts.
                _currentRunningJobId = job.Id;
                _currentRunCts = runCts;
                if (_statuses.TryGetValue(job.Id, out var st))
                {
                    st.State = JobState.Running;
                    st.CurrentAttempt = 0;
                }
            }

            // RunJobAsync, çok görevli döngü içinde beklendiğinden (await), burada try/catch ile
            // yakalanmazsa harici bir istisna (ör. Google kimlik doğrulama hatası) tüm arka plan
            // döngüsünü sonlandırırdı. finally temizliği hâlâ aktif.
            try
            {
                // Görevin etkin ayarlarını çöz.
                var googleSettings = JobSettingsResolver.ResolveGoogle(job, _globalSettings, _protector);
                var emailSettings = JobSettingsResolver.ResolveEmail(job, _globalSettings, _protector);
                var smsSettings = JobSettingsResolver.ResolveSms(_globalSettings, _protector);

                // Settings and services are built anew for each run from the current global
                // settings, so a reload takes effect from the next run on.
                var googleService = new GoogleDriveService(_loggerFactory.CreateLogger<GoogleDriveService>(), googleSettings);
                var sqlController = new SqlServiceController(_loggerFactory.CreateLogger<SqlServiceController>());
                var backupManager = new BackupManager(_loggerFactory.CreateLogger<BackupManager>(), job, googleService, sqlController);
                var emailNotifier = new EmailNotifier(_loggerFactory.CreateLogger<EmailNotifier>(), emailSettings, _globalSettings.Templates, job.Name, job.NotifyOnSuccess, job.NotifyOnFailure);
                // With SMS disabled, the orchestrator receives null instead of a notifier.
                var smsNotifier = smsSettings.Enabled
                    ? new SmsNotifier(_loggerFactory.CreateLogger<SmsNotifier>(), smsSettings, _globalSettings.Templates, job.Name, job.SmsNotifyOnSuccess, job.SmsNotifyOnFailure)
                    : null;

                var orchestrator = new BackupOrchestrator(_loggerFactory.CreateLogger<BackupOrchestrator>(), job, backupManager, emailNotifier, sqlController, smsNotifier);

                // Deneme / ilerleme bilgisini canlı durum kaydına yazarız.
                orchestrator.AttemptStarted += (attempt, max) =>
                {
                    // Status writes take the same lock as GetStatuses, so a reader never sees a
                    // half-updated record.
                    lock (_stateLock)
                    {
                        if (_statuses.TryGetValue(job.Id, out var st))
                        {
                            st.CurrentAttempt = attempt;
                            st.MaxAttempts = max;
                            st.Phase = BackupPhase.Idle;
                            st.ProgressPercent = -1;
                        }
                    }
                };
                // Phase and percent follow the backup manager as work proceeds, and each new
                // attempt resets them in the handler above.
                backupManager.ProgressChanged += (phase, percent) =>
                {
                    lock (_stateLock)
                    {
                        if (_statuses.TryGetValue(job.Id, out var st))
                        {
                            st.Phase = phase;
                            st.ProgressPercent = percent;
                        }
                    }
                };

                _logger.LogInformation("Görev başlatılıyor: {JobName}", job.Name);
                // All attempts use this run's own token, and the returned entry is the single
                // history record for the run.
                var entry = await orchestrator.RunWithRetryAsync(runCts.Token);

                // History is stored before the status changes, so once the job shows Idle its
                // result is already saved.
                _configStore.AppendHistory(job.Id, entry, 200);
                // One-time triggers whose time has come are saved as fired before the next run
                // time is computed below.
                MarkOneTimeTriggersFired(job);

                lock (_stateLock)
                {
                    if (_statuses.TryGetValue(job.Id, out var st))
                    {
                        st.LastRunAt = entry.StartedAt;
                        st.LastResult = entry.Result;
                        st.LastErrorMessage = entry.ErrorMessage;
                        st.State = job.Enabled ? JobState.Idle : JobState.Disabled;
                        st.CurrentAttempt = 0;
                        st.Phase = BackupPhase.Idle;
                        st.ProgressPercent = -1;
                        // The next run time is computed from the moment the run ends, not from
                        // when it started.
                        st.NextRunAt = job.Triggers.GetNextRun(DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Görev çalıştırılırken beklenmeyen hata: {JobName}", job.Name);
                // History is not written for such a run, but the job leaves Running and waits for
                // its next time, so the loop does not start it again at once.
                lock (_stateLock)
                {
                    // LastRunAt, LastResult, attempt and progress keep whatever values they last
                    // held.
                    if (_statuses.TryGetValue(job.Id, out var st))
                    {
                        st.State = job.Enabled ? JobState.Idle : JobState.Disabled;
                        st.NextRunAt = job.Triggers.GetNextRun(DateTime.Now);
                    }
                }
            }
        }
        finally
        {
            lock (_stateLock)
            {
                // Cleared after success, failure and cancel alike, so IsAnyJobRunning turns false
                // and later cancels are refused.
                _currentRunningJobId = null;
                _currentRunCts = null;
            }
        }
    }

    /// <summary>
    /// One-time tetikleyicisi ateşlenen görevleri tespit edip OneTimeFired = true işaretler
    /// ve iş yapılandırmasını kaydeder.
    /// </summary>
    private void MarkOneTimeTriggersFired(BackupJob job)
    {
        // Example: an unfired one-time trigger set for 14:00 is picked when the run ends at 14:05,
        // while one set for 15:00 is left for later.
        var relevant = job.Triggers
            .Where(t => t.Kind == TriggerKind.OneTime && !t.OneTimeFired && t.OneTimeAt <= DateTime.Now)
            .ToList();

        // Nothing changed, so the job file is not rewritten.
        if (relevant.Count == 0) return;

        foreach (var trigger in relevant)
        {
            trigger.OneTimeFired = true;
        }

        lock (_stateLock)
        {
            // Saves the whole current job list under the lock, so the save cannot interleave with
            // LoadConfig replacing that list.
            _configStore.SaveJobs(_jobs);
        }
    }

    /// <summary>
    /// Field-by-field copy used by GetStatuses; a field added to JobRuntimeStatus must be added
    /// here too, or callers will never see it.
    /// </summary>
    private static JobRuntimeStatus Clone(JobRuntimeStatus s) => new()
    {
        JobId = s.JobId,
        Name = s.Name,
        State = s.State,
        NextRunAt = s.NextRunAt,
        LastRunAt = s.LastRunAt,
        LastResult = s.LastResult,
        LastErrorMessage = s.LastErrorMessage,
        CurrentAttempt = s.CurrentAttempt,
        MaxAttempts = s.MaxAttempts,
        Phase = s.Phase,
        ProgressPercent = s.ProgressPercent
    };
}
