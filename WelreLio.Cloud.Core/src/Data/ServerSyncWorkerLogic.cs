/*
 * Runs the server side of a sync job as two tasks that the worker queue dispatches: an egress task
 * that builds the outgoing delta, and an ingress task that processes incoming data into the brain.
 * Each task runs inside a heartbeat session and reloads the job by id. A job that is no longer
 * active is ignored, and any exception during processing is turned into a failed status through
 * one shared failure path. Every stage first writes a job status, using its own short-lived sync
 * connection, and then logs it at debug level. Download jobs become ready to finalize after
 * egress, and any job whose ingress completes does too.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core.Data
{
    /// <summary>
    /// Holds only injected services and no per-job state, so one instance can serve many jobs; all
    /// job state lives in the sync store and is reloaded by id for each task.
    /// </summary>
    public sealed class ServerSyncWorkerLogic
    {
        readonly ISyncWorkerQueue syncWorkerQueue;
        readonly IServerDataConnectionManager serverDataConnectionManager;
        readonly IBrainDataConnectionManager brainDataConnectionManager;
        readonly IGoogleCalendarSyncManager googleCalendarSyncManager;
        readonly ISyncDataStore syncDataStore;
        readonly IServerBlobStore blobStore;
        readonly ICoreBlobStore coreBlobStore;
        /// <summary>
        /// Used only by the egress path, to produce the outgoing delta and its lengths.
        /// </summary>
        readonly JsonExporter jsonExporter;
        /// <summary>
        /// Used only by the ingress path, to process incoming data.
        /// </summary>
        readonly SyncLogic syncLogic;
        readonly EventBus eventBus;
        readonly IDataExchangeLogger dataExchangeLogger;

        public ServerSyncWorkerLogic(
            ISyncWorkerQueue syncWorkerQueue,
            IServerDataConnectionManager serverDataConnectionManager,
            IBrainDataConnectionManager brainDataConnectionManager,
            IGoogleCalendarSyncManager googleCalendarSyncManager,
            ISyncDataStore syncDataStore,
            IServerBlobStore blobStore,
            ICoreBlobStore coreBlobStore,
            JsonExporter jsonExporter,
            SyncLogic syncLogic,
            IDataExchangeLoggerProvider dataExchangeLoggerProvider,
            EventBus eventBus)
        {
            this.syncWorkerQueue = syncWorkerQueue;
            this.serverDataConnectionManager = serverDataConnectionManager;
            this.brainDataConnectionManager = brainDataConnectionManager;
            this.googleCalendarSyncManager = googleCalendarSyncManager;
            this.syncDataStore = syncDataStore;
            this.blobStore = blobStore;
            this.coreBlobStore = coreBlobStore;
            this.jsonExporter = jsonExporter;
            this.syncLogic = syncLogic;
            this.eventBus = eventBus;
            // The logger is keyed by the runtime type name, so entries from both tasks share one
            // category.
            dataExchangeLogger = dataExchangeLoggerProvider.GetLogger(GetType().ToString());
        }

        public void Initialize()
        {
            // The queue is given the heartbeat wrappers rather than the core handlers, so every
            // dispatched task gets an operation label and a heartbeat session; until this runs the
            // queue has no handlers to call.
            syncWorkerQueue.SetEgressDelegate(HandleEgressTaskWithHeartbeatAsync);
            syncWorkerQueue.SetIngressDelegate(HandleIngressTaskWithHeartbeatAsync);
        }

        async Task HandleEgressTaskWithHeartbeatAsync(Guid syncId, Guid workerId)
        {
            // The operation label is set before the heartbeat session opens, so it is already in
            // place for everything the task does.
            OperationContext.Current = "SyncWorker.EgressTask";
            // The session is disposed when the task returns or throws, so it spans loading,
            // processing and the failure handling.
            using (new SyncWorkerHeartbeatSession(syncId, workerId, serverDataConnectionManager))
            {
                await HandleEgressTaskAsync(syncId);
            }
        }

        async Task HandleEgressTaskAsync(Guid syncId)
        {
            // This connection is used only to load the job and is disposed before processing
            // starts, so none stays open during the export.
            SyncDataConnection? conn = serverDataConnectionManager.GetSyncConnection();
            ServerSyncJob sync;
            try
            {
                sync = await conn.GetAsync<ServerSyncJob>(syncId);
            }
            finally
            {
                if (conn is not null)
                    await conn.DisposeAsync();
            }

            // A job that was failed or finished after it was queued is only logged as a warning;
            // no status is written for it.
            if (!sync.IsActive)
            {
                await dataExchangeLogger.LogAsync(
                    LogLevel.Warning,
                    sync,
                    $"Ignoring egress task because job is not active. Status: {sync.JobStatus}");
                return;
            }

            // Any processing exception sets Failed_Egress_Exception with the full exception text
            // and is not rethrown.
            try
            {
                await ProcessEgressTaskAsync(sync);
            }
            catch (Exception exc)
            {
                await FailSyncJobAsync(sync, $"Exception processing egress task: {exc}", SyncJobStatus.Failed_Egress_Exception);
            }
        }

        async Task ProcessEgressTaskAsync(ServerSyncJob sync)
        {
            // A failed pull from Google is only logged as a warning, and the export then goes
            // ahead without it.
            try
            {
                await googleCalendarSyncManager.SyncFromGoogleAsync(sync);
            }
            catch (Exception googleExc)
            {
                await dataExchangeLogger.LogAsync(
                    LogLevel.Warning,
                    sync,
                    $"Error while syncing from Google: {googleExc}");
            }

            // CreatingDelta is written before the export and EgressTaskComplete after it, so a job
            // left in CreatingDelta shows that the export did not finish.
            await SetJobStatusAsync(sync, SyncJobStatus.Active_Egress_CreatingDelta);

            // The request carries the job's AttachmentsToRevert, and the progress callback does
            // nothing, so export progress is not reported anywhere.
            ExportRequest exportRequest = ExportRequest.ForSync(sync, sync.AttachmentsToRevert);
            ExportResult exportResult = await jsonExporter.ExportAsync(
                exportRequest,
                sync.IsLightSync,
                sync.ClientVersion,
                (message, progress) => {});

            await SetJobStatusAsync(sync, SyncJobStatus.Active_Egress_EgressTaskComplete);

            {
                // Written after the export, so the compressed and uncompressed lengths recorded
                // always belong to the finished export.
                SyncDataConnection? conn = serverDataConnectionManager.GetSyncConnection();
                // SetServerDeltaReadyAsync expects exactly one job row to change, so a missing job
                // throws here and fails the task.
                try
                {
                    await conn.SetServerDeltaReadyAsync(sync.Id, exportResult.CompressedLength, exportResult.UncompressedLength);
                }
                finally
                {
                    if (conn is not null)
                        await conn.DisposeAsync();
                }
            }

            // Download jobs have no ingress step, so they become ready to finalize as soon as
            // their delta is marked ready.
            if (sync.JobType == SyncJobType.Download)
                await SetReadyToFinalizeAsync(sync);
        }

        async Task HandleIngressTaskWithHeartbeatAsync(Guid syncId, Guid workerId)
        {
            // Same as the egress wrapper but labelled for ingress, and it covers the ingress
            // handler.
            OperationContext.Current = "SyncWorker.IngressTask";
            using (new SyncWorkerHeartbeatSession(syncId, workerId, serverDataConnectionManager))
            {
                await HandleIngressTaskAsync(syncId);
            }
        }

        async Task HandleIngressTaskAsync(Guid syncId)
        {
            // Loads the job on its own connection and disposes it before any ingress work starts.
            SyncDataConnection? conn = serverDataConnectionManager.GetSyncConnection();
            ServerSyncJob sync;
            try
            {
                sync = await conn.GetAsync<ServerSyncJob>(syncId);
            }
            finally
            {
                if (conn is not null)
                    await conn.DisposeAsync();
            }

            // Inactive jobs are skipped with a warning and keep their current status.
            if (!sync.IsActive)
            {
                await dataExchangeLogger.LogAsync(
                    LogLevel.Warning,
                    sync,
                    $"Ignoring ingress task because job is not active. Status: {sync.JobStatus}");
                return;
            }

            // Any ingress exception, including ones from brain initialization, sets
            // Failed_Ingress_Exception.
            try
            {
                await ProcessIngressTaskAsync(sync);
            }
            catch (Exception exc)
            {
                await FailSyncJobAsync(
                    sync,
                    $"Exception processing ingress task: {exc}",
                    SyncJobStatus.Failed_Ingress_Exception);
            }
        }

        /// <summary>
        /// Writes the status first and then sets the IsReadyToFinalize flag, each on a separate
        /// connection.
        /// </summary>
        async Task SetReadyToFinalizeAsync(ServerSyncJob job)
        {
            // Active_Finalize_AwatingFinalization is written before the flag, so a job can show
            // this status while the flag is still false if the second write fails.
            await SetJobStatusAsync(job, SyncJobStatus.Active_Finalize_AwatingFinalization);
            {
                SyncDataConnection? conn = serverDataConnectionManager.GetSyncConnection();
                try
                {
                    await conn.SetIsReadyToFinalizeAsync(job.Id);
                }
                finally
                {
                    if (conn is not null)
                        await conn.DisposeAsync();
                }
            }
        }
        
        /// <summary>
        /// Register jobs for anything other than the user meta brain first create welrelio store,
        /// and this must precede merging incoming data into it.
        /// </summary>
        async Task ProcessIngressTaskAsync(ServerSyncJob job)
        {
            // A Register job for the user meta brain skips initialization and goes straight to
            // processing.
            if (job.JobType == SyncJobType.Register && !job.AccessContext.IsUserMetaBrain)
                await InitializeNewBrainAsync(job);
            await SetJobStatusAsync(job, SyncJobStatus.Active_Ingress_ProcessingIncoming);

            // Only Merge jobs get an evictor, and only for them is a data-changed event fired
            // after processing.
            Evictor? evictor = job.JobType == SyncJobType.Merge
                ? Evictor.Create(job.BrainId, job.UserId)
                : null;

            // shouldMerge is true only for Merge jobs, and generateNewId is always true here.
            await syncLogic.ProcessIncomingAsync(job, shouldMerge: job.JobType == SyncJobType.Merge, generateNewId: true, evictor);

            if (evictor is not null)
            {
                // The incoming data has already been processed at this point, so a failed event
                // notification is logged and the job continues.
                try
                {
                    await eventBus.FireDataChangedAsync(new DataChangedEventArgs(evictor));
                }
                catch (Exception exc)
                {
                    await dataExchangeLogger.LogAsync(
                        LogLevel.Warning,
                        job,
                        $"Error while notifying EventBus will be ignored: {exc}");
                }
            }

            // Sync points are saved after processing and before the push to Google.
            await SaveSyncPointsBlobAsync(job);

            // A failed push to Google only logs a warning, and the job still completes.
            try
            {
                await googleCalendarSyncManager.SyncToGoogleAsync(job);
            }
            catch (Exception googleExc)
            {
                await dataExchangeLogger.LogAsync(
                    LogLevel.Warning,
                    job,
                    $"Error while syncing to Google: {googleExc}");
            }

            // IngressTaskComplete is written before the finalize step, so the status history shows
            // ingress ended before finalization was requested.
            await SetJobStatusAsync(job, SyncJobStatus.Active_Ingress_IngressTaskComplete);
            await SetReadyToFinalizeAsync(job);
        }

        /// <summary>
        /// Throws if welrelio row already exists, so registering the same brain twice fails the job
        /// instead of overwriting it.
        /// </summary>
        async Task InitializeNewBrainAsync(ServerSyncJob job)
        {
            // The brain row and access entry are written on one connection, and the
            // SaveChangesAsync at the end persists the tracked changes, including the Update.
            await SetJobStatusAsync(job, SyncJobStatus.Active_Ingress_InitializingNewBrain);
            await using (ServerDataConnection conn = serverDataConnectionManager.GetConnection())
            {
                ServerBrain? existingBrain = await conn.GetAsync<ServerBrain>(job.BrainId);
                if (existingBrain is not null)
                    throw new Exception("Brain already exists.");

                ServerBrain newBrain = new ServerBrain
                {
                    Id = job.BrainId,
                    BrainState = BrainState.Initialized,
                    BrainStateContext = ""
                };
                await conn.InsertAsync(newBrain);
                ServerBrainAccessEntry? accessEntry = await conn.GetBrainAccessEntryAsync(
                job.BrainId, 
                job.AccessContext.UserId);
                // A missing access entry is inserted with the job's access type, one with a
                // different type is changed to match, and one that already matches is left as is.
                if (accessEntry is null)
                {
                    accessEntry = new ServerBrainAccessEntry(
                        job.BrainId,
                        job.AccessContext.UserId,
                        job.AccessContext.AccessType);
                    
                    await conn.InsertAsync(accessEntry);
                }
                
                else if (accessEntry.AccessType != job.AccessContext.AccessType)
                {
                    accessEntry.AccessType = job.AccessContext.AccessType;
                    conn.Update(accessEntry);
                }

                await conn.SaveChangesAsync();
            }
            
            await dataExchangeLogger.LogAsync(
                LogLevel.Info,
                job,
                "Inserted New Brain");
            
            {
                // Old blob files for the brain are deleted after its rows are written, and a
                // failed response throws, which ends the ingress task through its failure path.
                Response<BasicResponse> deleteBrainBlobsResponse = coreBlobStore.DeleteAllBrainFiles(job.AccessContext);
                if (!deleteBrainBlobsResponse.IsSuccess())
                    throw new Exception("Error deleting old Brain files");
            }

            // The brain's own data store is initialized last, after its rows and old files are
            // dealt with.
            await brainDataConnectionManager.InitializeNewBrainAsync(job.AccessContext);
        }

        /// <summary>
        /// Copies the file named syncpoints.json from the job's incoming-delta area to its
        /// temp-file area.
        /// </summary>
        async Task SaveSyncPointsBlobAsync(ServerSyncJob job)
        {
            await SetJobStatusAsync(job, SyncJobStatus.Active_Ingress_SavingSyncPointsBlob);
            await syncDataStore.CopyFileAsync(
                job.Id,
                SyncDataType.IncomingDelta,
                SyncDataType.TempFile,
                "syncpoints.json");
        }

        /// <summary>
        /// The error is logged before the failed status is written, so the message is recorded even
        /// if the status write throws.
        /// </summary>
        async Task FailSyncJobAsync(ServerSyncJob sync, string message, SyncJobStatus failStatus)
        {
            await dataExchangeLogger.LogAsync(LogLevel.Error, sync, message);
            await SetJobStatusAsync(sync, failStatus);
        }

        /// <summary>
        /// Each status write opens and disposes its own connection and expects exactly one row to
        /// change, so an unknown job id throws.
        /// </summary>
        async Task SetJobStatusAsync(ServerSyncJob sync, SyncJobStatus jobStatus)
        {
            SyncDataConnection? conn = serverDataConnectionManager.GetSyncConnection();
            try
            {
                await conn.SetJobStatusAsync(sync.Id, jobStatus);
            }
            finally
            {
                if (conn is not null)
                    await conn.DisposeAsync();
            }

            // The log line shows both the numeric value and the name of the status.
            await dataExchangeLogger.LogAsync(LogLevel.Debug, sync, $"STATUS » [{(int) jobStatus}] {jobStatus}");
        }
    }
}
