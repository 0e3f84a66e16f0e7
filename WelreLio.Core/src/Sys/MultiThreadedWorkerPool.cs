using System.Threading.Channels;
using WelreLio.Sys.Logging;

namespace WelreLio.Sys;

/// <summary>
/// A queue of work items handled by a fixed number of background workers, in the order added.
/// Items beyond the maximum queue length are dropped (and logged); a failing item is logged and
/// the worker goes on with the next.
/// </summary>
public class MultiThreadedWorkerPool<T>
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Sys.MultiThreadedWorkerPool");

    private readonly Channel<T> _queue;
    private readonly Func<T, Task> _work;

    public MultiThreadedWorkerPool(int workerCount, Func<T, Task> work, int maxQueueLength)
    {
        _work = work;
        _queue = maxQueueLength == int.MaxValue
            ? Channel.CreateUnbounded<T>()
            : Channel.CreateBounded<T>(maxQueueLength);
        for (int i = 0; i < Math.Max(1, workerCount); i++)
            Task.Run(WorkAsync);
    }

    public MultiThreadedWorkerPool(int workerCount, Action<T> work, int maxQueueLength)
        : this(workerCount, item => { work(item); return Task.CompletedTask; }, maxQueueLength)
    {
    }

    public void AddWork(T item)
    {
        if (!_queue.Writer.TryWrite(item))
            logger.Warn(LogMessage.Create($"Work queue is full; dropped {item}"));
    }

    private async Task WorkAsync()
    {
        await foreach (var item in _queue.Reader.ReadAllAsync())
        {
            try
            {
                await _work(item);
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Work item {item} failed: {e}"));
            }
        }
    }
}
