/*
 * Runs the data-exchange steps of a sync job against the brain data store and the job's working
 * files in the sync data store. Incoming archives are checked for over-long paths, unpacked,
 * merged with local data when there is any, pre-processed and imported, and then the imported
 * thought display times are written back in batches. Outgoing data is produced by the JSON
 * exporter, and sync points are created, committed or moved forward through separate calls. Each
 * database operation opens its own connection and disposes it, so the only shared state is the
 * injected collaborators.
 */
using System.Diagnostics;
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Core.DataExchange
{
    public sealed class SyncLogic
    {
        private readonly SyncMerger syncMerger;
        private readonly ImportPreProcessor importPreProcessor;
        private readonly JsonImporter jsonImporter;
        private readonly JsonExporter jsonExporter;
        private readonly IBrainDataConnectionManager brainDataConnectionManager;
        private readonly ISyncDataStore syncDataStore;
        private readonly IDataExchangeLogger dataExchangeLogger;
        private readonly INativeCoreUtilities nativeCoreUtilities;
        private readonly BackendPlatformInfo _backendPlatformInfo;

        private DateTime lastFreeSpaceCheckTime = DateTime.MinValue;
        private long lastFreeSpace = -1;
        private long IGNORE_FREE_SPACE_CHECKS_AT_SIZE = 500 * 1000 * 1000 * 1000L; // 500 GB
        private long MAX_WAIT_FOR_FILE = 5000;

        public SyncLogic(
            SyncMerger syncMerger,
            ImportPreProcessor importPreProcessor,
            JsonImporter jsonImporter,
            JsonExporter jsonExporter,
            IBrainDataConnectionManager brainDataConnectionManager,
            ISyncDataStore syncDataStore,
            IDataExchangeLoggerProvider dataExchangeLoggerProvider,
            INativeCoreUtilities nativeCoreUtilities,
            BackendPlatformInfo backendPlatformInfo)
        {
            this.syncMerger = syncMerger;
            this.importPreProcessor = importPreProcessor;
            this.jsonImporter = jsonImporter;
            this.jsonExporter = jsonExporter;
            this.brainDataConnectionManager = brainDataConnectionManager;
            this.syncDataStore = syncDataStore;
            this.nativeCoreUtilities = nativeCoreUtilities;
            _backendPlatformInfo = backendPlatformInfo;
            // The logger is fetched once per instance, using the full type name as its category.
            dataExchangeLogger = dataExchangeLoggerProvider.GetLogger("WelreLio.Core.DataExchange.SyncLogic");
        }

        /// <summary>
        /// Returns true as soon as one entity type has a match for the query, testing the types in
        /// the fixed order below; later types are not queried after a hit. The connection is
        /// disposed when the method returns.
        /// </summary>
        public async Task<bool> GetHasChangesAsync(AccessContext accessContext, EntityQuery query)
        {
            using var brainDataStoreConnection = brainDataConnectionManager.GetConnection(accessContext, nameof(GetHasChangesAsync));

            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<Thought>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<Link>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<Attachment>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<CalendarEvent>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<BrainUser>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<Tombstone>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<BrainSetting>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<FieldDefinition>(query))
            {
                return true;
            }
            if (await brainDataStoreConnection.GetAnyEntitiesForDataExchangeAsync<FieldInstance>(query))
            {
                return true;
            }

            // Not checking SyncPoint since data exchange depends on the EntityQuery created
            // at the start of a request and sync points must always change at every data
            // exchange

            return false;
        }

        /// <summary>
        /// Stores a sync point stamped with the query's NewSyncPointDateTime. Insert or save
        /// failures are logged as warnings and swallowed, so the caller carries on. GetConnection
        /// runs outside the try, so an exception from it still propagates.
        /// </summary>
        public async Task WriteNewSyncPointAsync(ISyncJob sync)
        {
            var conn = brainDataConnectionManager.GetConnection(sync.AccessContext, nameof(WriteNewSyncPointAsync));

            try
            {
                var ackSyncPoint = SyncPoint.CreateNew(sync.Id, sync.BrainId, sync.EntityQuery.NewSyncPointDateTime);
                await conn.InsertAsync(ackSyncPoint);
                await conn.SaveChangesAsync();

                await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Created new sync point ({ackSyncPoint.CreationDateTime})");
            }
            catch (Exception)
            {
                await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Failed to write new sync point: {sync.Id}. Ignoring.");
            }
            finally
            {
                if (conn is not null)
                {
                    await conn.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: an advisory long-path check, then unpacking (and merging
        /// when there is local data), preparing the store, pre-processing, importing, and finally
        /// the DisplayModificationDateTime write-back.
        /// </summary>
        public async Task ProcessIncomingAsync(ISyncJob sync, bool hasLocalData, bool localDeltaNeedsToBeUnpacked, Evictor evictor)
        {
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, "Checking for long paths");
            // Any exception during the long-path check, including a missing archive, is only
            // logged, and unpacking goes ahead regardless.
            try
            {
                Stream stream = await syncDataStore.GetStreamAsync(sync.Id, SyncDataType.Root, "remote.brz", FileAccess.Read, 0, 0);
                try
                {
                    int longPathTarget = _backendPlatformInfo.OsType == OsType.Windows
                        ? 260 // Path.MaxPath constant - can be 32,000 characters but has other limit on length of strings that Explorer typically has
                        : 1024; // PATH_MAX
                    // The limit becomes 259 on Windows and 1023 elsewhere, and it is passed
                    // together with the store's base path length.
                    longPathTarget--; // -1 for the path separator
                    List<string> tooLongPaths = WelreLio.Sys.FileUtility.CheckArchiveForLongPaths(stream, syncDataStore.GetBasePathLength(), longPathTarget);

                    if (tooLongPaths.Count > 0)
                    {
                        await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Archive contains {tooLongPaths.Count} paths that are too long to extract, max path length: {longPathTarget}");

                        foreach (string file in tooLongPaths)
                        {
                            await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Archive file path is too long to extract: {file}");
                        }
                    }
                }
                finally
                {
                    stream?.Dispose();
                }
            }
            catch (Exception ex)
            {
                await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Exception attempting to check for long paths: {ex}");
            }

            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, "Unpacking");
            // Without local data the remote archive is unpacked straight into the Merge area and
            // the merger is skipped. With local data, remote goes to Remote, local goes to Local
            // only when flagged, and the merger combines them.
            if (!hasLocalData)
            {
                await UnpackDeltaAsync(sync, "remote.brz", SyncDataType.Merge);
            }
            else
            {
                await UnpackDeltaAsync(sync, "remote.brz", SyncDataType.Remote);
                if (localDeltaNeedsToBeUnpacked)
                {
                    await UnpackDeltaAsync(sync, "local.brz", SyncDataType.Local);
                }
                await syncMerger.MergeAsync(new MergeRequest(sync, hasLocalData));
            }

            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, "Preparing for processing");
            await syncDataStore.PrepareForProcessingAsync(sync.Id);

            // Deletions are processed and applied only for Delta jobs; every other job type
            // imports without removing existing entities.
            bool shouldProcessDeletions = sync.JobType == SyncJobType.Delta;

            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, "Processing");

            await importPreProcessor.ProcessAsync(sync, shouldProcessDeletions, shouldSetSyncUpdateDateTime: true);

            bool shouldApplyDeletions = sync.JobType == SyncJobType.Delta;
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Ready to import. JobType: {sync.JobType} shouldProcessDeletions: {shouldApplyDeletions}");
            // OnFailedObject throws, so the first entity that fails to import aborts the whole
            // import with an exception.
            var result = await jsonImporter.ImportAsync(sync, shouldApplyDeletions, evictor, null, OnStatusUpdate, OnFailedObject);

            // If the import returned thoughts with changed DisplayModificationDateTime, batch-update
            // those thoughts to trigger the tracking aggregate update triggers
            if (result.ThoughtDisplayModificationDateTimes.Count > 0)
            {
                const int batchStepSize = 1000;
                var thoughtIds = result.ThoughtDisplayModificationDateTimes.Keys.ToList();
                await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Updating DisplayModificationDateTime for {thoughtIds.Count} thoughts in batches of {batchStepSize}");

                int batchCount = 0;
                // Ceiling division: 2500 ids give (2500 + 999) / 1000 = 3 batches of 1000, 1000
                // and 500.
                int totalBatches = (thoughtIds.Count + batchStepSize - 1) / batchStepSize;

                for (int i = 0; i < thoughtIds.Count; i += batchStepSize)
                {
                    batchCount++;
                    int batchSize = Math.Min(batchStepSize, thoughtIds.Count - i);
                    var batch = thoughtIds.GetRange(i, batchSize);

                    // A fresh connection per batch keeps each unit of work to at most 1000
                    // thoughts and releases it after the batch is saved.
                    await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext, nameof(ProcessIncomingAsync)))
                    {
                        var thoughts = await conn.GetManyAsync<Thought>(batch);

                        // Only thoughts that GetManyAsync returns are updated; a requested id with
                        // no stored thought is simply skipped.
                        foreach (var thought in thoughts)
                        {
                            // The lookup cannot miss for ids the store returns, because the batch
                            // ids were taken from this dictionary's keys.
                            var importedTime = result.ThoughtDisplayModificationDateTimes[thought.Id];
                            var currentTime = thought.DisplayModificationDateTime;

                            // Keep the newer of the imported and the current time
                            if (currentTime is not null && currentTime.Value > importedTime)
                            {
                                importedTime = currentTime.Value;
                            }
                            thought.DisplayModificationDateTime = importedTime;
                            // Neither broadcasting nor saving per thought; the whole batch is
                            // saved once below.
                            conn.UpdateSyncable(thought, broadcast: false, saveChanges: false);
                        }

                        await conn.SaveChangesAsync();
                    }

                    await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Saved DisplayModificationDateTime batch {batchCount} of {totalBatches} ({batchSize} thoughts)");

                }

                await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Finished updating DisplayModificationDateTime for {thoughtIds.Count} thoughts");
            }
        }

        /// <summary>
        /// Exports with an empty id list and version 0.0.0.0. A no-op delegate stands in for a null
        /// statusUpdateDelegate, so the exporter always receives one.
        /// </summary>
        public async Task<ExportResult> ProcessClientOutgoingAsync(ISyncJob syncJob, Action<string, double>? statusUpdateDelegate = null)
        {
            ExportRequest exportRequest = ExportRequest.ForSync(syncJob, new List<Guid>());
            var exportResult = await jsonExporter.ExportAsync(exportRequest, false, new Version(0, 0, 0, 0), statusUpdateDelegate ?? ((s,d) => { }));
            return exportResult;
        }

        /// <summary>
        /// Sync points are written by the importer; because of OnFailedObject, any entity that
        /// fails to insert ends the call with an exception.
        /// </summary>
        public async Task CommitSyncPointsAsync(ISyncJob sync)
        {
            await jsonImporter.InsertSyncPointsAsync(sync,
                statusDelegate: OnStatusUpdate,
                failedObjectDelegate: OnFailedObject);
        }

        /// <summary>
        /// Progress reports from the importer are deliberately discarded.
        /// </summary>
        private void OnStatusUpdate(Guid jobId, ImportStatusStep step, int totalItemCount, int completedItemCount)
        {
        }

        /// <summary>
        /// Turns every per-entity failure reported by the importer into an exception that stops the
        /// current import or insert.
        /// </summary>
        private void OnFailedObject(SyncEntityBase entity)
        {
            throw new Exception("Failed to insert or update entity");
        }

        /// <summary>
        /// Reads the archive twice: one pass totals the unzipped size for the free-space check, and
        /// a second pass extracts it into the area for dataType.
        /// </summary>
        private async Task UnpackDeltaAsync(IDataExchangeJob dataExchangeJob, string filename, SyncDataType dataType)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long spaceNeeded = 0;
            try
            {
                await using (Stream stream = await syncDataStore.GetStreamAsync(dataExchangeJob.Id, SyncDataType.Root, filename, FileAccess.Read, 0, 0))
                {
                    spaceNeeded = WelreLio.Sys.FileUtility.GetTotalUnzippedSize(stream);
                }
            }
            catch (Exception ex)
            {
                await dataExchangeLogger.LogAsync(LogLevel.Warn, dataExchangeJob, $"Exception checking for total unzipped size: {ex}");
            }

            syncDataStore.VerifyFreeSpaceAvailable(dataExchangeJob.Id, dataType, spaceNeeded);

            // The stopwatch started before the size pass, so this elapsed time covers only
            // measuring and the space check.
            await dataExchangeLogger.LogAsync(LogLevel.Info, dataExchangeJob, $"Space needed: {spaceNeeded:N0}. Elapsed unpack time: {sw.Elapsed}");

            await using Stream deltaFileStream = await syncDataStore.GetStreamAsync(dataExchangeJob.Id, SyncDataType.Root, filename, FileAccess.Read, 0, 0);
            // Reads go through a 10000-byte buffer; the same size is used for each extracted
            // file's write stream.
            await using (var readStream = new BufferedStream(deltaFileStream, 10000))
            {
                await WelreLio.Sys.FileUtility.UnzipAsync(readStream,
                    createDirectory: (dirName) =>
                    {
                        syncDataStore.CreateDirectory(dataExchangeJob.Id, dataType, dirName);
                    },
                    writeStreamAcquired: async (fileName) =>
                    {
                        try
                        {
                            // Every extracted file is written into the job's dataType area, not
                            // into Root where the archive lives.
                            return new BufferedStream(await syncDataStore.GetStreamAsync(dataExchangeJob.Id, dataType, fileName, FileAccess.Write, 0, 0), 10000);
                        }
                        catch (Exception)
                        {
                            // The failure is logged with the file name and rethrown, so the unzip
                            // stops instead of skipping the file.
                            await dataExchangeLogger.LogAsync(LogLevel.Error, dataExchangeJob, "Failed to get stream for writing to file " + fileName);
                            throw;
                        }
                    },
                    fileExists: (fileName, lastModified) =>
                    {
                        // Never reports an existing file, so no entry is treated as already
                        // present.
                        return false;
                    },
                    onStatus: (message) => dataExchangeLogger.Log(LogLevel.Info, dataExchangeJob, message));
            }
            await dataExchangeLogger.LogAsync(LogLevel.Info, dataExchangeJob, $"Finished unpacking. Elapsed unpack time: {sw.Elapsed}");
        }

        /// <summary>
        /// Advances the existing common sync point to the query's NewSyncPointDateTime,
        /// broadcasting the change and saving once. The query must carry a CommonSyncPointId; if it
        /// is null, .Value throws InvalidOperationException.
        /// </summary>
        public async Task MoveSyncPointForwardAsync(IDataExchangeJob job)
        {
            await using var conn = brainDataConnectionManager.GetConnection(job.AccessContext, nameof(MoveSyncPointForwardAsync));
            var sp = await conn.GetAsync<SyncPoint>(job.EntityQuery.CommonSyncPointId!.Value);
            sp.SyncPointDateTime = job.EntityQuery.NewSyncPointDateTime;
            conn.UpdateSyncable(sp, broadcast: true, saveChanges: false);
            await conn.SaveChangesAsync();
        }

        /// <summary>
        /// Deletes all working data for the job unless KEEP_MERGE_FILES is set. A failed delete is
        /// logged as an error and not rethrown, so cleanup never fails the job.
        /// </summary>
        public async Task CleanUpWorkingDirectoryAsync(IDataExchangeJob job)
        {
            if (!DataExchangeConstants.KEEP_MERGE_FILES)
            {
                try
                {
                    await syncDataStore.DeleteAsync(job.Id);
                }
                catch (Exception ex)
                {
                    await dataExchangeLogger.LogAsync(LogLevel.Error, job, $"Exception while deleting sync job [{job.Id}]: {ex}");
                }
            }
        }
    }
}
