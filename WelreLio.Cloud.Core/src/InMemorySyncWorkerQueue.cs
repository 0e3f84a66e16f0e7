/*
 * Runs sync egress and ingress work on two in-process worker pools, each built with the configured
 * worker count when its delegate is registered. Enqueue calls only hand the sync ID to the pool
 * and return at once. A pool worker later calls the delegate with that ID and Guid.Empty as the
 * second argument. Each delegate can be set once, and enqueueing before its delegate is set hits a
 * null pool and throws.
 */
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Cloud.Core;

public sealed class InMemorySyncWorkerQueue : ISyncWorkerQueue
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Cloud.Core.InMemorySyncWorkerQueue");

    private Func<Guid, Guid, Task>? egressDelegateAsync;
    private Func<Guid, Guid, Task>? ingressDelegateAsync;
    private MultiThreadedWorkerPool<Guid>? egressWorkerPool;
    private MultiThreadedWorkerPool<Guid>? ingressWorkerPool;

    private readonly int workerCount;

    public InMemorySyncWorkerQueue(CloudConfiguration cloudConfiguration)
    {
        workerCount = cloudConfiguration.QueueWorkerCount;
    }

    public void SetEgressDelegate(Func<Guid, Guid, Task> egressDelegateAsync)
    {
        // A second registration throws rather than replacing the delegate and its pool.
        if (this.egressDelegateAsync != null)
        {
            throw new Exception("Egress delegate is already set.");
        }

        logger.Info(LogMessage.Create($"Initializing egress worker pool. Count: {workerCount}"));
        this.egressDelegateAsync = egressDelegateAsync;
        egressWorkerPool = new MultiThreadedWorkerPool<Guid>(workerCount, HandleEgressTaskAsync, int.MaxValue);
    }

    private async Task HandleEgressTaskAsync(Guid syncId)
    {
        await egressDelegateAsync!(syncId, Guid.Empty);
    }

    public void SetIngressDelegate(Func<Guid, Guid, Task> ingressDelegateAsync)
    {
        if (this.ingressDelegateAsync != null)
        {
            throw new Exception("Ingress delegate is already set.");
        }

        logger.Info(LogMessage.Create($"Initializing ingress worker pool. Count: {workerCount}"));
        this.ingressDelegateAsync = ingressDelegateAsync;
        ingressWorkerPool = new MultiThreadedWorkerPool<Guid>(workerCount, HandleIngressTaskAsync, int.MaxValue);
    }

    private async Task HandleIngressTaskAsync(Guid syncId)
    {
        await ingressDelegateAsync!(syncId, Guid.Empty);
    }

    public Task EnqueueEgressTaskAsync(Guid syncId)
    {
        // The null-forgiving operator relies on SetEgressDelegate having run first.
        egressWorkerPool!.AddWork(syncId);
        return Task.CompletedTask;
    }

    public Task EnqueueIngressTaskAsync(Guid syncId)
    {
        // The null-forgiving operator relies on SetIngressDelegate having run first.
        ingressWorkerPool!.AddWork(syncId);
        return Task.CompletedTask;
    }
}
