/*
 * Drives client-side brain synchronization jobs through a persisted chain of stages: negotiation
 * with the server, upload, download, local merge, sync-point commit and finalization. It also
 * resumes interrupted jobs after a restart. Requests enter through RequestSyncAsync, which filters
 * them and records or reuses a job row in the job data store. It then either queues the job as
 * Pending, when four jobs are already running, or starts it through ExecuteAsync on a background
 * task. Each stage saves the next status before calling the next stage directly, so after a crash
 * ResumeSyncAsync can pick the matching stage. InitializeAsync must run before any request is
 * accepted; it also starts a background loop that promotes Pending jobs when signalled or every 30
 * seconds, while one reentrant semaphore serializes job-store changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Keza.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualStudio.Threading;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using static WelreLio.Core.Notification;
using WelreLio.Core.Response;
using WelreLio.Core.Undo;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.Sync
{
    public sealed class ClientSyncOrchestrator : IClientSyncOrchestrator, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ClientSyncOrchestrator).FullName);

        /// <summary>
        /// Overall progress percentage shown at the start of each stage. UpdateJobStatusAsync maps
        /// statuses to these values, and CreateLocalDeltaAsync interpolates between LOCAL_DELTA and
        /// UPLOAD while exporting. Failed reuses 0, like Pending.
        /// </summary>
        private const int INITIAL_PROGRESS_PENDING = 0;
        private const int INITIAL_PROGRESS_NEGOTIATING = 1;
        private const int INITIAL_PROGRESS_LOCAL_DELTA = 5;
        private const int INITIAL_PROGRESS_UPLOAD = 20;
        private const int INITIAL_PROGRESS_WAIT_REMOTE_DELTA = 35;
        private const int INITIAL_PROGRESS_DOWNLOAD = 50;
        private const int INITIAL_PROGRESS_LOCAL_MERGE = 65;
        private const int INITIAL_PROGRESS_WAIT_REMOTE_MERGE = 80;
        private const int INITIAL_PROGRESS_COMMIT = 95;
        private const int INITIAL_PROGRESS_FINALIZING = 97;
        private const int INITIAL_PROGRESS_FINISHED = 100;
        private const int INITIAL_PROGRESS_FAILED = 0;
        /// <summary>
        /// Cap on jobs with the running flag set. A request or resume that finds this many jobs
        /// already running parks its job as Pending for the loop to start later.
        /// </summary>
        private const int MAX_CONCURRENT_SYNC_JOBS = 4;
        /// <summary>
        /// Ceiling for the exponential retry delay in HandleRetryAsync; it is reached at the fifth
        /// attempt, because 2^5 = 32.
        /// </summary>
        private const int MAX_RETRY_DELAY_SECONDS = 32;
        /// <summary>
        /// Each stage loops for at most this many attempts before failing with a generic error
        /// through FailJobTooManyRetriesAsync.
        /// </summary>
        private const int MAX_RETRY_COUNT = 100;

        /// <summary>
        /// May be null. When it is, RequestSyncAsync skips its auto-sync disabled and paused
        /// checks, and maintenance mode only logs a warning.
        /// </summary>
        public AutoSyncManager AutoSyncManager { get; set; }

        public event EventHandler<SyncJobStatusEventArgs> JobStatusChanged;
        public event EventHandler<SyncAlertRequestedEventArgs> SyncAlertRequested;
        public event EventHandler<OpenBrainAfterSyncEventArgs> OpenBrainAfterSync;
        /// <summary>
        /// Awaited before a job starts or is queued, and for every pending job on each pass of the
        /// pending loop. With several subscribers, each delegate is invoked, but only the task
        /// returned by the last one is awaited.
        /// </summary>
        public event Func<object, SyncJobStartingOrEndingEventArgs, Task> SyncWillStartAsync;
        public event EventHandler<SyncJobStartingOrEndingEventArgs> SyncEnded;

        /// <summary>
        /// Failures that occur within this window after coreSettings.StartRunningTime are logged
        /// but not shown to the user.
        /// </summary>
        private readonly TimeSpan _timeToIgnoreErrorsAfterAppActivation = TimeSpan.FromSeconds(2.5);
        /// <summary>
        /// Single-slot lock that serializes job-store reads and writes and status transitions.
        /// Stack mode requires nested holds to be released in reverse order of acquisition.
        /// </summary>
        private readonly ReentrantSemaphore _jobLock = ReentrantSemaphore.Create(1, mode: ReentrantSemaphore.ReentrancyMode.Stack);
        /// <summary>
        /// Cancelled by Dispose, which stops the pending-job loop at its next wait.
        /// </summary>
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
        /// <summary>
        /// Wake-up signal for the pending loop. Its maximum count is one, so several releases
        /// before the loop waits collapse into a single wake-up.
        /// </summary>
        private readonly SemaphoreSlim _pendingJobSignal = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Supplies the 0 to 799 ms jitter added to retry delays.
        /// </summary>
        private readonly Random random = new Random();
        /// <summary>
        /// Holds the last user-facing error message per job key. FailJobAsync sets it and a
        /// successful sync clears it, so a repeat of the same auto-sync error is not shown again.
        /// </summary>
        private readonly Dictionary<Guid, string> autoSyncErrors = new Dictionary<Guid, string>();
        /// <summary>
        /// Thoughts to offer to open after a sync completes; RequestSyncAsync adds them and
        /// FinalizeSyncAsync consumes them. Because the entries are value structs in a set, an
        /// identical request is stored only once.
        /// </summary>
        private readonly HashSet<OpenBrainToThoughtInfo> openBrainToThoughtInfos = new HashSet<OpenBrainToThoughtInfo>();
        /// <summary>
        /// Guards presentedErrorJobKeys, which is touched both by request callers and by failure
        /// handling on background threads.
        /// </summary>
        private readonly object presentedErrorsLockObject = new object();
        /// <summary>
        /// Job keys whose failure alert is currently open. RequestSyncAsync skips brains found here
        /// until the alert closes.
        /// </summary>
        private readonly HashSet<Guid> presentedErrorJobKeys = new HashSet<Guid>();

        /// <summary>
        /// Remains null until InitializeAsync runs; RequestSyncAsync refuses every request while it
        /// is null.
        /// </summary>
        private Func<bool> isSyncAllowedDelegate = null;

        /// <summary>
        /// Invoked from failure alerts when the user chooses to run a scan or to open the trim
        /// report. Either may be null, in which case that alert falls back to a plain OK dialog.
        /// </summary>
        private Action<Guid> onDataIntegrityScanNeeded;
        private Action<Guid> onAttachmentPathsToTrimNeeded;

        // Cancellation tokens for ongoing synchronizations. Support multiple jobs.
        private ConcurrentDictionary<Guid, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<Guid, CancellationTokenSource>();
        /// <summary>
        /// Brain ids whose sync the user cancelled. Auto-sync skips these brains and the pending
        /// loop discards their queued jobs. ExecuteAsync or queueing removes the entry when the
        /// brain is started again.
        /// </summary>
        private ConcurrentSet<Guid> CancelledSyncs { get; } = new ConcurrentSet<Guid>();

        private readonly Core.BackendPlatformInfo _backendPlatformInfo;
        private readonly Core.CoreConfiguration coreConfiguration;
        private readonly ClientSyncJobDataStore clientSyncJobDataStore;
        private readonly SyncNegotiator syncNegotiator;
        private readonly Core.DataExchange.SyncLogic syncLogic;
        private readonly ClientSyncLogic clientSyncLogic;
        private readonly Core.FileSystem.CoreFilePathResolver coreFilePathResolver;
        private readonly Core.Data.ISyncDataStore syncDataStore;
        private readonly NotificationManager notificationManager;
        private readonly BrainDataManager brainDataManager;
        private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
        private readonly IGraphicsManager graphicsManager;
        private readonly IClientLogic clientLogic;
        private readonly UndoRedoManager undoRedoManager;
        private readonly ApplicationFilePathResolver applicationFilePathResolver;
        private readonly INativeCoreUtilities nativeCoreUtilities;
        private readonly EventBus eventBus;
        private readonly CoreSettings coreSettings;
        /// <summary>
        /// Read from disk once, at construction. It is used as the id for fallback alerts when
        /// SyncAlertRequested has no subscriber.
        /// </summary>
        private readonly Guid _clientId;
        private readonly IDataExchangeLogger dataExchangeLogger;

        /// <summary>
        /// Set by CancelSync only for the user meta brain; RequestSyncAsync measures the 5-minute
        /// auto-sync cooldown from this time.
        /// </summary>
        private DateTime _userMetaBrainLastSyncCancelTime = DateTime.MinValue;
        private const int USER_META_BRAIN_SYNC_CANCEL_INTERVAL = 300000; // 5 minutes
        /// <summary>
        /// Set while in maintenance mode. RequestSyncAsync then drops every request and logs only
        /// the manual ones.
        /// </summary>
        private bool _disableNewSyncRequests;

        /// <summary>
        /// Files or directories which indicate that the directory belongs to WelreLio.
        /// Used at startup to identify directories belonging to WelreLio when determining cleanup.
        /// </summary>
        private string[] SyncJobMarkerFiles = new string[] { "local.brz", "remote.brz" };
        /// <summary>
        /// During startup cleanup, a working subdirectory that contains any of these directory
        /// names, or any of the marker files above, is treated as a sync job directory.
        /// </summary>
        private string[] SyncJobMarkerDirectories = new string[] { "L", "R", "M", "I", "P" };

        /// <summary>
        /// Only stores the collaborators and reads the client id from disk; no job work happens
        /// until InitializeAsync is called.
        /// </summary>
        public ClientSyncOrchestrator(
            Core.BackendPlatformInfo backendPlatformInfo,
            Core.CoreConfiguration coreConfiguration,
            ClientSyncJobDataStore clientSyncJobDataStore,
            SyncNegotiator syncNegotiator,
            Core.DataExchange.SyncLogic syncLogic,
            ClientSyncLogic clientSyncLogic,
            Core.FileSystem.CoreFilePathResolver coreFilePathResolver,
            Core.Data.ISyncDataStore syncDataStore,
            NotificationManager notificationManager,
            BrainDataManager brainDataManager,
            Core.FileSystem.IBrainFilePathResolverFactory brainFilePathResolverFactory,
            IGraphicsManager graphicsManager,
            IClientLogic clientLogic,
            UndoRedoManager undoRedoManager,
            ApplicationFilePathResolver applicationFilePathResolver,
            Core.DataExchange.IDataExchangeLoggerProvider dataExchangeLoggerProviderFactory,
            Core.INativeCoreUtilities nativeCoreUtilities,
            EventBus eventBus,
            CoreSettings coreSettings)
        {
            _backendPlatformInfo = backendPlatformInfo;
            this.coreConfiguration = coreConfiguration;
            this.clientSyncJobDataStore = clientSyncJobDataStore;
            this.syncNegotiator = syncNegotiator;
            this.syncLogic = syncLogic;
            this.clientSyncLogic = clientSyncLogic;
            this.coreFilePathResolver = coreFilePathResolver;
            this.syncDataStore = syncDataStore;
            this.notificationManager = notificationManager;
            this.brainDataManager = brainDataManager;
            this.brainFilePathResolverFactory = brainFilePathResolverFactory;
            this.graphicsManager = graphicsManager;
            this.clientLogic = clientLogic;
            this.undoRedoManager = undoRedoManager;
            this.applicationFilePathResolver = applicationFilePathResolver;
            this.nativeCoreUtilities = nativeCoreUtilities;
            this.eventBus = eventBus;
            this.coreSettings = coreSettings;
            _clientId = this.coreFilePathResolver.GetClientIdFromDisk();
            dataExchangeLogger = dataExchangeLoggerProviderFactory.GetLogger(typeof(ClientSyncOrchestrator).FullName);
        }

        /// <summary>
        /// Call this once before any request. It stores the callbacks, then prepares the job store
        /// and cleans the working directory under the job lock. Finally it starts resuming and
        /// queue processing on a background task that the returned task does not wait for.
        /// </summary>
        public async Task InitializeAsync(
            Func<bool> isSyncAllowedDelegate,
            Action<Guid> onDataIntegrityScanNeeded,
            Action<Guid> onAttachmentPathsToTrimNeeded)
        {
            this.isSyncAllowedDelegate = isSyncAllowedDelegate;
            this.onDataIntegrityScanNeeded = onDataIntegrityScanNeeded;
            this.onAttachmentPathsToTrimNeeded = onAttachmentPathsToTrimNeeded;

            var unfinishedJobs = new List<ClientSyncJob>();
            await _jobLock.ExecuteAsync(async () =>
            {
                // Initialized inside the lock, so the store is ready before the review reads from
                // it.
                await clientSyncJobDataStore.InitializeAsync();
                try
                {
                    unfinishedJobs = await ReviewJobsAtStartupAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // It's possible that the job database was copied over manually and the state is now incorrect.
                    // Attempt to fix it by deleting all jobs and reinserting the jobs without the running flag.
                    logger.Warn("Concurrency exception when updating running jobs. Attempting to fix...");
                    // Rebuilds the jobs table and repeats the review once; a second concurrency
                    // exception propagates to the caller.
                    await clientSyncJobDataStore.DeleteAllAndReinsertAsync();
                    logger.Info("ClientSyncJobs table has been rebuilt...");
                    unfinishedJobs = await ReviewJobsAtStartupAsync();
                }

            });
            // Not awaited. Interrupted jobs are resumed first, so they take running slots before
            // the loop promotes Pending jobs. The loop then runs until Dispose.
            Task.Run(async () =>
            {
                await ResumeUnfinishedSyncJobsAsync(unfinishedJobs);
                await PendingJobProcessingLoopAsync();
            }).EnableExceptionLogging();
        }

        /// <summary>
        /// This handles initial status of jobs and the cleaning up of orphaned directories in the working directory.
        /// </summary>
        /// <returns>Returns jobs which will be resumed.</returns>
        private async Task<List<ClientSyncJob>> ReviewJobsAtStartupAsync()
        {
            // Load existing jobs.
            var existingJobs = await clientSyncJobDataStore.GetAllAsync();

            // List directories in the working directory.
            var di = new DirectoryInfo(coreConfiguration.WorkingDirectory);
            // Creates the working directory when it is absent, so that listing its subdirectories
            // works on a first run.
            di.Create();
            var subDirectories = di.GetDirectories();

            // Delete working directories which belong to WelreLio at startup, but which do not have a job. This can occur
            // if a working directory was present when the job database was deleted.
            foreach (var subDirectory in subDirectories)
            {
                // A subdirectory counts as a job directory if it holds local.brz or remote.brz, or
                // any of the single-letter subdirectories. All other subdirectories are left
                // untouched.
                var hasMarkerFile = SyncJobMarkerFiles.Any(f => File.Exists(Path.Combine(subDirectory.FullName, f)));
                var hasMarkerDirectory = SyncJobMarkerDirectories.Any(d => Directory.Exists(Path.Combine(subDirectory.FullName, d)));
                if (hasMarkerFile || hasMarkerDirectory)
                {
                    // Ownership is decided by an exact string comparison between a job's sync
                    // directory and the subdirectory's full path.
                    var subDirectoryBelongsToJob = existingJobs.Any(j => coreFilePathResolver.GetSyncDir(j.Id) == subDirectory.FullName);
                    if (!subDirectoryBelongsToJob)
                    {
                        try
                        {
                            // A failed delete is logged and skipped so that startup continues.
                            subDirectory.Delete(recursive: true);
                        }
                        catch (Exception e)
                        {
                            logger.Warn($"Could not delete working directory [{subDirectory.FullName}]: {e}");
                        }
                    }
                }
            }

            // Reset the running flag of unfinished jobs so that they can be resumed.
            List<ClientSyncJob> unfinishedJobs = existingJobs.Where(j => j.IsRunning).ToList();
            // Jobs still flagged as running were interrupted, for example by a crash. Clearing the
            // flag stops them counting toward the concurrency cap and lets ExecuteAsync set it
            // again when they resume.
            foreach (var job in unfinishedJobs)
            {
                await clientSyncJobDataStore.UpdateRunningAsync(job, false);
            }

            logger.Info($"ReviewJobsAtStartup succeeded. There are {unfinishedJobs.Count} unfinished jobs and {existingJobs.Count} total jobs.");

            return unfinishedJobs;
        }

        /// <summary>
        /// Attempts to delete the working directory, but continues no matter what.
        /// </summary>
        private async Task TryDeleteWorkingDirectoryAsync(ClientSyncJob job)
        {
            // When KEEP_MERGE_FILES is set, the job's sync data is left on disk.
            if (WelreLio.Core.DataExchange.DataExchangeConstants.KEEP_MERGE_FILES) return;
            try
            {
                // Delete temporary files if there were any.
                await syncDataStore.DeleteAsync(job.Id);
            }
            catch (Exception e)
            {
                // Wouldn't matter since we delete working directories at startup anyway.
                logger.Warn($"Could not delete job [{job.Id}]: {e}");
            }
        }

        /// <summary>
        /// Calls ResumeSyncAsync for each interrupted job under the job lock. Each call only starts
        /// a background pipeline or requeues the job, and an exception for one job is logged
        /// without stopping the rest.
        /// </summary>
        private async Task ResumeUnfinishedSyncJobsAsync(List<ClientSyncJob> unfinishedJobs)
        {
            await _jobLock.ExecuteAsync(async () =>
            {
                // Continue syncing where we left off - Do this even when the database is corrupt.
                foreach (var job in unfinishedJobs)
                {
                    try
                    {
                        await ResumeSyncAsync(job);
                    }
                    catch (Exception e)
                    {
                        logger.Error($"Exception resuming sync job [{job.Id}]: {e}");
                    }
                }
            });
        }

        /// <summary>
        /// On each pass, under the job lock, the loop raises SyncWillStartAsync for every Pending
        /// job and removes Pending jobs whose brain was cancelled. If fewer than four jobs are
        /// running, it then starts at most one remaining Pending job. Afterwards it waits for a
        /// signal or 30 seconds. Disposal ends the loop through the cancelled wait or an
        /// ObjectDisposedException from the lock.
        /// </summary>
        private async Task PendingJobProcessingLoopAsync()
        {
            while (!_disposeCts.IsCancellationRequested)
            {
                try
                {
                    await _jobLock.ExecuteAsync(async () =>
                    {
                        var jobs = await clientSyncJobDataStore.GetAllAsync();
                        var pendingJobs = jobs.Where(j => j.Status == ClientSyncJobStatus.Pending).ToList();

                        foreach (var pendingJob in pendingJobs)
                        {
                            // Raised for every pending job on every pass, not only for the job
                            // that starts.
                            if (SyncWillStartAsync != null)
                                await SyncWillStartAsync(this, new SyncJobStartingOrEndingEventArgs(pendingJob));

                            // A queued job for a cancelled brain is removed instead of started;
                            // removing it also raises SyncEnded.
                            if (CancelledSyncs.Contains(pendingJob.BrainId))
                                await RemoveJobAsync(pendingJob);
                        }

                        if (pendingJobs.Count > 0)
                        {
                            // Counted from the snapshot taken before cancelled jobs were removed.
                            // The removed jobs were Pending and not running, so the count is
                            // unaffected.
                            var runningCount = jobs.Count(j => j.IsRunning);
                            if (runningCount < MAX_CONCURRENT_SYNC_JOBS)
                            {
                                // Store order decides which Pending job goes first. The snapshot
                                // still contains the jobs just removed above, so the cancelled
                                // filter is applied again here.
                                var nextJob = pendingJobs.FirstOrDefault(j => !CancelledSyncs.Contains(j.BrainId));
                                if (nextJob != null)
                                {
                                    // A job queued directly from a request has PreviousStatus
                                    // Undefined, so it starts at negotiation. A job parked by
                                    // ResumeSyncAsync keeps its stage: one parked while
                                    // DownloadingRemoteDelta is set back to
                                    // DownloadingRemoteDelta, and ResumeSyncAsync dispatches on
                                    // that status.
                                    var resumeStatus = nextJob.PreviousStatus == ClientSyncJobStatus.Undefined
                                        ? ClientSyncJobStatus.Negotiating
                                        : nextJob.PreviousStatus;
                                    await UpdateJobStatusAsync(nextJob, resumeStatus, nextJob.Status);
                                    await ResumeSyncAsync(nextJob);
                                }
                            }
                        }
                    });
                }
                catch (ObjectDisposedException) { break; }

                try
                {
                    // Wakes early when SignalPendingJobLoop releases the semaphore; otherwise it
                    // polls again after 30,000 ms.
                    await _pendingJobSignal.WaitAsync(30_000, _disposeCts.Token);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Called after a job is queued or removed. If a release is already outstanding, the
        /// SemaphoreFullException is ignored, since one wake-up covers both.
        /// </summary>
        private void SignalPendingJobLoop()
        {
            try { _pendingJobSignal.Release(); }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// Returns all jobs.
        /// </summary>
        public async Task<List<ClientSyncJob>> GetClientSyncJobsAsync()
        {
            return await clientSyncJobDataStore.GetAllAsync();
        }

        /// <summary>
        /// First filters the request through cheap checks, in this order: maintenance mode,
        /// auto-sync disabled, not initialized, cancelled brain, paused brain, recent edit, and an
        /// open error alert. Then, under the job lock, it records any open-thought target. Finally
        /// it inserts a new job, or decides whether an existing stopped job is resumed, restarted
        /// or left alone.
        /// </summary>
        public async Task RequestSyncAsync(ExtendedBrainInfo brain, bool isAutoSync, bool isLightSync, Guid? openBrainToThoughtAfterSync = default)
        {

            // Maintenance mode is checked first, so manual requests are refused too while it is
            // on.
            if (_disableNewSyncRequests)
            {
                if (!isAutoSync)
                    logger.Warn($"New sync requests are disabled. Ignoring request.");
                return;
            }

            // Only auto-sync requests are subject to the manager's disabled state; manual requests
            // pass.
            if (isAutoSync && AutoSyncManager != null && AutoSyncManager.IsDisabled)
                return;

            if (isSyncAllowedDelegate == null)
            {
                logger.Warn("Requested sync before initialize of ClientSyncOrchestrator");
                return;
            }

            // After a cancel, auto-sync leaves welrelio alone until a user starts a sync; the user
            // meta brain alone is retried once the 5-minute cooldown since its last cancel has
            // passed.
            if (isAutoSync && CancelledSyncs.Contains(brain.Id))
            {
                // Example: an auto-sync for the user meta brain whose last cancel was 200,000 ms
                // ago is dropped, while one at 300,000 ms or later proceeds. Any other cancelled
                // brain is dropped until a manual request starts it, because starting a job clears
                // its CancelledSyncs entry.
                if (!UserMetaBrainHelper.IsUserMetaBrainId(brain.Id, brain.UserId) ||
                    (DateTime.UtcNow - _userMetaBrainLastSyncCancelTime).TotalMilliseconds < USER_META_BRAIN_SYNC_CANCEL_INTERVAL)
                    return;
            }

            // A pause for this brain blocks only auto-sync; manual syncs still proceed.
            if (isAutoSync && AutoSyncManager != null && AutoSyncManager.IsAutoSyncPausedForBrain(brain.Id))
            {
                logger.Info($"Auto-sync blocked for brain {brain.Id} — AI undo/redo pending");
                return;
            }

            if (isAutoSync)
            {
                // Compares the current time with the last update time that the undo manager tracks
                // for this brain's access context.
                var timeSinceBrainUpdate = DateTime.UtcNow - undoRedoManager.GetBrainLastUpdated(brain.AccessContext);
                // Auto-sync is held back while welrelio was edited too recently; the next auto-sync
                // request retries it.
                if (timeSinceBrainUpdate < AutoSyncManager.MIN_TIME_SINCE_BRAIN_UPDATE)
                {
                    logger.Info($"Auto-sync delayed for brain {brain.Id} — last update was {timeSinceBrainUpdate.TotalSeconds:F0}s ago");
                    return;
                }
            }

            lock (presentedErrorsLockObject)
            {
                // The key is derived from the brain and user ids. The lookup matches only when it
                // equals a JobKey that FailJobAsync added while an alert is open.
                var jobKey = GuidUtility.Create(brain.Id, brain.UserId.ToString());
                if (presentedErrorJobKeys.Contains(jobKey))
                {
                    logger.Info($"Skipping sync of Brain {brain.Id} for User {brain.UserId} due to a presented error.");
                    return;
                }
            }



            await _jobLock.ExecuteAsync(async () =>
            {
                // Checked again under the lock. When the delegate disallows sync, only downloads
                // and the user meta brain still proceed; any other request is silently dropped.
                if (brain.PredictedSyncJobType != SyncJobType.ClientDownload && !isSyncAllowedDelegate() && !UserMetaBrainHelper.IsUserMetaBrainId(brain.Id, brain.UserId)) return;

                // An explicit target thought wins; a receive with none opens welrelio's home
                // thought when it completes.
                if (openBrainToThoughtAfterSync != null && openBrainToThoughtAfterSync != Guid.Empty)
                {
                    // The predicted job type decides here whether a home-thought target is stored.
                    // FinalizeSyncAsync later decides whether to prompt by using the job type
                    // saved from negotiation.
                    openBrainToThoughtInfos.Add(new OpenBrainToThoughtInfo(brain.Id, brain.UserId, openBrainToThoughtAfterSync.Value, brain.Name));
                }
                else if (brain.PredictedSyncJobType == SyncJobType.ClientDownload)
                {
                    openBrainToThoughtInfos.Add(new OpenBrainToThoughtInfo(brain.Id, brain.UserId, brain.HomeThoughtId, brain.Name));
                }

                var existingJobs = await clientSyncJobDataStore.GetAllAsync();
                // Counted before insertion, so the new job itself is never included in the count.
                var syncJobsRunningCount = existingJobs.Count(j => j.IsRunning);

                // Returns true with a fresh job, or false with the brain's existing job, which may
                // be running, stopped partway through a stage, or Pending.
                var (newInsert, job) = await clientSyncJobDataStore.TryInsertNewAsync(brain, brain.PredictedSyncJobType, isAutoSync, isLightSync);
                if (newInsert)
                {
                    // At the cap, the job is parked as Pending with PreviousStatus Undefined, so
                    // the pending loop later starts it at negotiation. Its token source is created
                    // now, so a cancel that arrives before the job starts has a token to trip.
                    if (syncJobsRunningCount >= MAX_CONCURRENT_SYNC_JOBS)
                    {
                        await UpdateJobStatusAsync(job, ClientSyncJobStatus.Pending, ClientSyncJobStatus.Undefined);
                        // Clears a leftover cancel mark so that the pending loop does not discard
                        // this freshly queued job.
                        CancelledSyncs.TryRemove(job.BrainId);
                        GetOrCreateJobCancellationTokenSource(job.Id);
                        if (SyncWillStartAsync != null)
                            await SyncWillStartAsync(this, new SyncJobStartingOrEndingEventArgs(job));
                    }
                    else
                    {
                        await UpdateJobStatusAsync(job, ClientSyncJobStatus.Negotiating, ClientSyncJobStatus.Undefined);
                        // ExecuteAsync returns as soon as the background pipeline is launched, so
                        // the job lock is released while the sync proceeds.
                        await ExecuteAsync(NegotiateSyncAsync, job);
                    }
                }
                else if (!job.IsRunning)
                {
                    // Sync stopped and didn't finish, possibly due to a crash or closing the application while the sync was in progress.
                    bool didResumeSync;
                    // An Undefined status cannot be resumed, so the job is restarted from scratch.
                    if (job.Status == ClientSyncJobStatus.Undefined)
                    {
                        logger.Warn($"ClientSyncJob had an invalid status and will be restarted. Brain '{brain.Name}' ({brain.Id})");
                        didResumeSync = false;
                    }
                    else if (job.Status == ClientSyncJobStatus.Pending)
                    {
                        // Already queued — leave it in the queue.
                        return;
                    }
                    else if (UserMetaBrainHelper.IsUserMetaBrainId(brain.Id, brain.UserId))
                    {
                        // The user meta brain is always restarted rather than resumed, without
                        // asking the user.
                        didResumeSync = false;
                    }
                    else if (isAutoSync)
                    {
                        // Auto-sync resumes silently, without asking the user.
                        didResumeSync = true;
                    }
                    else
                    {
                        // A manual request asks the user. Resource index 2 is the resume label and
                        // index 3 the start-over label, and the answer is matched against these
                        // exact strings.
                        var resumeText = Localization.GetText("Sync.ResumeDialog", 2);
                        var startOverText = Localization.GetText("Sync.ResumeDialog", 3);
                        // The dialog is awaited while the job lock is held, so other callers of
                        // the job lock wait until the user answers.
                        var res = await RaiseSyncAlertAsync(brain.Id, brain.UserId,
                            title: Localization.GetText("Sync.ResumeDialog", 0),
                            message: Localization.GetText("Sync.ResumeDialog", 1),
                            actions: new[] { resumeText, startOverText });

                        // Any other answer, such as a dismissed dialog, leaves the existing job
                        // untouched and returns.
                        if (res == resumeText)
                        {
                            didResumeSync = true;
                        }
                        else if (res == startOverText)
                        {
                            didResumeSync = false;
                        }
                        else
                        {
                            // Unrecognized response. Possibly cancel button. Don't resume and don't start over. Just stop.
                            return;
                        }
                    }

                    if (didResumeSync)
                    {
                        await ResumeSyncAsync(job);
                    }
                    else
                    {
                        await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, "Restarting");

                        // Consider it a new sync.
                        await RemoveJobAsync(job);

                        (newInsert, var newJob) = await clientSyncJobDataStore.TryInsertNewAsync(brain, brain.PredictedSyncJobType, isAutoSync, isLightSync);
                        // The old row was just removed, so insertion is expected to create a new
                        // job; otherwise this throws out of RequestSyncAsync.
                        if (!newInsert) throw new Exception("New sync job expected");
                        // Uses the running count taken before removal. The removed job was not
                        // running, so that count is still accurate.
                        if (syncJobsRunningCount >= MAX_CONCURRENT_SYNC_JOBS)
                        {
                            await UpdateJobStatusAsync(newJob, ClientSyncJobStatus.Pending, ClientSyncJobStatus.Undefined);
                            CancelledSyncs.TryRemove(newJob.BrainId);
                            GetOrCreateJobCancellationTokenSource(newJob.Id);
                            if (SyncWillStartAsync != null)
                                await SyncWillStartAsync(this, new SyncJobStartingOrEndingEventArgs(newJob));
                        }
                        else
                        {
                            await UpdateJobStatusAsync(newJob, ClientSyncJobStatus.Negotiating, ClientSyncJobStatus.Undefined);
                            await ExecuteAsync(NegotiateSyncAsync, newJob);
                        }
                    }
                }
                else if (!isAutoSync)
                {
                    // A new request never interrupts a running job; only manual duplicates are
                    // logged.
                    await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, "Additional sync request ignored. Sync already running.");
                }
            });
        }

        /// <summary>
        /// Maps the persisted status to the stage method that continues it. Pending, Finished,
        /// Failed and Undefined have no mapping, so those jobs are removed. When a stage exists,
        /// the undo stack is locked. The job is then either parked as Pending behind four running
        /// jobs, or re-saved and handed to ExecuteAsync.
        /// </summary>
        private async Task ResumeSyncAsync(ClientSyncJob job)
        {
            Func<ClientSyncJob, Task> actionAsync = null;
            if (job.Status == ClientSyncJobStatus.Negotiating)
                actionAsync = NegotiateSyncAsync;
            else if (job.Status == ClientSyncJobStatus.CreatingLocalDelta)
                actionAsync = CreateLocalDeltaAsync;
            else if (job.Status == ClientSyncJobStatus.UploadingLocalDelta)
                actionAsync = UploadLocalDeltaAsync;
            else if (job.Status == ClientSyncJobStatus.WaitingForRemoteDelta)
                actionAsync = WaitForRemoteDeltaAsync;
            else if (job.Status == ClientSyncJobStatus.DownloadingRemoteDelta)
                actionAsync = DownloadRemoteDeltaAsync;
            else if (job.Status == ClientSyncJobStatus.MergingLocally)
            {
                // The local merge needs both the local and the remote sync data directories. If
                // either is gone, the job is dropped so that a later request starts fresh.
                var localDirExists = syncDataStore.DirectoryExists(job.Id, SyncDataType.Local);
                var remoteDirExists = syncDataStore.DirectoryExists(job.Id, SyncDataType.Remote);
                if (!localDirExists || !remoteDirExists)
                {
                    await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Warn, job,
                        $"Cannot resume MergingLocally - sync data directories missing (Local: {localDirExists}, Remote: {remoteDirExists}). Removing job to allow fresh sync.");
                    await RemoveJobAsync(job);
                    return;
                }
                actionAsync = MergeLocalDataAsync;
            }
            else if (job.Status == ClientSyncJobStatus.WaitingForRemoteMerge)
                actionAsync = WaitForRemoteMergeAsync;
            else if (job.Status == ClientSyncJobStatus.CommittingSyncPoints)
                actionAsync = CommitSyncPointsAsync;
            else if (job.Status == ClientSyncJobStatus.Finalizing)
                actionAsync = FinalizeSyncAsync;

            if (actionAsync != null)
            {
                // Undo is locked for the brain from here on; FinishAndRemoveJobAsync unlocks it.
                undoRedoManager.LockUndoRedoStack(job.AccessContext);

                var runningJobs = await clientSyncJobDataStore.GetAllAsync();
                if (runningJobs.Count(j => j.IsRunning) >= MAX_CONCURRENT_SYNC_JOBS)
                {
                    // Parking records the current stage as PreviousStatus, and the pending loop
                    // restores it before calling back into this method.
                    await UpdateJobStatusAsync(job, ClientSyncJobStatus.Pending, job.Status);
                    CancelledSyncs.TryRemove(job.BrainId);
                    GetOrCreateJobCancellationTokenSource(job.Id);
                    if (SyncWillStartAsync != null)
                        await SyncWillStartAsync(this, new SyncJobStartingOrEndingEventArgs(job));
                }
                else
                {
                    await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Resuming ({job.Status})");

                    // Shows progress at the negotiating level regardless of stage; the stage
                    // method then replaces it with its own notification.
                    UpdateUserNotification(job,
                                           Localization.GetText("Sync.Resuming"),
                                           durationType: DurationType.Short,
                                           overallProgressIndicator: NotificationProgressIndicator.Determinate,
                                           overallProgress: INITIAL_PROGRESS_NEGOTIATING,
                                           subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                                           subProgress: -1);

                    // It's most important to set the current status, otherwise the updated time wouldn't change and the job would get resumed again.
                    await UpdateJobStatusAsync(job, job.Status, job.PreviousStatus);

                    await ExecuteAsync(actionAsync, job);
                }
            }
            else
            {
                // Statuses with no resumable step, such as Pending, Finished or Failed, are
                // removed rather than left to block welrelio.
                await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Warn, job, $"Cannot resume. Unexpected job status: {job.Status}. Removing job.");

                await RemoveJobAsync(job);
            }
        }

        /// <summary>
        /// Trips the job's token, creating one if needed so that a job not yet started is still
        /// marked, and records the brain as cancelled. Running stages notice at their next
        /// cancellation check, or through an OperationCanceledException handled in ExecuteAsync.
        /// The job row stays in the store.
        /// </summary>
        public void CancelSync(ClientSyncJob job)
        {
            GetOrCreateJobCancellationTokenSource(job.Id).Cancel();
            CancelledSyncs.TryAdd(job.BrainId);

            // Track exactly when user meta brain was cancelled in order to support resuming with a cooldown period (only user meta brain sync supports cooldown).
            if (UserMetaBrainHelper.IsUserMetaBrainId(job.BrainId, job.UserId))
                _userMetaBrainLastSyncCancelTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Enters maintenance mode by cancelling all running syncs.
        /// Returns true when all syncs have been successfully cancelled within timeout.
        /// </summary>
        public async Task<bool> EnterMaintenanceModeAsync()
        {
            logger.Info($"Entering maintenance mode - cancelling all running syncs");

            // Disable auto-sync first
            if (AutoSyncManager != null)
                AutoSyncManager.DisableAutoSync();
            else
                logger.Warn($"AutoSyncManager not set - auto-sync may continue during maintenance");

            // Set after auto-sync is disabled and before running jobs are cancelled, so new
            // requests are already refused while cancellation proceeds.
            _disableNewSyncRequests = true;

            // Get all running sync jobs
            var runningJobs = (await clientSyncJobDataStore.GetAllAsync()).Where(j => j.IsRunning).ToList();
            logger.Info($"Found {runningJobs.Count} running sync jobs to cancel");

            foreach (var job in runningJobs)
            {
                logger.Info($"Cancelling sync job {job.Id} for brain {job.BrainId}");
                CancelSync(job);
            }

            // Wait for up to 5 seconds
            int waitCount = 0;
            // Polls the store every 100 ms, up to 50 times (about five seconds plus read time),
            // until no job has the running flag set.
            while (waitCount < 50)
            {
                bool anyRunning = false;
                var currentJobs = await clientSyncJobDataStore.GetAllAsync();
                foreach (var job in currentJobs)
                {
                    if (job.IsRunning)
                    {
                        anyRunning = true;
                        break;
                    }
                }

                if (!anyRunning)
                {
                    logger.Info($"All sync jobs have been cancelled");
                    return true;
                }

                await Task.Delay(100);
                waitCount++;
            }

            logger.Warn($"Timeout waiting for sync jobs to cancel");
            return false;
        }

        /// <summary>
        /// Exits maintenance mode by re-enabling sync operations.
        /// </summary>
        public void ExitMaintenanceMode()
        {
            logger.Info($"Exiting maintenance mode - re-enabling sync requests");
            _disableNewSyncRequests = false;

            // Re-enable auto-sync
            if (AutoSyncManager != null)
                AutoSyncManager.EnableAutoSync();
            else
                logger.Warn($"AutoSyncManager not set - auto-sync state unchanged");
        }

        /// <summary>
        /// Delegates to the negotiator without creating a job or taking the job lock.
        /// </summary>
        public async Task<ClientPreSyncStatus> GetClientPreSyncStatusAsync(ExtendedBrainInfo brain)
        {
            return await syncNegotiator.GetClientPreSyncStatusAsync(brain);
        }

        /// <summary>
        /// Marks the job as running, clears its brain's cancel mark and raises SyncWillStartAsync.
        /// It then runs the stage on the thread pool without awaiting it, so the caller, which
        /// usually holds the job lock, returns at once.
        /// </summary>
        private async Task ExecuteAsync(Func<ClientSyncJob, Task> operationAsync, ClientSyncJob job)
        {
            // A job already flagged as running skips these steps and the event.
            if (!job.IsRunning)
            {
                await clientSyncJobDataStore.UpdateRunningAsync(job, true);
                CancelledSyncs.TryRemove(job.BrainId);
                if (SyncWillStartAsync != null)
                    await SyncWillStartAsync(this, new SyncJobStartingOrEndingEventArgs(job));
            }

            // Suppressing flow keeps the caller's ExecutionContext out of the background work.
            // That includes async-local state such as the reentrant semaphore's ownership
            // tracking, so the stages' own _jobLock calls wait for the lock like any other caller.
            using (var _ = ExecutionContext.SuppressFlow())
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await operationAsync(job);
                    }
                    catch (OperationCanceledException) when (!_cancellationTokens.ContainsKey(job.Id) || _cancellationTokens[job.Id].IsCancellationRequested)
                    {
                        // The filter treats a cancellation exception as a user cancel only when
                        // the job's token is gone or tripped. Any other OperationCanceledException
                        // falls through to the generic failure handler.
                        await CancelJobAsync(job);
                    }
                    catch (NotEnoughStorageAvailableException notEnoughStorageAvailableException)
                    {
                        // Reports the shortfall in megabytes with one decimal; for example, a
                        // bytesNeeded of 2,500,000 is shown as 2.5 MB.
                        await FailJobAsync(job, $"Exception: {notEnoughStorageAvailableException}", Localization.GetText("Import.ErrorNotEnoughSpace", $"{notEnoughStorageAvailableException.bytesNeeded / 1000000f:N1} MB"), notEnoughStorageAvailableException, true);
                    }
                    catch (Exception e)
                    {
                        // Any other exception fails the job with the generic dialog text and
                        // raises the failure count. Because the exception is passed along, the
                        // alert offers an error report.
                        await FailJobAsync(job, $"Exception: {e}", userErrorMessage: Localization.GetText("Sync.ErrorDialog", 1), e, true);
                    }
                }).EnableExceptionLogging();
            }
        }

        /// <summary>
        /// This keeps the job status in memory and the database synchronized. DO NOT modify the jobs status outside this method or
        /// use the notification's subProgressIndicator/subProgress incorrectly, as this typically leads to undefined behavior.
        /// </summary>
        private async Task UpdateJobStatusAsync(ClientSyncJob job, ClientSyncJobStatus status, ClientSyncJobStatus previousStatus)
        {
            // Serves only as an initial value; the switch below assigns a value for every valid
            // status.
            var overallProgress = INITIAL_PROGRESS_PENDING;

            switch (status)
            {
                case ClientSyncJobStatus.Pending:
                    overallProgress = INITIAL_PROGRESS_PENDING;
                    break;
                case ClientSyncJobStatus.Negotiating:
                    overallProgress = INITIAL_PROGRESS_NEGOTIATING;
                    break;
                case ClientSyncJobStatus.CreatingLocalDelta:
                    overallProgress = INITIAL_PROGRESS_LOCAL_DELTA;
                    break;
                case ClientSyncJobStatus.UploadingLocalDelta:
                    overallProgress = INITIAL_PROGRESS_UPLOAD;
                    break;
                case ClientSyncJobStatus.WaitingForRemoteDelta:
                    overallProgress = INITIAL_PROGRESS_WAIT_REMOTE_DELTA;
                    break;
                case ClientSyncJobStatus.DownloadingRemoteDelta:
                    overallProgress = INITIAL_PROGRESS_DOWNLOAD;
                    break;
                case ClientSyncJobStatus.MergingLocally:
                    overallProgress = INITIAL_PROGRESS_LOCAL_MERGE;
                    break;
                case ClientSyncJobStatus.WaitingForRemoteMerge:
                    overallProgress = INITIAL_PROGRESS_WAIT_REMOTE_MERGE;
                    break;
                case ClientSyncJobStatus.CommittingSyncPoints:
                    overallProgress = INITIAL_PROGRESS_COMMIT;
                    break;
                case ClientSyncJobStatus.Finalizing:
                    overallProgress = INITIAL_PROGRESS_FINALIZING;
                    break;
                case ClientSyncJobStatus.Finished:
                    overallProgress = INITIAL_PROGRESS_FINISHED;
                    break;
                case ClientSyncJobStatus.Failed:
                    overallProgress = INITIAL_PROGRESS_FAILED;
                    break;
                default:
                    // Undefined and any unlisted status throw before anything is persisted.
                    throw new Exception($"Unexpected status: {status}");
            }

            // Persists first, then logs and raises the event. The event always carries an
            // indeterminate sub-progress of -1; detailed progress comes from
            // UpdateUserNotification.
            await clientSyncJobDataStore.UpdateJobStatusAsync(job, status, previousStatus);
            await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"STATUS » {status}. PREVIOUS » {previousStatus}");
            JobStatusChanged?.Invoke(this, new SyncJobStatusEventArgs(job.Id, job.BrainId, status, previousStatus, overallProgress, NotificationProgressIndicator.Indeterminate, -1, job.JobType, job.IsAutoSync));
            // Queuing a job wakes the pending loop at once instead of leaving it until the
            // 30-second poll.
            if (status == ClientSyncJobStatus.Pending)
                SignalPendingJobLoop();
        }

        /// <summary>
        /// This also sets the Notification.Id to the jobId. Since this happens before the job is erased
        /// it automatically resolves any outstanding Notifications.
        /// </summary>
        private void UpdateUserNotification(ClientSyncJob job, string message, DurationType durationType,
            NotificationProgressIndicator overallProgressIndicator, double overallProgress,
            NotificationProgressIndicator subProgressIndicator, double subProgress)
        {
            // Auto-sync jobs with no EntityQuery get neither the status event nor a notification;
            // manual jobs always get both.
            if (job.IsAutoSync && job.EntityQuery == null)
                return;

            JobStatusChanged?.Invoke(this, new SyncJobStatusEventArgs(job.Id, job.BrainId, job.Status, job.PreviousStatus, overallProgress, subProgressIndicator, subProgress, job.JobType, job.IsAutoSync, message));

            var notification = Notification.CreateBrainNotification(message, job.BrainId, job.UserId, durationType, overallProgressIndicator);
            // Every notification for a job carries the job id, so the notification manager can
            // treat them as one stream.
            notification.Id = job.Id;
            notification.Progress = overallProgress;
            notification.SubProgressIndicator = subProgressIndicator;
            notification.SubProgress = subProgress;
            notificationManager.BroadcastNotification(notification);
            // The network indicator is on only while the job's status is uploading or downloading,
            // and is switched off for every other status.
            var shouldShowNetworkIndicator = job.Status == ClientSyncJobStatus.DownloadingRemoteDelta || job.Status == ClientSyncJobStatus.UploadingLocalDelta;
            notificationManager.SetShouldShowNetworkIndicatorForId(job.Id, shouldShowNetworkIndicator);
        }

        /// <summary>
        /// Returns the job's token source, creating and storing one on first use. Entries are
        /// removed when a job is cancelled or removed.
        /// </summary>
        private CancellationTokenSource GetOrCreateJobCancellationTokenSource(Guid jobId)
        {
            if (!_cancellationTokens.TryGetValue(jobId, out CancellationTokenSource tokenSource))
            {
                tokenSource = new CancellationTokenSource();
                _cancellationTokens.TryAdd(jobId, tokenSource);
            }

            return tokenSource;
        }

        /// <summary>
        /// This doesn't CANCEL the job, but checks to see if cancellation has been requested
        /// and if so it calls CancelJobAsync.
        /// </summary>
        /// <returns>Returns true if the job is cancelled.</returns>
        private async Task<bool> CheckForCancellationAsync(ClientSyncJob job, CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource.IsCancellationRequested)
            {
                await CancelJobAsync(job);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the running flag and drops the token, but keeps the job row and its status. A
        /// later request therefore finds a stopped job and resumes it, restarts it, or asks the
        /// user. Subscribers receive SyncEnded with IsCancelled set.
        /// </summary>
        private async Task CancelJobAsync(ClientSyncJob job)
        {
            await clientSyncJobDataStore.UpdateRunningAsync(job, false);
            _cancellationTokens.Remove(job.Id, out _);
            SyncEnded?.Invoke(this, new SyncJobStartingOrEndingEventArgs(job) { IsCancelled = true });
        }

        /// <summary>
        /// Ends a job as Failed and decides whether, and how, to tell the user. The job is
        /// finished, removed and its data deleted before any alert, so an open failure dialog does
        /// not hold a job slot. The alert is then filtered by recent activation, by repeated
        /// auto-sync errors and by the user meta brain.
        /// </summary>
        private async Task FailJobAsync(ClientSyncJob job, string logErrorMessage, string userErrorMessage, Exception ex, bool shouldIncreaseConsecutiveErrorCount)
        {
            await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Job failed — {logErrorMessage}");

            try
            {
                var isPredictedSyncJobTypeReceive = job.PredictedSyncJobType == SyncJobType.ClientDownload;
                if (shouldIncreaseConsecutiveErrorCount)
                {
                    // The consecutive failure count is not raised for the user meta brain or for
                    // jobs predicted to be downloads. Errors while updating the count are only
                    // logged.
                    if (!job.AccessContext.IsUserMetaBrain && !isPredictedSyncJobTypeReceive)
                    {
                        await clientLogic.ModifyClientBrainAsync(job.AccessContext, (ClientBrain b) =>
                        {
                            b.ConsecutiveSyncFailureCount++;
                            return Task.CompletedTask;
                        });
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error($"Failed to increment consecutive sync failure count. \nException: {e}");
            }

            await FinishAndRemoveJobAsync(job, isSuccess: false);

            // Posted after removal, so the final message for this job id says the sync failed.
            UpdateUserNotification(job,
                message: Localization.GetText("Sync.Failed"),
                durationType: DurationType.Long,
                overallProgressIndicator: NotificationProgressIndicator.None,
                overallProgress: -1,
                subProgressIndicator: NotificationProgressIndicator.None,
                subProgress: -1);

            await TryDeleteWorkingDirectoryAsync(job);

            var errorMessageTimeDifference = Localization.GetText("Sync.Error.TimeDifference");
            var errorMessageTimeDifferenceShort = Localization.GetText("Sync.Error.TimeDifferenceShort");
            var isErrorMessageTimeDifference = userErrorMessage == errorMessageTimeDifference || userErrorMessage == errorMessageTimeDifferenceShort;

            // StartRunningTime is nullable. When it is null, the difference is null and falls back
            // to zero, which lies inside the window, so the alert is skipped.
            var timeSinceBackgrounding = (DateTime.UtcNow - coreSettings.StartRunningTime) ?? TimeSpan.Zero;
            if (timeSinceBackgrounding < _timeToIgnoreErrorsAfterAppActivation)
            {
                await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Skipping notification of failure. Just came out of background {timeSinceBackgrounding.TotalSeconds:n1} seconds ago. Error: {userErrorMessage}");
                return;
            }

            if (job.IsAutoSync)
            {
                // Auto-sync always hides time-difference errors, and also hides any error
                // identical to the last one recorded for this job key. For example, two auto-syncs
                // that fail with the same message produce only one alert.
                if (isErrorMessageTimeDifference || (autoSyncErrors.ContainsKey(job.JobKey) && autoSyncErrors[job.JobKey] == userErrorMessage))
                {
                    await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Skipping notification of failure. Auto sync error. Error: {userErrorMessage}");
                    return;
                }
            }

            if (UserMetaBrainHelper.IsUserMetaBrainId(job.BrainId, job.UserId))
            {
                await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Skipping notification of failure. User meta brain. Error: {userErrorMessage}");
                return;
            }

            // Recorded for manual and auto jobs alike, although only auto jobs consult it.
            autoSyncErrors[job.JobKey] = userErrorMessage;

            // Light syncs replace the failed notification with an empty message before the alert
            // is shown.
            if (job.IsLightSync)
            {
                UpdateUserNotification(job,
                    message: "",
                    durationType: DurationType.Medium,
                    overallProgressIndicator: NotificationProgressIndicator.None,
                    overallProgress: -1,
                    subProgressIndicator: NotificationProgressIndicator.None,
                    subProgress: -1);
            }

            // Mark job ID in order to avoid presenting further errors to user regarding sync happening in the background.
            lock (presentedErrorsLockObject)
            {
                // While this key is present, RequestSyncAsync skips new syncs for the brain; the
                // finally block removes it once the alert is answered.
                presentedErrorJobKeys.Add(job.JobKey);
            }

            try
            {
                // The branch is chosen first by whether an exception exists, then by comparing the
                // user message with localized texts. For example, invalid export paths arrive with
                // a null exception and the invalid-paths text, so the alert offers a scan.
                if (ex != null)
                {
                    var message = userErrorMessage + Environment.NewLine + Environment.NewLine + Localization.GetText("Sync.SendErrorReport");
                    var sendButton = Localization.GetText("Button.Send");
                    if (await RaiseSyncAlertAsync(job, Localization.GetText("Sync.ErrorDialog"), message, sendButton, Localization.GetText("Button.Cancel")) == sendButton)
                    {
                        await clientSyncLogic.SubmitSyncErrorReportAsync(job, ex.ToString());
                    }
                }
                else if (userErrorMessage == Localization.GetText("Sync.Error.InvalidPaths") && onDataIntegrityScanNeeded != null)
                {
                    var doScan = Localization.GetText("Button.RunScan");
                    if (await RaiseSyncAlertAsync(job, Localization.GetText("Sync.ErrorDialog"), userErrorMessage, doScan, Localization.GetText("Button.Cancel")) == doScan)
                    {
                        onDataIntegrityScanNeeded(job.BrainId);
                    }
                }
                else if (userErrorMessage == Localization.GetText("Sync.Error.InternalPathTooLong") && onAttachmentPathsToTrimNeeded != null)
                {
                    var open = Localization.GetText("Button.OpenReport");
                    if (await RaiseSyncAlertAsync(job, Localization.GetText("Sync.ErrorDialog"), userErrorMessage, open, Localization.GetText("Button.Cancel")) == open)
                    {
                        onAttachmentPathsToTrimNeeded(job.BrainId);
                    }
                }
                else
                {
                    await RaiseSyncAlertAsync(job, Localization.GetText("Sync.ErrorDialog"), userErrorMessage, Localization.GetText("Button.OK"));
                }
            }
            finally
            {
                lock (presentedErrorsLockObject)
                {
                    presentedErrorJobKeys.Remove(job.JobKey);
                }
            }
        }

        /// <summary>
        /// This method serves as the notification broker since event subscribers live in the presentation layer, such as AppShellView.cs.
        /// </summary>
        private Task<string> RaiseSyncAlertAsync(ClientSyncJob job, string title, string message, params string[] actions)
        {
            return RaiseSyncAlertAsync(job.BrainId, job.UserId, title, message, actions);
        }

        /// <summary>
        /// With a subscriber, the returned task completes only when the subscriber sets
        /// ResultSource, so callers wait for the user's choice. Without one, the notification
        /// manager's alert is used with the client id.
        /// </summary>
        private async Task<string> RaiseSyncAlertAsync(Guid brainId, Guid userId, string title, string message, params string[] actions)
        {
            // Copied to a local so that an unsubscribe between the check and the call cannot lead
            // to a null invocation.
            var e = SyncAlertRequested;
            if (e != null)
            {
                var args = new SyncAlertRequestedEventArgs(brainId, userId, title, message, actions);
                e(this, args);
                return await args.ResultSource.Task;
            }
            else
            {
                // This fall-back alert probably won't show up on mobile and will simply fire and forget.
                // Which is probably fine as long as we don't depend on the user responding (OK or Cancel) to this alert.
                return await notificationManager.RaiseAlertAsync(_clientId, title, message, actions);
            }
        }

        /// <summary>
        /// Reached only when a stage uses up MAX_RETRY_COUNT attempts. The job fails with the
        /// generic message, no error-report offer and no increase of the failure count.
        /// </summary>
        private async Task FailJobTooManyRetriesAsync(ClientSyncJob job)
        {
            // We should never arrive here
            await FailJobAsync(job, "Too many retries", userErrorMessage: Localization.GetText("Sync.Error.Generic"), null, false);
        }

        /// <summary>
        /// Returns true if we should retry
        /// False implies failed job.
        /// Caller should always check if cancelled before initiating a retry.
        /// </summary>
        private async Task<bool> HandleRetryAsync<T>(ClientSyncJob job, Response<T> response, int attemptNumber) where T : Response<T>, new()
        {
            // Uses the single error text, or an empty string when there is none. SingleOrDefault
            // throws if the response carries more than one error.
            var singleOrDefault = response.Errors.SingleOrDefault();
            var defaultError = singleOrDefault != null ? singleOrDefault : "";
            if (response.Failed)
            {
                // The backoff is 2^attempt seconds, capped at 32, plus 0 to 799 ms of jitter.
                // Attempt 1 waits about 2 s, attempt 3 about 8 s, and attempts 5 and 6 both about
                // 32 s.
                int delaySeconds = (int)Math.Pow(2, attemptNumber);
                // cap delay to 32 seconds
                delaySeconds = Math.Min(delaySeconds, MAX_RETRY_DELAY_SECONDS);
                var jitterMs = random.Next(0, 800);
                var retryDelay = TimeSpan.FromMilliseconds((delaySeconds * 1000) + jitterMs);
                await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"An error occurred: {defaultError} — Will retry in {retryDelay.TotalSeconds:0.00} seconds.");
                // The delay blocks the thread it runs on. A cancel during the delay is noticed at
                // the stage's next check, after the sleep ends.
                Thread.Sleep(retryDelay);
                return true;
            }


            // A response that is not retryable fails the job. Its error text is shown to the user,
            // or the generic text when that is empty.
            var userError = defaultError != null && defaultError.Length > 0 ? defaultError : Localization.GetText("Sync.Error.Generic");
            var logErrorMessage = defaultError;
            var shouldIncreaseConsecutiveErrorCount = false;
            // Only negotiation responses can raise the failure count or supply a separate log
            // message.
            if (response is SyncNegotiationResponse syncNegotiationResponse)
            {
                shouldIncreaseConsecutiveErrorCount = syncNegotiationResponse.ShouldIncreaseConsecutiveErrorCount;
                if (!string.IsNullOrEmpty(syncNegotiationResponse.LogErrorMessage))
                {
                    logErrorMessage = syncNegotiationResponse.LogErrorMessage;
                }
            }

            // No exception is passed, so the user gets a plain alert without an error-report
            // offer, unless the text matches one of the special cases.
            await FailJobAsync(job, logErrorMessage, userError, null, shouldIncreaseConsecutiveErrorCount);
            return false;
        }

        /// <summary>
        /// The first stage clears and locks the undo stack, then asks the server what to do,
        /// retrying transient failures. If there are changes, it saves the negotiated job details
        /// and chains on. Upload and delta jobs go to creating a local delta, and downloads go to
        /// waiting for the server's delta. If there are no changes, it finishes the job as
        /// successful.
        /// </summary>
        private async Task NegotiateSyncAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            // Locked before any server work, so no local undo or redo can change the brain during
            // the sync.
            undoRedoManager.LockUndoRedoStack(job.AccessContext);
            // The undo history is discarded, so edits made before the sync cannot be undone
            // afterwards.
            undoRedoManager.ClearStack(job.AccessContext);

            UpdateUserNotification(job,
                Localization.GetText("Sync.Initializing"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_NEGOTIATING,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            int attemptNumber = 1;

            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                // The chain below branches on job.JobType as saved from this response, not on the
                // predicted type.
                var response = await syncNegotiator.NegotiateAsync(job);

                if (response.IsSuccess())
                {
                    if (response.ChangesExist)
                    {
                        // Saved under the job lock so that the job type, EntityQuery and related
                        // fields are stored before the stage chain reads them. The token aborts
                        // the wait if the job is cancelled.
                        await _jobLock.ExecuteAsync(async () =>
                        {
                            await clientSyncJobDataStore.UpdateFromNegotiationResponseAsync(job, response);
                        }, cancellationTokenSource.Token);

                        await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Access type: {job.AccessContext.AccessType}");
                        await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Sync type: {job.JobType}");
                        // Invariant formatting keeps the logged timestamps independent of the
                        // current culture.
                        await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job,
                            FormattableString.Invariant($"Window Open: {job.EntityQuery.WindowOpenDateTime:yyyy-MM-dd HH:mm:ss.fff}, Window Close: {job.EntityQuery.WindowCloseDateTime:yyyy-MM-dd HH:mm:ss.fff}, Common SyncPoint: {job.EntityQuery.CommonSyncPointId}, Additional Common SyncPoints: {string.Join(", ", job.EntityQuery.AdditionalCommonSyncPointIds)}"));

                        // Chain down to the next operation.
                        if (job.JobType == SyncJobType.ClientUpload || job.JobType == SyncJobType.Delta) // Where there is a local delta.
                        {
                            // Each transition saves the next status before calling that stage, so
                            // a crash resumes there.
                            await _jobLock.ExecuteAsync(async () =>
                            {
                                await UpdateJobStatusAsync(job, ClientSyncJobStatus.CreatingLocalDelta, job.Status);
                            }, cancellationTokenSource.Token);

                            await CreateLocalDeltaAsync(job);
                        }
                        else if (job.JobType == SyncJobType.ClientDownload)
                        {
                            await _jobLock.ExecuteAsync(async () =>
                            {
                                await UpdateJobStatusAsync(job, ClientSyncJobStatus.WaitingForRemoteDelta, job.Status);
                            }, cancellationTokenSource.Token);

                            await WaitForRemoteDeltaAsync(job);
                        }
                    }
                    else // No changes to sync
                    {
                        await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"No changes to sync");

                        await FinishAndRemoveJobAsync(job, true);

                        // Display a brief message so that the user knows we Didn't frozen.
                        UpdateUserNotification(job,
                            message: Localization.GetText("Sync.NoChanges"),
                            durationType: DurationType.Long,
                            overallProgressIndicator: NotificationProgressIndicator.None,
                            overallProgress: -1,
                            subProgressIndicator: NotificationProgressIndicator.None,
                            subProgress: -1);

                        brainDataManager.SetLastSuccessfulSyncTime(job.AccessContext);

                        // A successful run clears the remembered error, so a later identical
                        // auto-sync failure alerts again.
                        if (autoSyncErrors.ContainsKey(job.JobKey))
                        {
                            autoSyncErrors.Remove(job.JobKey);
                        }
                    }
                    return;
                }

                // A transient failure sleeps inside HandleRetryAsync and the loop continues. A
                // final error has already failed the job, so the method just returns.
                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        /// <summary>
        /// Creates a local client delta that can be shared with the server.
        /// </summary>
        private async Task CreateLocalDeltaAsync(ClientSyncJob job)
        {
            CancellationTokenSource cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            UpdateUserNotification(job,
                Localization.GetText("Sync.PreparingLocalData"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_LOCAL_DELTA,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            var throttleStopwatch = Stopwatch.StartNew();
            // The export reports progress from 0 to 100, which is mapped onto the 5 to 20 band;
            // for example, 40 gives 5 + 0.4 × 15 = 11. Updates are throttled to one per 500 ms, so
            // callbacks in the first half second are dropped.
            var exportResult = await syncLogic.ProcessClientOutgoingAsync(job, (message, exportProgress) =>
            {
                if (throttleStopwatch.ElapsedMilliseconds >= 500)
                {
                    throttleStopwatch.Restart();
                    double overallProgress = INITIAL_PROGRESS_LOCAL_DELTA + (double)exportProgress / 100 * (INITIAL_PROGRESS_UPLOAD - INITIAL_PROGRESS_LOCAL_DELTA);
                    UpdateUserNotification(job, message, DurationType.Short, NotificationProgressIndicator.Determinate, overallProgress, NotificationProgressIndicator.Indeterminate, -1);
                }
            });

            // Invalid paths and overly long internal paths both submit an error report and fail
            // without an exception. FailJobAsync then offers a scan or the trim report instead of
            // a send-report prompt.
            if (exportResult.ContainsInvalidInternalPaths)
            {
                var logMessage = string.IsNullOrEmpty(exportResult.InvalidInternalPathsLogDetails)
                    ? "Export contains invalid paths."
                    : "Export contains invalid paths. " + exportResult.InvalidInternalPathsLogDetails;
                await clientSyncLogic.SubmitSyncErrorReportAsync(job, logMessage);
                await FailJobAsync(job, logMessage, Localization.GetText("Sync.Error.InvalidPaths"), null, true);
                return;
            }
            if (exportResult.ContainsLongInternalPath)
            {
                var logMessage = "Export contains long paths.";
                await clientSyncLogic.SubmitSyncErrorReportAsync(job, logMessage);
                await FailJobAsync(job, logMessage, Localization.GetText("Sync.Error.InternalPathTooLong"), null, true);
                return;
            }

            await _jobLock.ExecuteAsync(async () =>
            {
                await UpdateJobStatusAsync(job, ClientSyncJobStatus.UploadingLocalDelta, job.Status);
            }, cancellationTokenSource.Token);

            await UploadLocalDeltaAsync(job);
        }

        /// <summary>
        /// Uploads the local client delta to the server for a shared change.
        /// </summary>
        private async Task UploadLocalDeltaAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            // Size of the delta file written by the export stage, used as the denominator for
            // upload progress.
            var totalBytes = await syncDataStore.GetLengthAsync(job.Id, SyncDataType.Root, "local.brz");

            // Starts from the bytes already uploaded, so a resumed upload shows partial progress;
            // for example, 3,000,000 of 12,000,000 bytes gives 25.
            UpdateUserNotification(job,
                Localization.GetText("Sync.Uploading"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_UPLOAD,
                subProgressIndicator: NotificationProgressIndicator.Determinate,
                subProgress: (double)job.BytesUploaded / totalBytes * 100);

            var attemptNumber = 1;
            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                // Passes job.BytesUploaded as the starting offset, so each retry or resume
                // continues from the last persisted byte count rather than from zero.
                var response = await clientSyncLogic.UploadDeltaFileToServerAsync(job, job.BytesUploaded, async (totalBytesTransferred) =>
                {
                    await _jobLock.ExecuteAsync(async () =>
                    {
                        // The callback persists the transferred total under the job lock before
                        // updating the notification, which reads job.BytesUploaded.
                        await clientSyncJobDataStore.UpdateBytesUploadedAsync(job, totalBytesTransferred);
                        await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Uploaded {totalBytesTransferred:#,0} of {totalBytes:#,0} bytes");
                    }, cancellationTokenSource.Token);

                    UpdateUserNotification(job,
                        Localization.GetText("Sync.Uploading"),
                        durationType: DurationType.Short,
                        overallProgressIndicator: NotificationProgressIndicator.Determinate,
                        overallProgress: INITIAL_PROGRESS_UPLOAD,
                        subProgressIndicator: NotificationProgressIndicator.Determinate,
                        subProgress: (double)job.BytesUploaded / totalBytes * 100);
                }, cancellationTokenSource);

                // Also checked after the call, so a cancel during the transfer wins over a
                // response that arrived anyway.
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                if (response.IsSuccess())
                {
                    // Delta jobs continue to the server's delta, while ClientUpload jobs only wait
                    // for the server to commit.
                    if (job.JobType == SyncJobType.Delta)
                    {
                        await _jobLock.ExecuteAsync(async () =>
                        {
                            await UpdateJobStatusAsync(job, ClientSyncJobStatus.WaitingForRemoteDelta, job.Status);
                        }, cancellationTokenSource.Token);

                        await WaitForRemoteDeltaAsync(job);
                    }
                    else if (job.JobType == SyncJobType.ClientUpload)
                    {
                        await _jobLock.ExecuteAsync(async () =>
                        {
                            await UpdateJobStatusAsync(job, ClientSyncJobStatus.WaitingForRemoteMerge, job.Status);
                        }, cancellationTokenSource.Token);

                        await WaitForRemoteMergeAsync(job);
                    }

                    return;
                }

                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        /// <summary>
        /// Waits remotely until the delta is ready to be downloaded.
        /// This can follow an upload, and/or may follow the server's negotiation, when the server has a delta.
        /// </summary>
        private async Task WaitForRemoteDeltaAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            UpdateUserNotification(job,
                Localization.GetText("Sync.PreparingRemoteData"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_WAIT_REMOTE_DELTA,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            int attemptNumber = 1;

            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                // The response item is the compressed length of the remote delta. It is stored
                // before the download, so resumes and progress can use it.
                var response = await clientSyncLogic.WaitForRemoteDeltaAsync(job, cancellationTokenSource);

                if (response.IsSuccess()) // Breaking point
                {
                    // Free space is checked before switching to the download stage;
                    // IsDiskSpaceSufficient defines the required amounts.
                    if (IsDiskSpaceSufficient(job))
                    {
                        await _jobLock.ExecuteAsync(async () =>
                        {
                            await clientSyncJobDataStore.UpdateRemoteDeltaCompressedLengthAsync(job, response.Item);
                            await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Remote delta compressed length set to {response.Item:#,0}");
                            await UpdateJobStatusAsync(job, ClientSyncJobStatus.DownloadingRemoteDelta, job.Status);
                        }, cancellationTokenSource.Token);

                        await DownloadRemoteDeltaAsync(job);
                    }
                    else
                    {
                        // Insufficient space on disk. Inform user by notification and cancel download.
                        logger.Warn($"Unable to Download Brain: Insufficient storage space on disk. Job: {job.Id} Brain: {job.BrainId}");

                        // The alert is awaited before the job is finished, so the job stays
                        // running until the user dismisses it. The job then ends as Failed without
                        // going through FailJobAsync, so there is no failure count and no error
                        // alert.
                        await RaiseSyncAlertAsync(job, Localization.GetText("Message.BrainIsBeingRetrieved"), Localization.GetText("Message.InsufficientSpace"));
                        await FinishAndRemoveJobAsync(job, false);

                        UpdateUserNotification(job,
                           message: "",
                           durationType: DurationType.Long,
                           overallProgressIndicator: NotificationProgressIndicator.None,
                           overallProgress: -1,
                           subProgressIndicator: NotificationProgressIndicator.None,
                           subProgress: -1);
                    }

                    return;
                }

                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        /// <summary>
        /// Downloads the remote delta from the server.
        /// This can follow a WaitForRemoteDeltaAsync.
        /// </summary>
        private async Task DownloadRemoteDeltaAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            // Sub-progress is the bytes downloaded divided by the compressed length stored by the
            // previous stage.
            UpdateUserNotification(job,
                Localization.GetText("Sync.Downloading"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_DOWNLOAD,
                subProgressIndicator: NotificationProgressIndicator.Determinate,
                subProgress: (double)job.BytesDownloaded / job.RemoteDeltaCompressedLength * 100);

            int attemptNumber = 1;

            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                // Resumes from the persisted count of downloaded bytes rather than from zero.
                var response = await clientSyncLogic.DownloadDeltaFileFromServerAsync(job, job.BytesDownloaded, async (totalBytesTransferred) =>
                {
                    await _jobLock.ExecuteAsync(async () =>
                    {
                        await clientSyncJobDataStore.UpdateBytesDownloadedAsync(job, totalBytesTransferred);
                    }, cancellationTokenSource.Token);
                    // Unlike the upload callback, this one logs outside the job lock.
                    await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Info, job, $"Downloaded {totalBytesTransferred:#,0} of {job.RemoteDeltaCompressedLength:#,0} bytes");
                    UpdateUserNotification(job,
                        Localization.GetText("Sync.Downloading"),
                        durationType: DurationType.Short,
                        overallProgressIndicator: NotificationProgressIndicator.Determinate,
                        overallProgress: INITIAL_PROGRESS_DOWNLOAD,
                        subProgressIndicator: NotificationProgressIndicator.Determinate,
                        subProgress: (double)job.BytesDownloaded / job.RemoteDeltaCompressedLength * 100);
                }, cancellationTokenSource);

                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                if (response.IsSuccess())
                {
                    await _jobLock.ExecuteAsync(async () =>
                    {
                        await UpdateJobStatusAsync(job, ClientSyncJobStatus.MergingLocally, job.Status);
                    }, cancellationTokenSource.Token);

                    await MergeLocalDataAsync(job);

                    return;
                }

                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        /// <summary>
        /// Waits remotely for a confirmation that the database has been committed on the server.
        /// This can follow an upload, and/or may follow the server's negotiation, when the server has a delta.
        /// </summary>
        private async Task WaitForRemoteMergeAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            UpdateUserNotification(job,
                Localization.GetText("Sync.ProcessingDataRemotely"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_WAIT_REMOTE_MERGE,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            int attemptNumber = 1;

            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                // Waits for the server's acknowledgement. This stage follows the upload of a
                // ClientUpload job, or the local merge of any other job.
                var response = await clientSyncLogic.WaitForRemoteAckAsync(job, cancellationTokenSource);

                if (response.IsSuccess()) // Breaking point
                {
                    await _jobLock.ExecuteAsync(async () =>
                    {
                        await UpdateJobStatusAsync(job, ClientSyncJobStatus.CommittingSyncPoints, job.Status);
                    }, cancellationTokenSource.Token);

                    await CommitSyncPointsAsync(job);

                    return;
                }


                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        private async Task MergeLocalDataAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            // At this point we know that the server was updated and that the client needs to update their local brain.

            UpdateUserNotification(job,
                Localization.GetText("Sync.ProcessingDataLocally"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_LOCAL_MERGE,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            // Only perform the batch inserts for remote data, but DO track and apply changes if there is local data for conflict resolution.
            // Local data is kept separate until the final merge keeping log clear of false conflicts between local and remote.
            // Non-main brain local changes, such as when thought coaching edits instructions, should be applied before remote changes.
            var hasNonMainBrainLocalData = job.AccessContext.AccessType == AccessType.Temp || job.AccessContext.AccessType == AccessType.UserMeta;
            // Delta jobs carry local data into the merge only for Temp or UserMeta access types.
            // For example, a Delta on a Temp context gives hasLocalData true, while a Delta on any
            // other type gives false.
            var hasUpdateFromNonMainBrain = job.JobType == SyncJobType.Delta && hasNonMainBrainLocalData;
            var hasLocalData = job.JobType == SyncJobType.ClientUpload || hasUpdateFromNonMainBrain;
            // An evictor is created only for Delta jobs, to collect changes for the UI; for other
            // types it stays null.
            var evictor = job.JobType == SyncJobType.Delta ? Evictor.Create(job.BrainId, job.UserId) : default;

            // First time inserting. Create database and register welrelio.
            if (job.JobType == SyncJobType.ClientDownload)
            {
                // Do not create a new local brain for the user's personal meta brain.
                if (!job.AccessContext.IsUserMetaBrain)
                {
                    // A ClientDownload creates the local brain before the import, except for the
                    // user meta brain.
                    await clientLogic.InitializeNewBrainBeforeImportAsync(job);
                    await dataExchangeLogger.LogAsync(Core.Model.LogLevel.Debug, job, $"Inserted New Brain");
                }
            }

            // Imports the remote data, passing whether local changes must be tracked for conflict
            // resolution and, for Delta jobs, the evictor.
            await syncLogic.ProcessIncomingAsync(job, hasLocalData, false, evictor);

            // Correct possible file desynchronization.
            if (job.JobType == SyncJobType.Delta)
            {
                var brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(job.AccessContext);

                // Get the attachments this sync brought in and check first,
                // by image manager, comparing attachment file length with actual file.
                // Ignore text attachments.
                using (var reader = await syncDataStore.GetReaderAsync(job.Id, SyncDataType.Processed, "attachments.json"))
                {
                    // Reads attachments from the processed attachments.json. The cancellation
                    // token makes the enumeration throw on cancel, which ExecuteAsync treats as a
                    // user cancel.
                    await foreach (var entity in JsonFileEntityStore.ReadEntitiesAsync<PreProcessedEntity<Attachment>>(reader).WithCancellation(cancellationTokenSource.Token))
                    {
                        if (await CheckForCancellationAsync(job, cancellationTokenSource))
                            return;

                        var attachment = entity.Entity;
                        // Only image and screenshot attachments have cached images to drop; other
                        // types are skipped.
                        if (attachment.Type == AttachmentType.Image || attachment.Type == AttachmentType.Screenshot)
                        {
                            // Attachment is image: force clean reload of it from disk.
                            var imageFilePath = brainFilePathResolver.ResolveFullAttachmentLocation(attachment);
                            // Both image caches drop the path, so the next display reads the file
                            // the sync just wrote.
                            graphicsManager.ImageManager.RemoveImage(imageFilePath);
                            KezaImageManager.Instance.ForceImageReload(imageFilePath);
                        }
                    }

                    // Apply evictions to UI
                    if (evictor != null && evictor.HasChanges)
                    {
                        // Fired once, after all attachments are processed, and only when the
                        // evictor collected changes.
                        await eventBus.FireDataChangedAsync(new DataChangedEventArgs(evictor));
                    }
                }
            }

            await _jobLock.ExecuteAsync(async () =>
            {
                // After merging locally, every job waits for the server's merge acknowledgement
                // before committing sync points.
                await UpdateJobStatusAsync(job, ClientSyncJobStatus.WaitingForRemoteMerge, job.Status);
            }, cancellationTokenSource.Token);

            await WaitForRemoteMergeAsync(job);
        }

        private async Task CommitSyncPointsAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            // Shows the wait-remote-merge level of 80 while committing; FinalizeSyncAsync then
            // shows 95.
            UpdateUserNotification(job,
                Localization.GetText("Sync.Finalizing"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_WAIT_REMOTE_MERGE,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            int attemptNumber = 1;

            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                // Commits the sync points on the server; on success the job moves to finalization.
                var response = await clientSyncLogic.CommitSyncPointsAsync(job);

                if (response.IsSuccess()) // Breaking point
                {
                    await _jobLock.ExecuteAsync(async () =>
                    {
                        await UpdateJobStatusAsync(job, ClientSyncJobStatus.Finalizing, job.Status);
                    }, cancellationTokenSource.Token);

                    await FinalizeSyncAsync(job);
                    return;
                }

                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        private async Task FinalizeSyncAsync(ClientSyncJob job)
        {
            var cancellationTokenSource = GetOrCreateJobCancellationTokenSource(job.Id);
            if (await CheckForCancellationAsync(job, cancellationTokenSource))
                return;

            UpdateUserNotification(job,
                Localization.GetText("Sync.Finalizing"),
                durationType: DurationType.Short,
                overallProgressIndicator: NotificationProgressIndicator.Determinate,
                overallProgress: INITIAL_PROGRESS_COMMIT,
                subProgressIndicator: NotificationProgressIndicator.Indeterminate,
                subProgress: -1);

            int attemptNumber = 1;

            while (attemptNumber <= MAX_RETRY_COUNT)
            {
                if (await CheckForCancellationAsync(job, cancellationTokenSource))
                    return;

                var response = await clientSyncLogic.FinalizeAsync(job);

                if (response.IsSuccess()) // Breaking point
                {
                    // The job is marked Finished and removed before the brain's metadata is
                    // updated and the user is prompted.
                    await FinishAndRemoveJobAsync(job, true);

                    UpdateUserNotification(job,
                        message: Localization.GetText("Sync.Completed"),
                        durationType: DurationType.Long,
                        overallProgressIndicator: NotificationProgressIndicator.None,
                        overallProgress: -1,
                        subProgressIndicator: NotificationProgressIndicator.None,
                        subProgress: -1);

                    brainDataManager.SetLastSuccessfulSyncTime(job.AccessContext);

                    // The user meta brain skips the last-sync date, brain status, brains-list
                    // event and open-thought handling.
                    if (!job.AccessContext.IsUserMetaBrain)
                    {
                        // The new sync point time recorded by negotiation becomes welrelio's last
                        // sync date.
                        await clientLogic.SetLastSyncDateAsync(job.AccessContext, job.EntityQuery.NewSyncPointDateTime);

                        // Marks the brain as synced and resets the failure count that FailJobAsync
                        // increments.
                        await clientLogic.ModifyClientBrainAsync(job.AccessContext, (clientBrain) =>
                        {
                            clientBrain.BrainStatus = BrainStatus.Synced;

                            // Sync was successful. Reset the failure tracking.
                            clientBrain.ConsecutiveSyncFailureCount = 0;

                            return Task.CompletedTask;
                        });

                        if (job.JobType == SyncJobType.ClientDownload)
                        {
                            await clientLogic.WriteMetaDataAsync();
                        }
                        // An uploaded or downloaded brain is now listed as synced.
                        if (job.JobType is SyncJobType.ClientUpload or SyncJobType.ClientDownload)
                        {
                            await eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(
                                job.AccessContext.UserId,
                                job.AccessContext.BrainId,
                                BrainChangeType.Revert,
                                BrainState.Unknown));
                        }

                        // FirstOrDefault on the struct set yields DEFAULT when nothing matches, so
                        // comparing with DEFAULT shows whether a target was recorded.
                        var openBrainToThoughtInfo = openBrainToThoughtInfos.FirstOrDefault(n => n.BrainId == job.BrainId && n.UserId == job.UserId);
                        var openBrainToThoughtInfoExists = !openBrainToThoughtInfo.Equals(OpenBrainToThoughtInfo.DEFAULT);

                        // Downloads always prompt, while deltas prompt only for an explicit,
                        // non-empty target thought. The entry is removed only when it existed.
                        if (job.JobType == SyncJobType.ClientDownload
                            || (job.JobType == SyncJobType.Delta && openBrainToThoughtInfoExists && openBrainToThoughtInfo.ThoughtId != Guid.Empty))
                        {
                            await PromptUserSyncCompletedAsync(job, openBrainToThoughtInfo);
                            if (openBrainToThoughtInfoExists)
                                openBrainToThoughtInfos.Remove(openBrainToThoughtInfo);
                        }
                    }

                    // Temporary sync data is deleted last, after the local updates above.
                    await TryDeleteWorkingDirectoryAsync(job);

                    if (autoSyncErrors.ContainsKey(job.JobKey))
                    {
                        autoSyncErrors.Remove(job.JobKey);
                    }

                    return;
                }

                bool shouldRetry = await HandleRetryAsync(job, response, attemptNumber);
                if (!shouldRetry)
                    return;

                attemptNumber++;
            }

            await FailJobTooManyRetriesAsync(job);
        }

        private async Task PromptUserSyncCompletedAsync(ClientSyncJob job, OpenBrainToThoughtInfo openBrainToThoughtInfo)
        {
            // Prompts only when the job's status reads Finished, as set by
            // FinishAndRemoveJobAsync.
            if (job.Status == ClientSyncJobStatus.Finished)
            {
                var alertMessageTitle = Localization.GetText("Message.NavigateToThoughtAfterSync");
                // The brain name is inserted into the localized text with string.Format; downloads
                // swap in their own title, text and button.
                var alertMessage = string.Format(Localization.GetText("Message.NavigateToThoughtAfterSync", 1), openBrainToThoughtInfo.BrainName);
                var takeAction = Localization.GetText("Button.NavigateToThought");
                var cancelAction = Localization.GetText("Button.Cancel");

                if (job.JobType == SyncJobType.ClientDownload)
                {
                    alertMessageTitle = Localization.GetText("Message.BrainFinishedDownloading");
                    alertMessage = string.Format(Localization.GetText("Message.BrainFinishedDownloading", 1), openBrainToThoughtInfo.BrainName);
                    takeAction = Localization.GetText("Button.Open");
                }

                // When IsDekuMobile is set, the alert is accompanied by two haptic clicks 150 ms
                // apart. They run in the background through the platform's HapticFeedback API and
                // do not delay the dialog.
                if (_backendPlatformInfo.IsDekuMobile)
                {
                    // For Doc Mode ONLY because vibration on Android cannot be disabled by user.
                    Task.Run(async () =>
                    {
                        Microsoft.Maui.Devices.HapticFeedback.Default.Perform(Microsoft.Maui.Devices.HapticFeedbackType.Click);
                        await Task.Delay(150);
                        Microsoft.Maui.Devices.HapticFeedback.Default.Perform(Microsoft.Maui.Devices.HapticFeedbackType.Click);
                    }).EnableExceptionLogging();
                }

                var userChoice = await RaiseSyncAlertAsync(job, alertMessageTitle, alertMessage, takeAction, cancelAction);
                // Opening is requested only when the user picks the action button, which is
                // matched by its localized text.
                if (userChoice == takeAction)
                    OpenBrainAfterSync?.Invoke(this, new OpenBrainAfterSyncEventArgs(openBrainToThoughtInfo.BrainId, openBrainToThoughtInfo.UserId, openBrainToThoughtInfo.ThoughtId));
            }
        }

        /// <summary>
        /// Under the job lock, it clears the running flag, sets Finished or Failed, then removes
        /// the row and token. The undo stack is unlocked after the lock is released, which ends the
        /// lock taken when the job started.
        /// </summary>
        private async Task FinishAndRemoveJobAsync(ClientSyncJob job, bool isSuccess)
        {
            await _jobLock.ExecuteAsync(async () =>
            {
                await clientSyncJobDataStore.UpdateRunningAsync(job, false);
                // Setting the final status raises JobStatusChanged with progress 100 or 0, before
                // RemoveJobAsync raises SyncEnded.
                await UpdateJobStatusAsync(job, isSuccess ? ClientSyncJobStatus.Finished : ClientSyncJobStatus.Failed, job.Status);
                await RemoveJobAsync(job);
            });

            undoRedoManager.UnlockUndoRedoStack(job.AccessContext);
        }

        /// <summary>
        /// Raises SyncEnded before deleting the row, drops the token source, and wakes the pending
        /// loop so a queued job can use the freed slot.
        /// </summary>
        private async Task RemoveJobAsync(ClientSyncJob job)
        {
            SyncEnded?.Invoke(this, new SyncJobStartingOrEndingEventArgs(job));
            await clientSyncJobDataStore.RemoveJobAsync(job);
            _cancellationTokens.Remove(job.Id, out _);
            SignalPendingJobLoop();
        }

        /// <summary>
        /// Required free space is measured against the remote delta's compressed length. On the
        /// same root, one check needs five times the length; for example, 200 MB compressed needs
        /// 1,000 MB free. On different roots, each disk needs 2.5 times the length, which is 500 MB
        /// each in the same example.
        /// </summary>
        private bool IsDiskSpaceSufficient(ClientSyncJob job)
        {
            // Determine local brain directory path
            var localDataDirectory = coreSettings.UserBrainDataDirectory ?? applicationFilePathResolver.GetBrainDataDirectory();
            // A user-chosen brain data directory takes precedence over the default.
            // Path.GetPathRoot returns "/" for every absolute path on Unix-like systems, so there
            // the same-root rule applies.
            var localBrainDataRoot = Path.GetPathRoot(localDataDirectory);

            // Determine working directory path
            var workingDirectory = coreFilePathResolver.ResolveWorkingRoot();
            // Only the root is compared here; workingDirectory above is the path queried for free
            // space.
            var workingRoot = Path.GetPathRoot(coreFilePathResolver.ResolveWorkingRoot());

            // Local Brain and working directories are on same disk. Requirement: Disk must be able to hold local brain plus 2.5 times downloaded brain.
            if (localBrainDataRoot == workingRoot)
            {
                // For the same-root case, only the brain data directory's free space is queried.
                var freeSpace = nativeCoreUtilities.GetFreeSpace(localDataDirectory);
                var requiredSpaceOnSameDisk = job.RemoteDeltaCompressedLength * 5;
                logger.Info($"Free space for {localDataDirectory} = {freeSpace:N0}, Required space: {requiredSpaceOnSameDisk:N0}");
                return freeSpace >= requiredSpaceOnSameDisk;
            }

            // Local Brain and working directories are on different disk. Requirement: The local disk must be able to
            // hold welrelio + 2.5 times downloaded brain and the working disk must be able to hold 2.5 times downloaded brain.
            var localFreeSpace = nativeCoreUtilities.GetFreeSpace(localDataDirectory);
            var workingFreeSpace = nativeCoreUtilities.GetFreeSpace(workingDirectory);
            // The product is truncated to a whole byte count.
            var requiredSpace = (long)(job.RemoteDeltaCompressedLength * 2.5);
            logger.Info($"Free space for {localDataDirectory} = {localFreeSpace:N0}, Free space for {workingDirectory} = {workingFreeSpace:N0}, Required space each: {requiredSpace:N0}");
            return localFreeSpace >= requiredSpace && workingFreeSpace >= requiredSpace;
        }

        /// <summary>
        /// Cancelling first ends the pending loop's wait. After the lock is disposed, a later
        /// attempt to enter it fails with ObjectDisposedException, which the loop also treats as a
        /// signal to exit.
        /// </summary>
        public void Dispose()
        {
            _disposeCts.Cancel();
            _disposeCts.Dispose();
            _jobLock?.Dispose();
            _pendingJobSignal?.Dispose();
        }

        /// <summary>
        /// A value type stored in a HashSet, so the default field-wise equality matches entries
        /// with identical ids and name. DEFAULT has empty ids and a null name, and is what
        /// FirstOrDefault returns when nothing matches.
        /// </summary>
        private struct OpenBrainToThoughtInfo
        {
            public static readonly OpenBrainToThoughtInfo DEFAULT = new OpenBrainToThoughtInfo();
            public Guid BrainId { get; }
            public Guid UserId { get; }
            public Guid ThoughtId { get; }
            public string BrainName { get; }

            public OpenBrainToThoughtInfo(Guid brainId, Guid userId, Guid thoughtId, string brainName)
            {
                BrainId = brainId;
                UserId = userId;
                ThoughtId = thoughtId;
                BrainName = brainName;
            }
        }
    }
}
