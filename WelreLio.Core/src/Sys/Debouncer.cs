using WelreLio.Sys.Logging;

namespace WelreLio.Sys;

/// <summary>
/// Collects work under a key and runs it once the key has been quiet for the delay; the last item
/// added under a key wins. With <c>restartDelayOnNewWork</c> each new item restarts the wait,
/// otherwise the wait runs from the first item of a burst.
/// </summary>
public sealed class Debouncer<T> : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Sys.Debouncer");

    private readonly Func<T, Task> _work;
    private readonly bool _restartDelayOnNewWork;
    private readonly Dictionary<string, (T Item, CancellationTokenSource Cts)> _pending = new();
    private readonly object _lock = new();
    private int _delayMs;
    private bool _disposed;

    public Debouncer(int delayMs, Func<T, Task> work, bool restartDelayOnNewWork = false)
    {
        _delayMs = delayMs;
        _work = work;
        _restartDelayOnNewWork = restartDelayOnNewWork;
    }

    public void SetDelay(int delayMs) => _delayMs = delayMs;

    public void AddWork(string key, T item)
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            if (_pending.TryGetValue(key, out var pending))
            {
                if (!_restartDelayOnNewWork)
                {
                    _pending[key] = (item, pending.Cts);
                    return;
                }
                pending.Cts.Cancel();
            }

            var cts = new CancellationTokenSource();
            _pending[key] = (item, cts);
            _ = RunAfterDelayAsync(key, cts);
        }
    }

    private async Task RunAfterDelayAsync(string key, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(_delayMs, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        T item;
        lock (_lock)
        {
            if (!_pending.TryGetValue(key, out var pending) || pending.Cts != cts)
                return;
            _pending.Remove(key);
            item = pending.Item;
        }

        try
        {
            await _work(item);
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Debounced work for \"{key}\" failed: {e}"));
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            foreach (var pending in _pending.Values)
                pending.Cts.Cancel();
            _pending.Clear();
        }
    }
}
