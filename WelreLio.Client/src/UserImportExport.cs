/*
 * Imports a brain's data from a job's staged import files into the local store, and exports a
 * brain to an archive file, reporting progress through broadcast notifications along the way. An
 * import into an existing access context runs with an evictor and fires a data-changed event at
 * the end. Otherwise a new brain is set up first, and then its data, sync points and access
 * entries are inserted. Either way, file-system event processing is paused while data is written,
 * and the job's staged data is deleted afterwards unless KEEP_MERGE_FILES is set. Export creates a
 * sync point, runs the exporter, then moves the resulting local.brz out of the job's sync data to
 * the destination. OnStatusUpdate turns importer step callbacks into one overall percentage by
 * giving each step a fixed band.
 */
namespace WelreLio.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using WelreLio.Client.Data;
    using WelreLio.Core;
    using WelreLio.Core.Data;
    using WelreLio.Core.DataExchange;
    using WelreLio.Core.FileSystem;
    using WelreLio.Core.Model;
    using WelreLio.Core.Response;
    using WelreLio.Sys.Logging;

    using static WelreLio.Core.DataExchange.DataExchangeConstants;
    using static WelreLio.Core.Localization;

    public class UserImportExport
    {
        private readonly ISyncDataStore syncDataStore;
        private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
        private readonly IFileSystemEventProcessor fileSystemEventProcessor;
        private readonly NotificationManager notificationManager;
        private readonly JsonImporter jsonImporter;
        private readonly JsonExporter jsonExporter;
        private readonly ImportPreProcessor importPreProcessor;
        private readonly IClientDataConnectionManager clientDataConnectionManager;
        private readonly IClientLogic clientLogic;
        private readonly BrainLogic brainLogic;
        private readonly BrainTransactionProvider brainTransactionProvider;
        private readonly IDataExchangeLogger dataExchangeLogger;
        private readonly BrainAccessEntryCache brainAccessEntryCache;
        private readonly EventBus eventBus;

        /// <summary>
        /// Static and shared by every instance; used for timing and exception logs, while
        /// job-tagged progress entries go through dataExchangeLogger.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.UserImportExport");

        public UserImportExport(ISyncDataStore syncDataStore, IBrainFilePathResolverFactory brainFilePathResolverFactory, IFileSystemEventProcessor fileSystemEventProcessor, NotificationManager notificationManager, JsonImporter jsonImporter, JsonExporter jsonExporter, ImportPreProcessor importPreProcessor, IClientDataConnectionManager clientDataConnectionManager, IClientLogic clientLogic, BrainLogic brainLogic, BrainTransactionProvider brainTransactionProvider, IDataExchangeLoggerProvider dataExchangeLoggerProvider, BrainAccessEntryCache brainAccessEntryCache, EventBus eventBus)
        {
            this.syncDataStore = syncDataStore;
            this.brainFilePathResolverFactory = brainFilePathResolverFactory;
            this.fileSystemEventProcessor = fileSystemEventProcessor;
            this.notificationManager = notificationManager;
            this.jsonImporter = jsonImporter;
            this.jsonExporter = jsonExporter;
            this.importPreProcessor = importPreProcessor;
            this.clientDataConnectionManager = clientDataConnectionManager;
            this.clientLogic = clientLogic;
            this.brainLogic = brainLogic;
            this.brainTransactionProvider = brainTransactionProvider;
            this.brainAccessEntryCache = brainAccessEntryCache;
            this.eventBus = eventBus;

            // The data exchange logger is fetched once from the provider under the same name as
            // the static logger, and is used to write entries tagged with the import job.
            this.dataExchangeLogger = dataExchangeLoggerProvider.GetLogger("WelreLio.Client.UserImportExport");
        }

        /// <summary>
        /// Returns success carrying the objects the importer reported as failed, which can be
        /// non-empty, so a partial import still counts as success. Any exception, including
        /// cancellation, yields an error response with a null message list. progressDelegate is
        /// only called during the conversion icon pass; all other progress reaches the user through
        /// OnStatusUpdate notifications keyed by jobId.
        /// </summary>
        public async Task<GenericResponse<List<SyncEntityBase>>> VerifyAndImportAsync(Guid clientId, Guid jobId, Guid brainId, Guid userId, string? accountKey, AccessContext? existingBrainAccessContext, IEnumerable<CoreBrainAccessEntry> brainAccessEntries, bool isConversion, int orphanedAttachmentCount, CancellationToken? ct, Action<string, int>? progressDelegate)
        {
            try
            {
                // Materialising once avoids enumerating the caller's sequence twice, because it is
                // searched for the user's own entry and later handed to the access entry cache.
                var entries = brainAccessEntries as CoreBrainAccessEntry[] ?? brainAccessEntries.ToArray();
                // Local wall-clock start, used only for the duration written to the log after the
                // brain is marked available.
                var start = DateTime.Now;

                // Post-Condition: Update the UserAccessData to reflect the new brain.
                var accessContext = existingBrainAccessContext ?? new AccessContext(userId, accountKey, brainId, $"{brainId}", entries.Single(e => e.AccessorId == userId).AccessType, false);
                var importJob = new UserImportJob(jobId, userId, accountKey, brainId, accessContext);

                // An evictor to tell the UI what items should be refreshed after the import.
                Evictor? evictor = null;
                // Filled by the failure callbacks passed to ImportAsync and InsertSyncPointsAsync;
                // the same list is returned to the caller.
                var failedObjects = new List<SyncEntityBase>();

                JsonImportResult importResult;
                // The pause handle is scoped to this user and brain and is released when the block
                // ends. The conversion icon pass and display-time updates therefore run after
                // file-system event processing has resumed.
                using (this.fileSystemEventProcessor.GetPauseHandle(new(accessContext.UserId, accessContext.BrainId)))
                {
                    if (existingBrainAccessContext != null)
                    {
                        // Only this path builds an evictor. The new-brain path passes null to the
                        // importer and fires no data-changed event, since there are no cached
                        // items of that brain to refresh.
                        evictor = Evictor.Create(brainId, userId);
                        // Existing user data is kept while welrelio's own data is overwritten, the
                        // opposite flags of the new-brain path.
                        await this.importPreProcessor.ProcessAsync(importJob, true, true);
                        // The false argument and the callbacks match the new-brain call, so the
                        // two paths differ only in the evictor and in what is done before and
                        // after.
                        importResult = await this.jsonImporter.ImportAsync(importJob, false, evictor, ct, this.OnStatusUpdate, failedObject => failedObjects.Add(failedObject));
                    }
                    else
                    {
                        // Pre-Condition: Database must be empty for this operation.
                        await this.importPreProcessor.ProcessAsync(importJob, false, false);

                        // Post-Condition: Update the ClientData file to reflect the new brain id.
                        // This serves as a Cancellation point, to see how well the rollback works.
                        await this.clientLogic.InitializeNewBrainBeforeImportAsync(importJob);

                        await this.dataExchangeLogger.LogAsync(LogLevel.Info, importJob, "Inserted New Brain");

                        // Post-Condition: Import ORM data into database
                        importResult = await this.jsonImporter.ImportAsync(importJob, false, null, ct, this.OnStatusUpdate, failedObject => failedObjects.Add(failedObject));

                        // Sync points are inserted only for a brand-new brain; the
                        // existing-context path skips this step.
                        await this.jsonImporter.InsertSyncPointsAsync(importJob, this.OnStatusUpdate, failedObject => failedObjects.Add(failedObject));

                        // Update the search data. 
                        await this.brainAccessEntryCache.AddBrainAccessEntriesAsync(entries);
                    }
                }

                // When brain import is a conversion, we need to find all thoughts with attachment changes.
                if (isConversion)
                {
                    // ThoughtIdsWithAttachmentChanges is reported by the importer; when it is
                    // empty, no transaction is opened, but the guid map files are still copied.
                    if (importResult.ThoughtIdsWithAttachmentChanges.Count > 0)
                    {
                        // One transaction covers every icon recalculation and is committed once
                        // after the loop. A cancellation or failure part-way disposes it without
                        // committing.
                        var brainTransaction = this.brainTransactionProvider.Create(accessContext);
                        try
                        {
                            for (var i = 0; i < importResult.ThoughtIdsWithAttachmentChanges.Count; i++)
                            {
                                // Checked per thought, so a cancel stops the loop before the next
                                // icon; the OperationCanceledException then reaches the catch,
                                // which raises no alert for it.
                                ct?.ThrowIfCancellationRequested();
                                var thoughtId = importResult.ThoughtIdsWithAttachmentChanges[i];
                                // Reports on the first thought and every hundredth after it, so
                                // the log and UI are not flooded on large brains.
                                if (i % 100 == 0)
                                {
                                    var message = GetText("Import.UpdatedIcons", $"{i:N0}", $"{importResult.ThoughtIdsWithAttachmentChanges.Count:N0}");
                                    // Maps icon progress into 81 to just under 99. For example,
                                    // with 1,000 thoughts at i = 500, the result is 81 + (int)(18
                                    // × 500 / 1000) = 90.
                                    var progress = 81 + (int)(18.0f * i / importResult.ThoughtIdsWithAttachmentChanges.Count);
                                    progressDelegate?.Invoke(message, progress);

                                    await this.dataExchangeLogger.LogAsync(LogLevel.Info, importJob, $"Updating icon: {i} / {importResult.ThoughtIdsWithAttachmentChanges.Count}.");
                                }
                                await this.brainLogic.CalculateThoughtIconAsync(brainTransaction, thoughtId);
                            }
                            await brainTransaction.CommitAsync();
                        }
                        finally
                        {
                            if (brainTransaction != null)
                            {
                                await brainTransaction.DisposeAsync();
                            }
                        }
                    }

                    // Move the ImportGuidMap files up one directory, so we can access them later.
                    var brainDirectory = this.brainFilePathResolverFactory.ResolveBrainDirectory(accessContext);
                    // The files are copied out of the job's staged data into the brain directory
                    // because the finally block deletes that staged data once the import ends.
                    var thoughtGuidMapFilePath = Path.Combine(brainDirectory, "ImportGuidMapThoughts.txt");
                    var linkGuidMapFilePath = Path.Combine(brainDirectory, "ImportGuidMapLinks.txt");
                    // Each map file is optional; whichever is missing from the job's data is
                    // simply not copied.
                    if (this.syncDataStore.Exists(jobId, SyncDataType.Import, "ImportGuidMapThoughts.txt"))
                    {
                        await this.syncDataStore.CopyFileToPathAsync(jobId, SyncDataType.Import, "ImportGuidMapThoughts.txt", thoughtGuidMapFilePath);
                    }
                    if (this.syncDataStore.Exists(jobId, SyncDataType.Import, "ImportGuidMapLinks.txt"))
                    {
                        await this.syncDataStore.CopyFileToPathAsync(jobId, SyncDataType.Import, "ImportGuidMapLinks.txt", linkGuidMapFilePath);
                    }
                }

                // Apply the display modification times of all thoughts that have them.
                if (importResult.ThoughtDisplayModificationDateTimes.Count > 0)
                {
                    var brainTransaction = this.brainTransactionProvider.Create(accessContext);
                    try
                    {
                        // Keys are thought ids and values are the display times to restore. Ids
                        // with no matching thought in the brain are skipped silently.
                        foreach (var (key, value) in importResult.ThoughtDisplayModificationDateTimes)
                        {
                            var thought = await brainTransaction.Conn.GetAsync<Thought>(key);
                            if (thought != default)
                            {
                                thought.DisplayModificationDateTime = value;
                                brainTransaction.Conn.UpdateSyncable(thought, false);
                            }
                        }
                        // All display-time updates commit together in one transaction, separate
                        // from the icon transaction.
                        await brainTransaction.CommitAsync();
                    }
                    finally
                    {
                        if (brainTransaction != null)
                        {
                            await brainTransaction.DisposeAsync();
                        }
                    }
                }

                // Runs only after all data and display-time changes are committed, so the brain
                // becomes Available only once its content is in place.
                await this.clientLogic.WriteMetaDataAsync();

                await this.clientLogic.SetBrainStateAsync(brainId, userId, BrainState.Available);

                if (existingBrainAccessContext != null)
                {
                    // Hands the evictor filled during the import to listeners, so they refresh the
                    // items it names.
                    await this.eventBus.FireDataChangedAsync(new (evictor));
                }
                logger.Info(LogMessage.Create($"Finished Import In: {DateTime.Now - start}"));

                if (orphanedAttachmentCount > 0)
                {
                    // The same text key is used twice: the default form as the title, and index 1
                    // as a format string that receives the orphan count.
                    await this.notificationManager.RaiseAlertAsync(clientId, GetText("Import.ImportHadOrphanedAttachments"), string.Format(GetText("Import.ImportHadOrphanedAttachments", 1), orphanedAttachmentCount));
                }

                return GenericResponse<List<SyncEntityBase>>.CreateSuccess(failedObjects);
            }
            catch (Exception ex)
            {
                // Cancellation is treated as expected: it is neither logged nor shown to the user,
                // but still produces an error response.
                if (ex is not OperationCanceledException)
                {
                    logger.Error(LogMessage.Create("Exception {0}", ex));
                    await this.notificationManager.RaiseAlertAsync(clientId, GetText("Import.ErrorDialogTitle"), $"{GetText("Import.ErrorUnexpected")}\n\n{ex.Message}");
                }

                return Response<GenericResponse<List<SyncEntityBase>>>.CreateError((List<string>)null);
            }
            finally
            {
                // KEEP_MERGE_FILES comes from DataExchangeConstants; when it is set, the job's
                // staged files stay on disk after success or failure.
                if (!KEEP_MERGE_FILES)
                {
                    // Cleanup the merge directory when we're done. No other cleanup necessary.
                    await this.syncDataStore.DeleteAsync(jobId);
                }

                // This notification reuses jobId as its Id, so with DurationType.Dismiss it closes
                // the progress notification OnStatusUpdate broadcast under the same Id.
                var notification = Notification.CreateSystemNotification("", Notification.DurationType.Dismiss, NotificationProgressIndicator.None);
                notification.Id = jobId;
                this.notificationManager.BroadcastNotification(notification);
            }
        }

        /// <summary>
        /// Exports welrelio to an archive at destinationFile, replacing any file already there. When
        /// enableToAnyUser is false, welrelio's access entries are sent with the export; otherwise
        /// the list is empty.
        /// </summary>
        public async Task ExportBrainArchiveAsync(AccessContext accessContext, string destinationFile, bool enableToAnyUser,
            Notification? notification, Action<string, double>? progressDelegate)
        {
            // A caller-supplied notification is reused and updated in place; otherwise a new,
            // dismiss-only brain notification with determinate progress is created and broadcast.
            notification ??= Notification.CreateBrainNotification(
                GetText("Export.Exporting"),
                accessContext.BrainId,
                accessContext.UserId,
                Notification.DurationType.UntilDimiss,
                NotificationProgressIndicator.Determinate);
            this.notificationManager.BroadcastNotification(notification);

            // The sync point is created and committed in its own transaction before anything is
            // exported.
            var brainTransaction = this.brainTransactionProvider.Create(accessContext);
            try
            {
                await this.brainLogic.CreateSyncPointIfNeededAsync(brainTransaction);
                await brainTransaction.CommitAsync();
            }
            finally
            {
                if (brainTransaction != null)
                {
                    await brainTransaction.DisposeAsync();
                }
            }

            // request.Id names the job's sync data area, from which the archive is later moved and
            // which is then deleted.
            var request = ExportRequest.ForUserExport(accessContext);

            var brainAccessEntries = new List<CoreBrainAccessEntry>();
            if (!enableToAnyUser)
            {
                var coreBrainAccessEntries = await this.brainAccessEntryCache.GetBrainAccessEntriesForBrainAsync(request.BrainId);
                foreach (var entry in coreBrainAccessEntries)
                {
                    brainAccessEntries.Add(entry);
                }
            }

            // Each exporter progress report rewrites and rebroadcasts the same notification. The
            // notification gets the progress truncated to an int, while progressDelegate receives
            // the unrounded double.
            await this.jsonExporter.ExportAsync(request, brainAccessEntries, false, new(0, 0, 0, 0), (message, progress) =>
            {
                notification.Message = message;
                notification.Progress = (int)progress;
                this.notificationManager.BroadcastNotification(notification);
                progressDelegate?.Invoke(message, progress);
            });

            notification.Message = GetText("Export.CleaningUp");
            // The 95 here is fixed after the exporter returns, leaving the rest of the range for
            // moving the archive and cleaning up.
            notification.Progress = 95;
            this.notificationManager.BroadcastNotification(notification);
            progressDelegate?.Invoke(notification.Message, notification.Progress);

            //Move resulting archive from mergeDirectory to export destination.
            if (File.Exists(destinationFile))
            {
                File.Delete(destinationFile);
            }
            // This method has no try/finally, so an exception anywhere propagates. The job's sync
            // data is then not deleted, and the notification is left at its last progress.
            await this.syncDataStore.MoveFileToPathAsync(request.Id, SyncDataType.Root, "local.brz", destinationFile);

            await this.syncDataStore.DeleteAsync(request.Id);

            notification.Message = GetText("Export.Finished");
            notification.Progress = 100;
            // Switching to a Long duration lets the finished message expire by itself instead of
            // waiting for the user to dismiss it.
            notification.Duration = Notification.DurationType.Long;
            this.notificationManager.BroadcastNotification(notification);
            progressDelegate?.Invoke(notification.Message, notification.Progress);
        }

        /// <summary>
        /// Every call builds a fresh notification with Id set to jobId, so each broadcast takes the
        /// place of the previous progress entry for the job, until VerifyAndImportAsync closes it.
        /// </summary>
        private void OnStatusUpdate(Guid jobId, ImportStatusStep step, int totalItemCount, int completedItemCount)
        {
            var notification = Notification.CreateSystemNotification("", Notification.DurationType.UntilDimiss, NotificationProgressIndicator.Determinate);
            notification.Id = jobId;

            var minPercentage = 0;
            // These stay 0 for any step not listed below, so such a step always reports Progress
            // 0.
            var maxPercentage = 0;

            if (step == ImportStatusStep.InsertingAttachments)
            {
                notification.Message = "Processing Attachment Records";
                minPercentage = 0;
                maxPercentage = 15;
            }
            else if (step == ImportStatusStep.InsertingLinks)
            {
                notification.Message = "Processing Links";
                minPercentage = 15;
                maxPercentage = 30;
            }
            else if (step == ImportStatusStep.InsertingThoughts)
            {
                notification.Message = "Processing Thoughts";
                minPercentage = 30;
                maxPercentage = 45;
            }
            else if (step == ImportStatusStep.InsertingCalendarEvents)
            {
                notification.Message = "Processing Events";
                minPercentage = 45;
                maxPercentage = 55;
            }
            else if (step == ImportStatusStep.BrainSettings)
            {
                notification.Message = "Processing Internal Items";
                minPercentage = 55;
                maxPercentage = 65;
            }
            else if (step == ImportStatusStep.MovingAttachments)
            {
                notification.Message = "Processing Attachment Files";
                minPercentage = 65;
                maxPercentage = 85;
            }
            else if (step == ImportStatusStep.Icons)
            {
                notification.Message = "Processing Internal Items";
                minPercentage = 85;
                maxPercentage = 100;
            }

            // Float division gives the fraction of the current step that is done. For example,
            // InsertingLinks with 50 of 200 items gives 0.25, a range of 15 × 0.25 = 3.75,
            // Progress (int)(15 + 3.75) = 18 and SubProgress 25.
            var percentageComplete = (float)completedItemCount / totalItemCount;
            var absolutePercentageRange = (maxPercentage - minPercentage) * (percentageComplete);

            notification.Progress = (int)( minPercentage + absolutePercentageRange );
            notification.SubProgressIndicator = NotificationProgressIndicator.Determinate;
            notification.SubProgress = (int)(percentageComplete * 100);

            this.notificationManager.BroadcastNotification(notification);
        }
    }
}
