namespace BackupToDriveService.Core.Ipc;

/// <summary>
/// Servisin günlük olaylarını canlı akışa abone olan her istemciye dağıtır. Abonelerden biri hata
/// verirse diğerleri etkilenmez.
/// </summary>
public class LogBroadcastHub
{
    private readonly object _lock = new();
    private List<Action<PipeLogEvent>> _subscribers = new();

    public IDisposable Subscribe(Action<PipeLogEvent> onEvent)
    {
        lock (_lock)
        {
            _subscribers = new List<Action<PipeLogEvent>>(_subscribers) { onEvent };
        }
        return new Subscription(() =>
        {
            lock (_lock)
            {
                _subscribers = _subscribers.Where(s => s != onEvent).ToList();
            }
        });
    }

    public void Publish(PipeLogEvent logEvent)
    {
        // The list is replaced, never changed, so it can be walked without holding the lock.
        foreach (var subscriber in _subscribers)
        {
            try { subscriber(logEvent); }
            catch { }
        }
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
