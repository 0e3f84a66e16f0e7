using WelreLio.Client;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;

namespace Deku.Services.Model;

/// <summary>
/// Tracks this user's sync jobs in four dictionaries keyed by job id (or brain id for names), all
/// guarded by _dictlock so the UI can read lists while orchestrator events write them.
/// </summary>
public class SyncNotificationTracker : IDisposable, IRecentSyncsInfo
{
    static readonly ILogger logger = LogManager.GetLogger("Deku.Model.SyncNotificationTracker");

    const int RECENT_MINUTES = 5;

    private readonly Dictionary<Guid, ClientSyncJob> _clientSyncJobDict = new();
    private readonly Dictionary<Guid, SyncJobStatusEventArgs> _clientSyncJobLastStatus = new();
    private readonly Dictionary<Guid, DateTime> _clientSyncJobLastTime = new();
    /// <summary>
    /// Keyed by brain id, not job id, so several jobs for one brain share a single name entry.
    /// </summary>
    private readonly Dictionary<Guid, string> _brainNamesDict = new();
    private readonly object _dictlock = new();

    ////////////////////////////////////////////////////////////////////////////////////
    // dependencies

    IClientSyncOrchestrator ClientSyncOrchestrator { get; }
    BrainProvider BrainProvider { get; }
    ILocalizer Localizer { get; }
    PageContainerLocator PageContainerLocator { get; }
    INativeClientUtilities NativeClientUtilities { get; }
    VulcanClientInfo ClientInfo { get; }
    EventBus EventBus { get; }
    NotificationManager NotificationManager { get; }

    /// <summary>
    /// Builds the full active list under the lock on every read, so callers should read it once per
    /// update rather than in a loop.
    /// </summary>
    public int ActiveSyncCount => ActiveSyncs.Count;

    ////////////////////////////////////////////////////////////////////////////////////
    // IRecentSyncsInfo delegates

    public event EventHandler? RecentSyncsChanged;
    public event EventHandler? ManualSyncStarted;
    public List<SyncInfo> PendingSyncs => GetPendingSyncs();
    public List<SyncInfo> ActiveSyncs => GetSyncs(true);
    public List<SyncInfo> RecentSyncs => GetSyncs(false);
    public List<SyncInfo> CancelledSyncs => GetCancelledSyncs();

    /// <summary>
    /// Pending means queued but not yet running; a job with no recorded status is logged and left
    /// out rather than shown with a blank state.
    /// </summary>
    List<SyncInfo> GetPendingSyncs()
    {
        List<SyncInfo> infos = new();

        lock (_dictlock)
        {
            foreach (var (id, job) in _clientSyncJobDict)
            {
                _clientSyncJobLastStatus.TryGetValue(id, out var status);
                if (status == null)
                {
                    logger.Error(LogMessage.Create($"Unable to get status of sync job {id} for Brain {job.BrainId}"));
                    continue;
                }

                var brainName = _brainNamesDict.TryGetValue(job.BrainId, out var bn) ? bn : "Unknown";
                var updateTime = _clientSyncJobLastTime.TryGetValue(id, out var t) ? t : DateTime.MinValue;

                if (!job.IsRunning && status.Status == ClientSyncJobStatus.Pending)
                {
                    infos.Add(new()
                    {
                        Name = brainName,
                        SyncId = id,
                        BrainId = job.BrainId,
                        Status = status,
                        UpdateDateTime = updateTime,
                        IsAutoSync = job.IsAutoSync
                    });
                }
            }
        }

        // Oldest update first; a job with no recorded time sorts to the front because it falls
        // back to DateTime.MinValue.
        return infos.OrderBy(j => j.UpdateDateTime).ToList();
    }

    /// <summary>
    /// One filter serves both lists: active is running and not yet completed, recent is stopped
    /// with a Completed or CompletedIncomplete status.
    /// </summary>
    List<SyncInfo> GetSyncs(bool active)
    {
        List<SyncInfo> infos = new();

        lock (_dictlock)
        {
            foreach (var (id, job) in _clientSyncJobDict)
            {
                _clientSyncJobLastStatus.TryGetValue(id, out var status);
                if (status == null)
                {
                    logger.Error(LogMessage.Create($"Unable to get status of sync job {id} for Brain {job.BrainId}"));
                    continue;
                }

                var brainName = _brainNamesDict.TryGetValue(job.BrainId, out var bn) ? bn : "Unknown";
                var updateTime = _clientSyncJobLastTime.TryGetValue(id, out var t) ? t : DateTime.MinValue;

                // && binds tighter than ||, so this reads as (active and running and not
                // completed) or (not active and stopped and completed).
                if (active && job.IsRunning && status.Status != ClientSyncJobStatus.CompletedIncomplete &&
                    status.Status != ClientSyncJobStatus.Finished ||
                    !active && !job.IsRunning &&
                    (status.Status == ClientSyncJobStatus.CompletedIncomplete ||
                     status.Status == ClientSyncJobStatus.Finished))
                {
                    infos.Add(new()
                    {
                        Name = brainName,
                        SyncId = id,
                        BrainId = job.BrainId,
                        Status = status,
                        UpdateDateTime = updateTime,
                        IsAutoSync = job.IsAutoSync
                    });
                }
            }
        }

        return infos.OrderBy(j => j.UpdateDateTime).ToList();
    }

    /// <summary>
    /// Cancelled means stopped with any status other than Pending, Completed or
    /// CompletedIncomplete, so a failed stop also lands here.
    /// </summary>
    List<SyncInfo> GetCancelledSyncs()
    {
        List<SyncInfo> infos = new();

        lock (_dictlock)
        {
            foreach (var (id, job) in _clientSyncJobDict)
            {
                _clientSyncJobLastStatus.TryGetValue(id, out var status);
                if (status == null)
                {
                    logger.Error(LogMessage.Create($"Unable to get status of sync job {id} for Brain {job.BrainId}"));
                    continue;
                }

                var brainName = _brainNamesDict.TryGetValue(job.BrainId, out var bn) ? bn : "Unknown";
                var updateTime = _clientSyncJobLastTime.TryGetValue(id, out var t) ? t : DateTime.MinValue;

                if (IsCancelled(job))
                {
                    infos.Add(new()
                    {
                        Name = brainName,
                        SyncId = id,
                        BrainId = job.BrainId,
                        Status = status,
                        UpdateDateTime = updateTime,
                        IsAutoSync = job.IsAutoSync
                    });
                }
            }
        }

        return infos.OrderBy(j => j.UpdateDateTime).ToList();
    }

    public SyncNotificationTracker(
        IClientSyncOrchestrator clientSyncOrchestrator,
        BrainProvider brainProvider,
        ILocalizer localizer,
        PageContainerLocator pageContainerLocator,
        INativeClientUtilities nativeClientUtilities,
        VulcanClientInfo clientInfo,
        EventBus eventBus,
        NotificationManager notificationManager)
    {
        NotificationManager = notificationManager;
        ClientSyncOrchestrator = clientSyncOrchestrator;
        BrainProvider = brainProvider;
        Localizer = localizer;
        PageContainerLocator = pageContainerLocator;
        NativeClientUtilities = nativeClientUtilities;
        ClientInfo = clientInfo;
        EventBus = eventBus;
    }

    public void Initialize()
    {
        ClientSyncOrchestrator.SyncWillStartAsync += ClientSyncOrchestratorSyncWillStartHandlerAsync;
        ClientSyncOrchestrator.SyncEnded += ClientSyncOrchestratorSyncEndedHandler;
        ClientSyncOrchestrator.JobStatusChanged += ClientSyncOrchestratorJobStatusChangedHandler;
        ClientSyncOrchestrator.OpenBrainAfterSync += ClientSyncOrchestratorOpenBrainAfterSyncHandler;
        ClientSyncOrchestrator.SyncAlertRequested += ClientSyncOrchestratorSyncAlertRequestedHandler;

        // Subscribed so a logout clears every tracked job; Dispose undoes exactly these six
        // subscriptions.
        EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
    }

    void ClientSyncOrchestratorOpenBrainAfterSyncHandler(object? sender, OpenBrainAfterSyncEventArgs e)
    {
        var container = PageContainerLocator.Current;
        // With no page container there is nowhere to open welrelio, so the request is dropped.
        if (container == null) return;
        // Not awaited; failures are only logged under this name and never reach the orchestrator.
        container.OpenBrainAsync(e.BrainId).EnableExceptionLogging(
            $"{nameof(SyncNotificationTracker)}.{nameof(ClientSyncOrchestratorOpenBrainAfterSyncHandler)}");
    }

    async void ClientSyncOrchestratorSyncAlertRequestedHandler(object? sender, SyncAlertRequestedEventArgs e)
    {
        // The alert shows in the current page container, which answers with the button tapped;
        // with no container it goes unanswered and the job goes on.
        var container = PageContainerLocator.Current;
        e.ResultSource.TrySetResult(container == null ? ""
            : await NotificationManager.RaiseAlertAsync(container.AlertClientId, e.Title, e.Message, e.Actions) ?? "");
    }

    async Task ClientSyncOrchestratorSyncWillStartHandlerAsync(object? sender, SyncJobStartingOrEndingEventArgs e)
    {
        // Jobs for other users on the same client are ignored so another account's syncs never
        // appear in this list.
        if (e.ClientSyncJob.UserId != ClientInfo.UserId)
            return;

        string brainName = "";
        // The user's meta brain gets a localized name instead of a lookup, so it never triggers a
        // remote cache refresh.
        var isMetaBrain = UserMetaBrainHelper.IsUserMetaBrainId(e.ClientSyncJob.BrainId, e.ClientSyncJob.UserId);
        if (!isMetaBrain)
        {
            var brain = await BrainProvider.TryGetBrainAsync(e.ClientSyncJob.UserId, e.ClientSyncJob.BrainId);
            if (brain != null)
            {
                brainName = brain.Name;
            }
            else
            {
                // no luck getting welrelio - maybe we just don't have the latest list, get it and try again
                await BrainProvider.PopulateCacheWithRemoteBrainsAsync(e.ClientSyncJob.UserId);
                brain = await BrainProvider.TryGetBrainAsync(e.ClientSyncJob.UserId, e.ClientSyncJob.BrainId);
                if (brain != null)
                {
                    brainName = brain.Name;
                }
            }
        }
        // Name lookups above are awaited outside the lock; only the dictionary writes below hold
        // it.
        lock (_dictlock)
        {
            if (isMetaBrain)
            {
                _brainNamesDict[e.ClientSyncJob.BrainId] = Localizer["BrainBoxPage.BrainBox"];
            }
            else if (!string.IsNullOrEmpty(brainName))
            {
                _brainNamesDict[e.ClientSyncJob.BrainId] = brainName;
            }
            else
            {
                logger.Warn(LogMessage.Create($"Could not find brain name for {e.ClientSyncJob.BrainId}"));
                _brainNamesDict[e.ClientSyncJob.BrainId] = "Unknown";

            }
            _clientSyncJobDict[e.ClientSyncJob.Id] = e.ClientSyncJob;
            // Seeds a status with zero counts so the list methods never skip a just-started job
            // for lacking a status.
            _clientSyncJobLastStatus[e.ClientSyncJob.Id] = new(e.ClientSyncJob.Id, e.ClientSyncJob.BrainId,
                e.ClientSyncJob.Status, e.ClientSyncJob.PreviousStatus, 0, 0, 0, e.ClientSyncJob.JobType,
                e.ClientSyncJob.IsAutoSync);
            _clientSyncJobLastTime[e.ClientSyncJob.Id] = DateTime.UtcNow;

            // we do the below to make sure that we don't have more than one of the same status jobs for the same brain in the dictionary
            RemoveOtherJobsWithStatus(e.ClientSyncJob, ClientSyncJobStatus.CompletedIncomplete);
            RemoveOtherJobsWithStatus(e.ClientSyncJob, ClientSyncJobStatus.Finished);
            // also remove non-complete cancelled jobs, means we don't have complete brain
            RemoveOtherCancelledJobs(e.ClientSyncJob);
        }
        // Raised after the lock is released so handlers can read the lists without waiting on it.
        RecentSyncsChanged?.Invoke(this, EventArgs.Empty);

        if (!e.ClientSyncJob.IsAutoSync)
        {
            ManualSyncStarted?.Invoke(this, EventArgs.Empty);
        }
    }

    void ClientSyncOrchestratorJobStatusChangedHandler(object? sender, SyncJobStatusEventArgs e)
    {
        lock (_dictlock)
        {
            // Status changes for jobs this tracker never accepted, such as another user's, are
            // ignored.
            if (!_clientSyncJobDict.ContainsKey(e.SyncId)) return;

            _clientSyncJobDict[e.SyncId].Status = e.Status;
            _clientSyncJobLastStatus[e.SyncId] = e;
            _clientSyncJobLastTime[e.SyncId] = DateTime.UtcNow;
        }

        // Keeps the device from idling while any sync is running.
        NativeClientUtilities.SetIdleTimerDisabled(ActiveSyncs.Count > 0);

        RecentSyncsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancelled and completed jobs stay visible for RECENT_MINUTES; any other ending status is
    /// removed at once.
    /// </summary>
    void ClientSyncOrchestratorSyncEndedHandler(object? sender, SyncJobStartingOrEndingEventArgs e)
    {
        // this notification is raised whenever a job is complete, whether it has final status or is a temp status.  
        // The job is still in our dictionary, and we update its ending time stamp.  After 5 minutes, we will delete it.  
        bool waitToDelete = false;
        lock (_dictlock)
        {
            // Stamps the end time so finished jobs sort by when they ended.
            _clientSyncJobLastTime[e.ClientSyncJob.Id] = DateTime.UtcNow;

            if (e.IsCancelled)
            {
                // EXCEPT a cancelled job is treated as a final status (as far as deciding when to clear it)
                RemoveOtherCancelledJobs(e.ClientSyncJob);
            }
            else if (e.ClientSyncJob.Status is ClientSyncJobStatus.CompletedIncomplete or ClientSyncJobStatus.Finished)
            {
                // we do the below to make sure that we don't have more than one of the same status jobs for the same brain in the dictionary
                if (e.ClientSyncJob.Status == ClientSyncJobStatus.CompletedIncomplete)
                {
                    RemoveOtherJobsWithStatus(e.ClientSyncJob, ClientSyncJobStatus.CompletedIncomplete);
                    RemoveOtherCancelledJobs(e.ClientSyncJob);
                }
                else if (e.ClientSyncJob.Status == ClientSyncJobStatus.Finished)
                {
                    RemoveOtherJobsWithStatus(e.ClientSyncJob, ClientSyncJobStatus.CompletedIncomplete);
                    RemoveOtherJobsWithStatus(e.ClientSyncJob, ClientSyncJobStatus.Finished);
                    // also remove non-complete cancelled jobs, means we don't have complete brain
                    RemoveOtherCancelledJobs(e.ClientSyncJob);

                }
                // Only completed jobs get the delayed removal; cancelled ones stay until a later
                // job for the same brain replaces them or the user logs out.
                waitToDelete = true;
            }
            else
            {
                // this is a temp status job, which should not stay around for more than a second or so
                RemoveJob(e.ClientSyncJob.Id);
            }
        }

        NativeClientUtilities.SetIdleTimerDisabled(ActiveSyncs.Count > 0);

        RecentSyncsChanged?.Invoke(this, EventArgs.Empty);

        // 1000 * 60 * 5 = 300000 ms, so a completed job is shown for five minutes before it is
        // removed.
        if (waitToDelete)
        {
            // wait for final status jobs, viewing, and then remove them
            Utils.SetOneShotTimer(() =>
            {
                // RemoveJob also drops welrelio name, so another job still shown for this brain
                // falls back to "Unknown".
                RemoveJob(e.ClientSyncJob.Id);
                RecentSyncsChanged?.Invoke(this, EventArgs.Empty);
            }, 1000 * 60 * RECENT_MINUTES);
        }
    }

    Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
    {
        // if the user logs out, clear the sync jobs dictionary
        if (e.NewUserId == Guid.Empty)
        {
            Clear();
        }
        return Task.CompletedTask;
    }

    static bool IsCancelled(ClientSyncJob? job)
    {
        // A null job gives false because null == false is false.
        return job?.IsRunning == false &&
            job.Status is not (ClientSyncJobStatus.Pending or
            ClientSyncJobStatus.Finished or
            ClientSyncJobStatus.CompletedIncomplete);
    }

    ClientSyncJob? TryGetSyncJob(Guid syncId)
    {
        lock (_dictlock)
        {
            return _clientSyncJobDict.TryGetValue(syncId, out var job) ? job : null;
        }
    }

    public void CancelSync(Guid syncId)
    {
        // Looked up under the lock, but the orchestrator call is made outside it.
        var job = TryGetSyncJob(syncId);
        if (job != null)
        {
            ClientSyncOrchestrator.CancelSync(job);
        }
    }

    // remove other jobs with the given status for the same brain
    // if we do that, we don't need to delay removing completed jobs - we can just replace them
    void RemoveOtherJobsWithStatus(ClientSyncJob job, ClientSyncJobStatus status)
    {
        lock (_dictlock)
        {
            // ToList snapshots the ids first because removing while enumerating the dictionary
            // would throw.
            foreach (Guid id in _clientSyncJobDict.Values.Where(s => s.BrainId == job.BrainId &&
                                                                      s.Id != job.Id &&
                                                                      s.Status == status).Select(s => s.Id).ToList())
            {
                // Keeps welrelio name, since the job that triggered this call is still tracked
                // for the same brain.
                RemoveJob(id, false);
            }
        }
    }

    // remove other cancelled jobs for the same brain - like if the user cancels but later it succeeds
    void RemoveOtherCancelledJobs(ClientSyncJob job)
    {
        lock (_dictlock)
        {
            foreach (Guid id in _clientSyncJobDict.Values.Where(s => s.BrainId == job.BrainId &&
                                                                      s.Id != job.Id &&
                                                                      IsCancelled(s)).Select(s => s.Id).ToList())
            {
                RemoveJob(id, false);
            }
        }
    }

    void RemoveJob(Guid jobId, bool removeJobBrainName = true)
    {
        // The lock is re-entrant, so this may be called from code that already holds it.
        lock (_dictlock)
        {
            if (_clientSyncJobDict.ContainsKey(jobId))
            {
                _clientSyncJobDict.Remove(jobId, out var job);
                _clientSyncJobLastStatus.Remove(jobId, out var _);
                _clientSyncJobLastTime.Remove(jobId, out var _);
                //don't remove welrelio name if there are other jobs for it 
                if (removeJobBrainName && job != null)
                {
                    _brainNamesDict.Remove(job.BrainId, out var _);
                }
            }
        }
    }

    void Clear()
    {
        lock (_dictlock)
        {
            _clientSyncJobDict.Clear();
            _clientSyncJobLastStatus.Clear();
            _clientSyncJobLastTime.Clear();
            _brainNamesDict.Clear();
        }
    }

    public void Dispose()
    {
        ClientSyncOrchestrator.SyncWillStartAsync -= ClientSyncOrchestratorSyncWillStartHandlerAsync;
        ClientSyncOrchestrator.SyncEnded -= ClientSyncOrchestratorSyncEndedHandler;
        ClientSyncOrchestrator.JobStatusChanged -= ClientSyncOrchestratorJobStatusChangedHandler;
        ClientSyncOrchestrator.OpenBrainAfterSync -= ClientSyncOrchestratorOpenBrainAfterSyncHandler;
        ClientSyncOrchestrator.SyncAlertRequested -= ClientSyncOrchestratorSyncAlertRequestedHandler;

        EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);

    }
}
