/*
 * Keeps a registry of live BrainContexts keyed by context id, and shares one BrainGraph per
 * access-context combined key among them, along with the last successful sync time per key.
 * Registering or unregistering a context raises the matching event. When the last context for an
 * access context leaves, a sync point may be created, then its undo stack, trash directory and
 * graph are cleared. Brain-deletion notifications from the event bus dispose every graph for that
 * brain, and a connection report is logged at most every ten minutes.
 */
using System.Collections.Concurrent;
using System.Text;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client;

public class BrainDataManager
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.BrainDataManager");

    private readonly IDependencyResolver dependencyResolver;
    private readonly UndoRedoManager undoRedoManager;
    private readonly FileManager fileManager;

    public int BrainContextCount => this.brainContexts.Count;

    public event Func<BrainContext, Task>? BrainContextRegistered;
    public event Func<BrainContext, Task>? BrainContextUnregistered;

    /// <summary>
    /// Keyed by BrainContext.ContextId; a context added twice under the same id is kept once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BrainContext> brainContexts = [];
    /// <summary>
    /// Keyed by AccessContext.CombinedKey, so one brain id can own several graphs under different
    /// keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, BrainGraph> brainGraphs = [];
    private readonly ConcurrentDictionary<string, DateTime> lastSuccessfulSyncTimes = [];

    public BrainDataManager(IDependencyResolver dependencyResolver, UndoRedoManager undoRedoManager,
        FileManager fileManager, EventBus eventBus)
    {
        this.dependencyResolver = dependencyResolver;
        this.undoRedoManager = undoRedoManager;
        this.fileManager = fileManager;

        // Only notifications whose IsDeleted flag is set lead to any change here.
        eventBus.SubscribeToUpdatedBrainsList(handler: this.HandleUpdatedBrainsListAsync);
    }

    private Task HandleUpdatedBrainsListAsync(object sender, UpdatedBrainsListEventArgs e)
    {
        if (!e.IsDeleted)
        {
            return Task.CompletedTask;
        }

        // The matching keys are copied into a list first, then each one is removed and disposed,
        // so every graph of the deleted brain goes, whatever its key.
        foreach (string key in this.brainGraphs.Where(kvp => kvp.Value.Brain.Id == e.BrainId).Select(kvp => kvp.Key).ToList())
        {
            // Another caller may already have removed this key; in that case the graph is neither
            // disposed nor logged here.
            if (!this.brainGraphs.TryRemove(key, out BrainGraph? graph))
            {
                continue;
            }

            graph.Dispose();
            logger.Debug(LogMessage.Create("Removed BrainGraph for deleted brain. BrainId: {0}", e.BrainId));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts at construction time, so the first report comes at least ten minutes after the
    /// manager is created.
    /// </summary>
    private DateTime lastLog = DateTime.UtcNow;
    private static readonly TimeSpan timeBetweenBrainContextReportLog = TimeSpan.FromMinutes(10);

    public async Task RegisterBrainContextAsync(BrainContext brainContext)
    {
        // The report is taken before the add, so its count leaves out the context being
        // registered.
        this.LogCurrentBrainContexts();

        // TryAdd fails on a duplicate ContextId, and then no Registered event is raised.
        if (this.brainContexts.TryAdd(brainContext.ContextId, brainContext))
        {
            await this.BrainContextRegistered.RaiseParallelAsync(brainContext);
        }
    }

    private void LogCurrentBrainContexts()
    {
        // For example, nine minutes after the last report nothing is logged, while at ten minutes
        // or more the report is written and the timer resets.
        if (DateTime.UtcNow - this.lastLog < timeBetweenBrainContextReportLog)
        {
            return;
        }

        this.lastLog = DateTime.UtcNow;
        logger.Debug(LogMessage.Create($"\n\n{this.GetConnectionReport()}\n\n"));
    }

    public string GetConnectionReport()
    {
        StringBuilder sb = new();

        // The header shows the full count even though at most ten contexts are listed below it.
        sb.Append($"################# Current BrainContexts ({this.brainContexts.Count}) Initialized: ##################\n");

        int count = 0;
        foreach (KeyValuePair<Guid, BrainContext> kvp in this.brainContexts)
        {
            sb.Append($"BrainId: {kvp.Value.BrainId} | Brain Name: {kvp.Value.Brain?.Name} | UsageContext: {kvp.Value.UsageContext}\n");
            count++;
            if (count == 10) // Stop after collecting the first 10 pairs for Brains and users
            {
                sb.Append($"Stopped after first {count}.\n");
                break;
            }
        }

        sb.Append("\n");

        // Grouping by UsageContext first
        sb.Append("Grouped by UsageContext:\n");
        sb.Append("========================\n");

        var usageGroups = this.brainContexts.Values
            .GroupBy(bc => bc.UsageContext)
            .Select(g => new { UsageContext = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count);

        foreach (var group in usageGroups.ToList())
        {
            sb.Append($"UsageContext: {group.UsageContext} | Count: {group.Count}\n");
        }

        sb.Append("\n");

        // Grouping by Brain GUID with counts and distinct user count
        sb.Append("Grouped by Brain GUID:\n");
        sb.Append("======================\n");

        // Contexts are grouped by brain id, and each group is named after its first context. For
        // example, three contexts on one brain, two for user A and one for user B, give Count 3
        // and Distinct Users 2; a context with no Brain adds a null user id as its own distinct
        // value.
        var groups = this.brainContexts.Values
            .GroupBy(bc => bc.BrainId)
            .Select(g => new
            {
                BrainId = g.Key,
                Name = g.First().Brain?.Name,
                DistinctUserCount = g
                    .Select(b => b.Brain?.UserId)
                    .Distinct()
                    .Count(),
                Count = g.Count()
            })
            .OrderByDescending(g => g.Count);

        count = 0;
        foreach (var group in groups.ToList())
        {
            sb.Append($"BrainId: {group.BrainId} | Name: {group.Name} | Count: {group.Count} | Distinct Users: {group.DistinctUserCount}\n");
            count++;
            if (count == 10) // Stop after collecting the first 10 pairs for Brains and users
            {
                sb.Append($"Stopped after first {count}.\n");
                break;
            }
        }

        sb.Append("\n");

        sb.Append($"BrainGraphs ({this.brainGraphs.Count:N0})\n");
        sb.Append("======================\n");

        // Sums EntityCount across every cached graph, not only those of registered contexts.
        var totalEntitiesInBrainGraph = this.brainGraphs.Values.Select(b => b.EntityCount).Sum();

        sb.Append($"Total entities in BrainGraph caches: {totalEntitiesInBrainGraph:N0}\n");

        return sb.ToString();
    }

    public async Task UnregisterBrainContextAsync(BrainContext? brainContext, bool shouldCreateSyncPoint)
    {
        if (brainContext == null)
        {
            return;
        }

        // The Unregistered event fires only when this call actually removed the context.
        if (this.brainContexts.TryRemove(brainContext.ContextId, out BrainContext? removedBrainContext))
        {
            await this.BrainContextUnregistered.RaiseParallelAsync(removedBrainContext);
        }

        this.LogCurrentBrainContexts();

        if (brainContext?.Brain == null)
        {
            return;
        }

        // No more brain contexts available. Save data
        if (brainContext.Brain == null)
        {
            return;
        }

        // The contexts still open are those that match both the brain id and the combined key of
        // their graph; cleanup starts only when none remain.
        if (this.GetBrainContexts(brainContext.Brain.AccessContext).Count() == 0)
        {
            // Remote-only brains never get a sync point here.
            if (shouldCreateSyncPoint && !brainContext.Brain.IsRemoteOnly)
            {
                await brainContext.CreateSyncPointIfNeededAsync();
            }

            // Creating the sync point is awaited, so a new context for the same access context may
            // register in the meantime; in that case its undo stack, trash directory and graph are
            // kept.
            if (this.GetBrainContexts(brainContext.Brain.AccessContext).Any())
            {
                return;
            }

            this.undoRedoManager.ClearStack(brainContext.Brain.AccessContext);
            this.fileManager.DeleteBrainTrashDir(brainContext.Brain.AccessContext);

            if (this.brainGraphs.ContainsKey(brainContext.Brain.AccessContext.CombinedKey))
            {
                // The graph is disposed only if this call is the one that removed it.
                if (this.brainGraphs.TryRemove(brainContext.Brain.AccessContext.CombinedKey, out BrainGraph? graph))
                {
                    graph.Dispose();
                }
            }
        }
    }

    public async Task<BrainGraph> EnsureBrainGraphAsync(ExtendedBrainInfo extendedBrainInfo)
    {
        // The graph is initialised and its settings and pins are loaded before it is stored. If
        // another caller stores a graph under the key first, TryAdd keeps that one and the indexer
        // returns it.
        if (!this.brainGraphs.ContainsKey(extendedBrainInfo.AccessContext.CombinedKey))
        {
            BrainGraph brainGraph = this.dependencyResolver.Resolve<BrainGraph>();
            await brainGraph.InitAsync(extendedBrainInfo);

            await brainGraph.LoadBrainSettingsAsync();
            await brainGraph.LoadPinsAsync();

            this.brainGraphs.TryAdd(extendedBrainInfo.AccessContext.CombinedKey, brainGraph);
        }

        return this.brainGraphs[extendedBrainInfo.AccessContext.CombinedKey];
    }

    public IEnumerable<BrainContext> GetAllBrainContexts()
    {
        return this.brainContexts.Values;
    }

    public IEnumerable<BrainContext> GetBrainContexts(AccessContext accessContext)
    {
        // A context matches only when both its brain id and its graph's combined key equal the
        // access context's.
        return this.brainContexts.Select(p => p.Value).Where(c => c.BrainId == accessContext.BrainId &&
            c.BrainGraph.AccessContext.CombinedKey == accessContext.CombinedKey);
    }

    public async Task FlushBrainGraphAsync(ExtendedBrainInfo extendedBrainInfo)
    {
        // An unknown key does nothing. Otherwise the cache is flushed, then settings and pins are
        // reloaded so the graph still has them afterwards.
        if (this.brainGraphs.TryGetValue(extendedBrainInfo.AccessContext.CombinedKey, out BrainGraph? brainGraph))
        {
            brainGraph.Flush();
            await brainGraph.LoadBrainSettingsAsync();
            await brainGraph.LoadPinsAsync();
        }
    }

    public void SetLastSuccessfulSyncTime(AccessContext accessContext)
    {
        // Overwrites any earlier time for the key with the current UTC time.
        this.lastSuccessfulSyncTimes[accessContext.CombinedKey] = DateTime.UtcNow;
    }

    public DateTime? GetLastSuccessfulSyncTime(AccessContext accessContext)
    {
        // Returns null for a key whose sync success was never recorded.
        return this.lastSuccessfulSyncTimes.TryGetValue(accessContext.CombinedKey, out DateTime time) ? time : null;
    }
}
