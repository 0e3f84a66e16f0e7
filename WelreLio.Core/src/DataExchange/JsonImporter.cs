/*
 * Imports the processed output of a data exchange job into the brain's store, reading a metadata
 * record and then one JSON file per entity kind through a shared batched inserter that inserts new
 * entities and updates existing ones. The order matters: attachments first, then links, thoughts,
 * calendar events and internal items. Each earlier pass fills dictionaries that later passes read,
 * such as attachment dates per link and type IDs per thought. When deletions are enabled, local
 * tombstones for entities present in this import are removed and incoming tombstones are applied.
 * Attachment files are then copied into the blob store, with read-only attachment folders unlocked
 * around the writes on client environments.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;

namespace WelreLio.Core.DataExchange
{
    /// <summary>
    /// Imports the processed export files of a data exchange job into welrelio store in a fixed
    /// order: attachments, links, thoughts, calendar events, the internal files, remote deletions
    /// and finally the attachment file copies.
    /// </summary>
    public class JsonImporter
    {
        /// <summary>
        /// Only its EnvironmentType is read, to decide whether attachment folders are unlocked and
        /// relocked around the import.
        /// </summary>
        private readonly BackendPlatformInfo _backendPlatformInfo;

        private readonly ICoreBlobStore blobStore;
        private readonly ISyncDataStore syncDataStore;
        private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
        private readonly IBrainDataConnectionManager brainDataConnectionManager;
        private readonly INativeCoreUtilities nativeCoreUtilities;

        /// <summary>
        /// Created in the constructor under this class's full type name; every progress, warning
        /// and error message of the import goes through it.
        /// </summary>
        private readonly IDataExchangeLogger dataExchangeLogger;

        // Thresholds for recording updates of number of entities imported
        private const int REPORTING_FREQUENCY = 5000;
        // Number of records per transaction block
        private const int COMMIT_BATCH_SIZE = 10000;

        // Threahold to force a synchronous GC during large attachment import operations to reduce memory footprint
        private const int ATTACHMENT_FORCE_GC_FREQUENCY = 10000;

        /// <summary>
        /// Caps the per-file set of inserted IDs that is used to skip duplicates, which bounds its
        /// memory; once 500,000 IDs are held, later duplicates in the same file are no longer
        /// detected.
        /// </summary>
        private const int MAX_IDS_TO_TRACK = 500000;

        public JsonImporter(
            BackendPlatformInfo backendPlatformInfo,
            ICoreBlobStore blobStore,
            ISyncDataStore syncDataStore,
            IBrainFilePathResolverFactory brainFilePathResolverFactory,
            IBrainDataConnectionManager brainDataConnectionManager,
            INativeCoreUtilities nativeCoreUtilities,
            IDataExchangeLoggerProvider dataExchangeLoggerProvider)
        {
            _backendPlatformInfo = backendPlatformInfo;

            this.blobStore = blobStore;
            this.syncDataStore = syncDataStore;
            this.brainFilePathResolverFactory = brainFilePathResolverFactory;
            this.brainDataConnectionManager = brainDataConnectionManager;
            this.nativeCoreUtilities = nativeCoreUtilities;
            this.dataExchangeLogger = dataExchangeLoggerProvider.GetLogger(typeof(WelreLio.Core.DataExchange.JsonImporter).FullName);
        }

        /// <summary>
        /// Logs a debug line each time count is a multiple of 5000 and an info line when count
        /// reaches total. For example, count 5000 of total 12000 logs "Inserted 5,000 of 12,000
        /// (41.67%)". Callers call it after each increment, so a file with no items never logs a
        /// finish line.
        /// </summary>
        public async Task HandleProgressLoggingAsync(IDataExchangeJob sync, string objectName, int total, int count)
        {
            if (count % REPORTING_FREQUENCY == 0)
            {
                var percentage = count * 100.0 / total;
                await dataExchangeLogger.LogAsync(LogLevel.Debug, sync, $"Inserted {count:N0} of {total:N0} ({percentage:N2}%) {objectName} objects.");
            }

            if (count == total)
            {
                // Anything after a "|" is dropped from the finish message, so "InternalItems |
                // FieldInstance" becomes "InternalItems". Because the six internal files share one
                // running total, only the last of them reaches count == total and logs the finish.
                string truncatedName = objectName;
                if (truncatedName.IndexOf("|") != -1)
                {
                    truncatedName = truncatedName.Remove(truncatedName.IndexOf("|")).Trim();
                }

                await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Finished {truncatedName} - Inserted {count:N0}");
            }
        }

        /// <summary>
        /// Runs every import pass in sequence and returns the thoughts whose attachments changed,
        /// together with each thought's latest display modification date. statusDelegate receives
        /// the job ID, step, total and count after every entity. failedObjectDelegate receives
        /// entities whose insert or update threw. A null evictor skips all cache-eviction
        /// bookkeeping. Any exception is logged and rethrown, so a failed import never returns a
        /// partial result.
        /// </summary>
        public async Task<JsonImportResult> ImportAsync(
            IDataExchangeJob sync,
            bool shouldProcessDeletions,
            Evictor? evictor,
            CancellationToken? cancellationToken,
            Action<Guid, ImportStatusStep, int, int> statusDelegate,
            Action<SyncEntityBase> failedObjectDelegate)
        {
            try
            {
                DataExchangeMetaData syncMetaData;
                // The first line of meta.json is one JSON object with the brain ID, the exchange
                // format version and the per-attachment file states that later decide which files
                // get copied.
                using (var metaReader = await syncDataStore.GetReaderAsync(sync.Id, SyncDataType.Processed, "meta.json"))
                {
                    var syncMetaDataJson = await metaReader.ReadLineAsync();
                    syncMetaData = JsonConvert.DeserializeObject<DataExchangeMetaData>(syncMetaDataJson);
                }

                await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Importing Brain {syncMetaData.BrainId} (Exchange Format {syncMetaData.ExchangeFormatVersion})");

                // Collects the ID of every entity read from the files that take part in it; the
                // set stays null when deletions are off, which makes the inserter skip the
                // tracking.
                var remoteModifiedEntityIds = shouldProcessDeletions ? new HashSet<Guid>() : null;

                // These collections are shared by the pass lambdas below and are filled in pass
                // order. Links read linkAttachmentMaxDates, thoughts read
                // thoughtToThoughtTypeDict, and all three passes raise values in
                // thoughtDisplayModDates.
                var thoughtIdsWithAttachmentChanges = new HashSet<Guid>();
                var thoughtDisplayModDates = new Dictionary<Guid, DateTime>();
                var linkAttachmentMaxDates = new Dictionary<Guid, DateTime>();

                // Attachments whose files must be copied after all records are stored, and the
                // source IDs whose attachment folders are unlocked for that copy and locked again
                // at the end.
                var attachmentsToMove = new List<Attachment>();
                var attachmentFoldersToLock = new HashSet<Guid>();

                var thoughtToThoughtTypeDict = new Dictionary<Guid, Guid>();
                var insertedAttachmentCount = 0;
                // The count is taken before reading, so the progress total is known while entities
                // stream in.
                var totalAttachmentCount = await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "attachments.json");
                await JsonInserterAsync<Attachment>(sync, "attachments.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async attachment =>
                {
                    if (attachment.SourceType == Attachment.EntityType.Thought)
                    {
                        thoughtIdsWithAttachmentChanges.Add(attachment.SourceId);
                        // Keeps the newest attachment date per thought. For example, attachments
                        // dated 10:00 and 09:00 on the same thought leave 10:00.
                        if (!thoughtDisplayModDates.TryGetValue(attachment.SourceId, out DateTime existingDate) ||
                            attachment.ModificationDateTime > existingDate)
                        {
                            thoughtDisplayModDates[attachment.SourceId] = attachment.ModificationDateTime;
                        }
                    }
                    else if (attachment.SourceType == Attachment.EntityType.Link)
                    {
                        // Same maximum per link, read by the link pass so a link counts as
                        // modified when any of its attachments changed.
                        if (!linkAttachmentMaxDates.TryGetValue(attachment.SourceId, out DateTime existingLinkDate) ||
                            attachment.ModificationDateTime > existingLinkDate)
                        {
                            linkAttachmentMaxDates[attachment.SourceId] = attachment.ModificationDateTime;
                        }
                    }

                    if (attachment.SourceType == Attachment.EntityType.Thought)
                    {
                        evictor?.WithThoughts(new[] { attachment.SourceId });
                    }
                    else if (attachment.SourceType == Attachment.EntityType.Link)
                    {
                        // Note attachments on a link are recorded as a link eviction with
                        // noteExists set, and other link attachments as a plain link eviction.
                        if (attachment.IsNote)
                            evictor?.Links.Add(new EntityEviction(attachment.SourceId, noteExists: true));
                        else
                            evictor?.WithLinks(new[] { attachment.SourceId });
                    }


                    evictor?.WithAttachments(new[] { attachment.Id });

                    // Force note re-rendering to fix note html
                    if (attachment.IsNote)
                    {
                        evictor?.WithContentRefresh(attachment.SourceId, isNotesOnlyChange: true);
                    }

                    // Determine if we need to move the attachment
                    bool moveBlob;
                    // Decides whether the attachment goes on the copy list. Transferable files
                    // depend on the format version, internal and sub directories are always
                    // included, and all other types are left out.
                    if (attachment.IsTransferrableFile)
                    {
                        // For example, with format version 3 every transferable file is copied.
                        // With version 4, an attachment whose ID is missing from
                        // AttachmentFileStates, or has any state other than Included, is not
                        // copied.
                        if (syncMetaData.ExchangeFormatVersion < 4)
                        {
                            // V3 exports did not have AttachmentFileStates
                            // - all file content will have been included in the export
                            moveBlob = true;
                        }
                        else
                        {
                            // V4 & above exports: check state of attachment files 
                            moveBlob = syncMetaData.AttachmentFileStates.ContainsKey(attachment.Id)
                                && syncMetaData.AttachmentFileStates[attachment.Id] == AttachmentFileState.Included;
                        }
                    }
                    else if (attachment.Type == AttachmentType.InternalDirectory || attachment.Type == AttachmentType.SubDirectory)
                    {
                        // All exports will include the entire internal attachments folder structure, with or without files
                        moveBlob = true;
                    }
                    else
                    {
                        moveBlob = false;
                    }

                    if (moveBlob)
                    {
                        attachmentsToMove.Add(attachment);

                        // Deku Active Client & Web Api Only:
                        // * Stage read-only locks on incoming attachment directories
                        switch (_backendPlatformInfo.EnvironmentType)
                        {
                            case EnvironmentType.LegacyClient:
                            case EnvironmentType.DekuClient:
                                // NOTE: If the actor has write permission, we should not lock the attachment directory
                                if (!sync.AccessContext.CanWrite)
                                {
                                    attachmentFoldersToLock.Add(attachment.SourceId);
                                }
                                break;
                        }
                    }

                    insertedAttachmentCount++;
                    // The attachment pass reports its own total and count, separately from every
                    // later pass.
                    statusDelegate(sync.Id, ImportStatusStep.InsertingAttachments, totalAttachmentCount, insertedAttachmentCount);

                    await HandleProgressLoggingAsync(sync, "Attachment", totalAttachmentCount, insertedAttachmentCount);
                });

                var insertedLinkCount = 0;
                var totalLinkCount = await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "links.json");
                // Runs after the attachment pass so that linkAttachmentMaxDates is complete when
                // each link is read.
                await JsonInserterAsync<Link>(sync, "links.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async link =>
                {
                    evictor?.WithThoughts(new[] { link.ThoughtIdA, link.ThoughtIdB });

                    // Track link modification date combined with any attachment dates attached to this link
                    var linkDate = link.ModificationDateTime;
                    // The date pushed to the thoughts is the later of the link's own date and its
                    // newest attachment. For example, a link at 08:00 with an attachment at 12:00
                    // counts as 12:00.
                    if (linkAttachmentMaxDates.TryGetValue(link.Id, out DateTime attachmentDate) && attachmentDate > linkDate)
                    {
                        linkDate = attachmentDate;
                    }

                    // Track the display modified date on thoughts
                    // Except children of thoughts are not part of the ordering
                    if (link.Meaning != LinkMeaning.InstanceOf && link.Meaning != LinkMeaning.HasTag)
                    {
                        // For InstanceOf and HasTag links only ThoughtIdB is updated, while
                        // ThoughtIdB is updated for every meaning.
                        if (!thoughtDisplayModDates.TryGetValue(link.ThoughtIdA, out DateTime existingLinkMod) || linkDate > existingLinkMod)
                        {
                            thoughtDisplayModDates[link.ThoughtIdA] = linkDate;
                        }
                    }
                    if (!thoughtDisplayModDates.TryGetValue(link.ThoughtIdB, out DateTime existingLinkModB) || linkDate > existingLinkModB)
                    {
                        thoughtDisplayModDates[link.ThoughtIdB] = linkDate;
                    }

                    if (link.Kind == LinkKind.Type)
                    {
                        evictor?.WithTypesRefresh();
                    }

                    if (link.Meaning == LinkMeaning.InstanceOf || link.Meaning == LinkMeaning.TypeOf)
                    {
                        // Maps the child thought B to its type thought A. A later link for the
                        // same B overwrites the entry, and the thought pass reads the final value.
                        thoughtToThoughtTypeDict[link.ThoughtIdB] = link.ThoughtIdA;
                    }

                    // Check for updates to the pinned thoughts
                    if (link.ThoughtIdA == CoreUtilities.GetPinThoughtId(sync.BrainId))
                    {
                        evictor?.WithPinsRefresh();
                    }

                    insertedLinkCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingLinks, totalLinkCount, insertedLinkCount);
                    await HandleProgressLoggingAsync(sync, "Link", totalLinkCount, insertedLinkCount);
                });

                var insertedThoughtCount = 0;
                var totalThoughtCount = await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "thoughts.json");
                // Runs after the link pass so that type IDs collected from links can be written
                // onto each thought before it is stored.
                await JsonInserterAsync<Thought>(sync, "thoughts.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async thought => {
                    evictor?.WithThoughts(new[] { thought.Id });
                    if (thought.Kind == ThoughtKind.Type)
                    {
                      evictor?.WithTypesRefresh();
                    }

                    if (thought.Kind == ThoughtKind.Tag)
                    {
                      evictor?.WithTagsRefresh();
                    }

                    if (thoughtToThoughtTypeDict.ContainsKey(thought.Id))
                    {
                      // Assigned inside the delegate, which runs before the inserter stores the
                      // entity, so the stored thought carries the type ID taken from its link.
                      thought.TypeId = thoughtToThoughtTypeDict[thought.Id];
                    }

                    // Track the display modified date on thoughts
                    if (thoughtDisplayModDates.TryGetValue(thought.Id, out DateTime existingThoughtMod))
                    {
                        // The thought's own date only raises the value, so it competes with the
                        // attachment and link dates. For example, a thought at 09:00 with a link
                        // at 11:00 keeps 11:00.
                        if (thought.ModificationDateTime > existingThoughtMod)
                        {
                            thoughtDisplayModDates[thought.Id] = thought.ModificationDateTime;
                        }
                    }
                    else
                    {
                        thoughtDisplayModDates[thought.Id] = thought.ModificationDateTime;
                    }

                    insertedThoughtCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingThoughts, totalThoughtCount, insertedThoughtCount);
                    await HandleProgressLoggingAsync(sync, "Thoughts", totalThoughtCount, insertedThoughtCount);
                });

                var insertedCalendarEventCount = 0;
                var totalCalendarEventCount = await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "calendarevents.json");
                await JsonInserterAsync<CalendarEvent>(sync, "calendarevents.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async calendarEvent => {
                    evictor?.WithCalendarEvents(new[] { calendarEvent.Id });

                    insertedCalendarEventCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingCalendarEvents, totalCalendarEventCount, insertedCalendarEventCount);
                    await HandleProgressLoggingAsync(sync, "CalendarEvent", totalCalendarEventCount, insertedCalendarEventCount);
                });

                // Stops between the entity passes and the internal passes when cancellation was
                // requested.
                cancellationToken?.ThrowIfCancellationRequested();

                // One shared total across the six internal files, so the InsertingInternalItems
                // step moves from 0 to the combined count over all six passes.
                var insertedInternalItemCount = 0;
                var totalInternalItemCount = 0;
                totalInternalItemCount += await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "settings.json");
                totalInternalItemCount += await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "modificationlogs.json");
                totalInternalItemCount += await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "brainusers.json");
                totalInternalItemCount += await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "tombstones.json");
                totalInternalItemCount += await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "fielddefinitions.json");
                totalInternalItemCount += await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "fieldinstances.json");

                await JsonInserterAsync<BrainSetting>(sync, "settings.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async setting => {
                    evictor?.WithBrainSettingsRefresh();

                    // Any setting triggers a settings refresh, and the wallpaper location setting
                    // also triggers a wallpaper refresh.
                    if (setting.GetBrainSettingKey() == BrainSettingKey.WallpaperImageLocation)
                    {
                        evictor?.WithWallpaperRefresh();
                    }

                    insertedInternalItemCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingInternalItems, totalInternalItemCount, insertedInternalItemCount);
                    await HandleProgressLoggingAsync(sync, "InternalItems | BrainSetting", totalInternalItemCount, insertedInternalItemCount);
                });

                await JsonInserterAsync<ModificationLog>(sync, "modificationlogs.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async setting => {
                    insertedInternalItemCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingInternalItems, totalInternalItemCount, insertedInternalItemCount);
                    await HandleProgressLoggingAsync(sync, "InternalItems | ModificationLog", totalInternalItemCount, insertedInternalItemCount);
                });

                await JsonInserterAsync<BrainUser>(sync, "brainusers.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async user => {
                    insertedInternalItemCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingInternalItems, totalInternalItemCount, insertedInternalItemCount);
                    await HandleProgressLoggingAsync(sync, "InternalItems | BrainUser", totalInternalItemCount, insertedInternalItemCount);
                });

                // Incoming tombstones are kept in memory so the deletion step can group their IDs
                // by entity type.
                var tombstones = new List<Tombstone>();
                // Passes null instead of the ID set. A tombstone's ID is the deleted entity's ID,
                // so adding it would make the resurrection step below delete the very tombstones
                // just imported.
                await JsonInserterAsync<Tombstone>(sync, "tombstones.json", null, cancellationToken, failedObjectDelegate, async tombstone => {
                    tombstones.Add(tombstone);
                    evictor?.AddTombstone(tombstone);
                    insertedInternalItemCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingInternalItems, totalInternalItemCount, insertedInternalItemCount);
                    await HandleProgressLoggingAsync(sync, "InternalItems | Tombstone", totalInternalItemCount, insertedInternalItemCount);
                });

                await JsonInserterAsync<FieldDefinition>(sync, "fielddefinitions.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async fieldDefinition => {
                    evictor?.WithFieldDefinitions(new[] { fieldDefinition.Id });

                    insertedInternalItemCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingInternalItems, totalInternalItemCount, insertedInternalItemCount);
                    await HandleProgressLoggingAsync(sync, "InternalItems | FieldDefinition", totalInternalItemCount, insertedInternalItemCount);
                });

                await JsonInserterAsync<FieldInstance>(sync, "fieldinstances.json", remoteModifiedEntityIds, cancellationToken, failedObjectDelegate, async fieldInstance => {
                    evictor?.WithFieldInstances(new[] { fieldInstance.Id });

                    insertedInternalItemCount++;
                    statusDelegate(sync.Id, ImportStatusStep.InsertingInternalItems, totalInternalItemCount, insertedInternalItemCount);
                    await HandleProgressLoggingAsync(sync, "InternalItems | FieldInstance", totalInternalItemCount, insertedInternalItemCount);
                });

                // Deku Active Client & Web Api Only:
                // * Unlock staged attachment directories
                switch (_backendPlatformInfo.EnvironmentType)
                {
                    case EnvironmentType.LegacyClient:
                    case EnvironmentType.DekuClient:
                        // Unlocks the staged folders before any deletion or file copy writes into
                        // them.
                        LockUnlockAttachmentDirectories(sync.AccessContext, attachmentFoldersToLock, false);
                        break;
                }

                // Delete entities removed from remote
                if (shouldProcessDeletions)
                {
                    // Remove tombstones of entities that were modified remotely
                    await using (var conn = this.brainDataConnectionManager.GetConnection(sync.AccessContext))
                    {
                        // Any local tombstone whose ID was read in this import belongs to an
                        // entity the remote side still has or changed. The tombstone is removed so
                        // the entity is no longer treated as deleted.
                        var existingTombstoneIds = await conn.GetExistingEntityIdsAsync<Tombstone>(remoteModifiedEntityIds);
                        var resurrectIds = new HashSet<Guid>(existingTombstoneIds);

                        foreach (var resurrectId in resurrectIds)
                        {
                            await dataExchangeLogger.LogAsync(LogLevel.Debug, sync, $"Deleting Tombstone {resurrectId}");
                        }

                        await conn.DeleteAsync<Tombstone>(resurrectIds);
                        await conn.SaveChangesAsync();
                    }

                    // Tombstone IDs are split by entity type and applied as deletes. These are
                    // lazy queries over the tombstone list and are enumerated by the delete calls.
                    var thoughtIds = tombstones.Where(t => t.Type == Tombstone.EntityType.Thought).Select(t => t.Id);
                    var linkIds = tombstones.Where(t => t.Type == Tombstone.EntityType.Link).Select(t => t.Id);
                    var attachmentsIdsEnumerable = tombstones.Where(t => t.Type == Tombstone.EntityType.Attachment).Select(t => t.Id);
                    var fieldInstanceIds = tombstones.Where(t => t.Type == Tombstone.EntityType.FieldInstance).Select(t => t.Id);

                    await using (var conn = this.brainDataConnectionManager.GetConnection(sync.AccessContext))
                    {
                        // Materialised once because the IDs are used twice, first to load the
                        // attachments and then to delete them.
                        var attachmentIdsArray = attachmentsIdsEnumerable as Guid[] ?? attachmentsIdsEnumerable.ToArray();

                        // The attachment records are loaded before they are deleted, so their
                        // source IDs and types are still known for folder locking and blob removal
                        // afterwards.
                        var attachments = await conn.GetManyAsync<Attachment>(new HashSet<Guid>(attachmentIdsArray));
                        await conn.DeleteAsync<Thought>(thoughtIds);
                        await conn.DeleteAsync<Link>(linkIds);
                        await conn.DeleteAsync<Attachment>(attachmentIdsArray);
                        await conn.DeleteAsync<FieldInstance>(fieldInstanceIds);

                        await conn.SaveChangesAsync();

                        // Deku Active Client & Web Api Only:
                        // * Unlock and relock directories
                        switch (_backendPlatformInfo.EnvironmentType)
                        {
                            case EnvironmentType.LegacyClient:
                            case EnvironmentType.DekuClient:
                                // Unlocks the staged folders again. Without write permission, the
                                // folders of deleted attachments are added to the set, so the
                                // final lock also covers them.
                                LockUnlockAttachmentDirectories(sync.AccessContext, attachmentFoldersToLock, false);

                                if (!sync.AccessContext.CanWrite)
                                {
                                    foreach (var attachment in attachments)
                                    {
                                        attachmentFoldersToLock.Add(attachment.SourceId);
                                    }
                                }

                                break;
                        }

                        // Delete attachment blobs 
                        var deleteAttachmentBlobList = new HashSet<Attachment>(attachments.Where(a => a.IsInternalType));
                        // Only attachments of internal type have content in the blob store, so
                        // only their blobs are deleted.
                        this.blobStore.DeleteAttachments(sync.AccessContext, deleteAttachmentBlobList);
                    }
                }

                // Move or copy attachment files into each brain folder
                // Copy over any file blobs into welrelio's file store
                await using (var conn = this.brainDataConnectionManager.GetConnection(sync.AccessContext))
                {
                    // reportingIndex drives the periodic GC and status calls and counts only
                    // non-duplicate attachments.
                    var insertCount = 0;
                    var reportingIndex = 0;

                    // Create a set of processed source blob file paths
                    // This prevents duplicate attachments from causing an exception
                    var copiedSourcePaths = new HashSet<string>();

                    foreach (var attachment in attachmentsToMove)
                    {
                        cancellationToken?.ThrowIfCancellationRequested();

                        // The export stores each file under a folder named by its source ID,
                        // followed by the resolved relative attachment location.
                        var sourceLocation = Path.Combine(
                            attachment.SourceId.ToString(),
                            BrainFilePathResolver.ResolveRelativeAttachmentLocation(attachment));
                        // Two attachments that resolve to the same source path would write the
                        // same file twice, so the later one is skipped and is not counted in
                        // reportingIndex.
                        if (copiedSourcePaths.Contains(sourceLocation))
                        {
                            await dataExchangeLogger.LogAsync(LogLevel.Warn, sync,
                                $"Skipping copy of duplicate file attachment {attachment.Id} [{sourceLocation}]");
                            continue;
                        }

                        copiedSourcePaths.Add(sourceLocation);

                        // Runs at indices 0, 10000, 20000 and so on, so a collection always
                        // happens before the first copy.
                        if (reportingIndex % ATTACHMENT_FORCE_GC_FREQUENCY == 0)
                        {
                            await dataExchangeLogger.LogAsync(LogLevel.Debug, sync, $"Forcing GC at attachment: {reportingIndex} / {attachmentsToMove.Count}.");
                            GC.Collect();
                        }

                        // Status and a debug log every 100 copies, at indices 0, 100, 200 and so
                        // on. The last report can therefore show less than the full count.
                        if (reportingIndex % 100 == 0)
                        {
                            statusDelegate(sync.Id, ImportStatusStep.MovingAttachments, attachmentsToMove.Count, reportingIndex);
                            
                            await dataExchangeLogger.LogAsync(LogLevel.Debug, sync, $"Writing attachments: {reportingIndex} / {attachmentsToMove.Count}.");
                        }

                        try
                        {
                            // Directory attachments have no content to copy; only their container
                            // is created in the blob store.
                            if (attachment.Type == AttachmentType.InternalDirectory || attachment.Type == AttachmentType.SubDirectory)
                            {
                              //? Making sure the directory exists
                              blobStore.EnsureContainerExists(sync.AccessContext, attachment);
                            }
                            else
                            {
                                // The stream is opened read-only with zero offset and length
                                // arguments and is disposed after each write. overwrite lets a
                                // re-import replace an existing blob.
                                await using (var sourceStream = await syncDataStore.GetStreamAsync(sync.Id, SyncDataType.Processed, sourceLocation, FileAccess.Read, 0, 0))
                                {
                                    var writeResponse = await blobStore.WriteAttachmentAsync(
                                        sync.AccessContext,
                                        attachment,
                                        sourceStream,
                                        overwrite: true);
                                    // A failed write is only logged with its first error; the size
                                    // check and the loop still continue.
                                    if (!writeResponse.IsSuccess())
                                    {
                                        await dataExchangeLogger.LogAsync(LogLevel.Error, sync, $"Error copying attachment to blob store {writeResponse.Errors[0]}.");
                                    }

                                    var sourceFileSize = await syncDataStore.GetLengthAsync(sync.Id, SyncDataType.Processed, sourceLocation);
                                    // When the exported file size differs from the recorded
                                    // DataLength, the record is corrected. The update is staged on
                                    // this connection and saved once after the loop.
                                    if (sourceFileSize != attachment.DataLength)
                                    {
                                        attachment.DataLength = sourceFileSize;
                                        conn.UpdateSyncable(attachment);

                                        insertCount++;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception for one file is logged and the loop moves on to the
                            // next attachment, so one bad file never stops the rest.
                            await dataExchangeLogger.LogAsync(LogLevel.Error, sync, $"Exception during import of file {sourceLocation} with length {attachment.DataLength}: {ex}");
                        }

                        reportingIndex++;
                    }

                    // Stores all DataLength corrections staged during the copy loop in one save.
                    await conn.SaveChangesAsync();
                }

                // Deku Active Client & Web Api Only:
                // * Lock directories again after processing
                switch (_backendPlatformInfo.EnvironmentType)
                {
                    case EnvironmentType.LegacyClient:
                    case EnvironmentType.DekuClient:
                        // Locks every folder in the set once all writes are finished. This
                        // includes folders added during deletion, and runs even when the actor can
                        // write, in which case the set holds only those added folders.
                        LockUnlockAttachmentDirectories(sync.AccessContext, attachmentFoldersToLock, true);
                        break;
                }

                // The thought ID list comes only from thought-sourced attachments. The date
                // dictionary covers every thought touched by an attachment, link or thought
                // record.
                return new JsonImportResult(
                    thoughtIdsWithAttachmentChanges.ToList(),
                    thoughtDisplayModDates
                );
            }
            catch (Exception e)
            {
                // The exception is logged with the job context and rethrown unchanged to the
                // caller.
                await dataExchangeLogger.LogAsync(LogLevel.Error, sync, $"Exception detected in JsonImportResult.Import - this will be thrown: {e}");
                throw;
            }
        }

        /// <summary>
        /// Imports syncpoints.json as a separate step from ImportAsync, with no cancellation token
        /// and no ID tracking for deletions. A missing file is logged as a warning and skipped,
        /// which makes the method safe to call for jobs that have no sync points.
        /// </summary>
        public async Task InsertSyncPointsAsync(
            IDataExchangeJob sync,
            Action<Guid, ImportStatusStep, int, int> statusDelegate,
            Action<SyncEntityBase> failedObjectDelegate)
        {
            var insertCount = 0;
            await using (var conn = this.brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                if (!syncDataStore.Exists(sync.Id, SyncDataType.Processed, "syncpoints.json"))
                {
                    await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"No Sync Points. Skipping.");
                    return;
                }

                var totalSyncPointCount = await syncDataStore.CountItemsAsync(sync.Id, SyncDataType.Processed, "syncpoints.json");
                // The inserter opens its own connection. The delegate only counts and reports
                // progress, and returns a completed task because there is nothing to await.
                await JsonInserterAsync<SyncPoint>(sync, "syncpoints.json", null, null, failedObjectDelegate, syncPoint =>
                {
                    insertCount++;     
                    statusDelegate(sync.Id, ImportStatusStep.InsertingSyncPoints, totalSyncPointCount, insertCount);

                    return Task.CompletedTask;
                });
            }
        }

        /// <summary>
        /// Sets or clears the read-only lock on each source's attachments folder, resolving paths
        /// with the job's access context. Folders that do not exist on disk are passed over, so
        /// source IDs without a local folder are harmless.
        /// </summary>
        private void LockUnlockAttachmentDirectories(AccessContext accessContext, HashSet<Guid> sourceIds, bool locked)
        {
            var fileLocationService = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
            foreach (var sourceId in sourceIds)
            {
                var attachmentsDirectory = fileLocationService.ResolveAttachmentsDirectory(sourceId);

                if (Directory.Exists(attachmentsDirectory))
                {
                    nativeCoreUtilities.LockReadOnlyFolder(attachmentsDirectory, locked);
                }
            }
        }

        /// <summary>
        /// Shortens a thought's name and label to 1024 characters with a warning; other entity
        /// types pass through unchanged. A null label is left null.
        /// </summary>
        private void TrimFields<T>(IDataExchangeJob sync, T entity) where T : SyncEntityBase
        {
            if (entity is Thought thought)
            {
                if (thought.Name.Length > 1024)
                {
                    dataExchangeLogger.Log(LogLevel.Warn, sync, $"Thought name exceeds {1024} characters. Trimming. ThoughtId: {thought.Id}.");
                    thought.Name = thought.Name.Remove(1024);
                }
                if (thought.Label != null && thought.Label.Length > 1024)
                {
                    dataExchangeLogger.Log(LogLevel.Warn, sync, $"Thought label exceeds {1024} characters. Trimming. ThoughtId: {thought.Id}.");
                    thought.Label = thought.Label.Remove(1024);
                }
            }
        }
        
        /// <summary>
        /// Streams one processed JSON file of wrapped entities, calls the pass delegate on each
        /// entity and then inserts or updates it, committing in batches on fresh connections.
        /// failedObjectDelegate is an Action&lt;T&gt;, yet callers pass
        /// Action&lt;SyncEntityBase&gt;, which delegate contravariance allows. Exceptions from the
        /// delegate itself or from cancellation are not caught per entity, so they end the file and
        /// propagate.
        /// </summary>
        private async Task JsonInserterAsync<T>(
            IDataExchangeJob sync,
            string filename,
            HashSet<Guid> remoteModifiedEntityIds,
            CancellationToken? cancellationToken,
            Action<T> failedObjectDelegate,
            Func<T, Task> entityDelegateAsync) where T : SyncEntityBase, new()
        {
            var changeCount = 0;

            using (var reader = await syncDataStore.GetReaderAsync(sync.Id, SyncDataType.Processed, filename))
            {
                BrainDataConnection? conn = null;
                var insertedIds = new HashSet<Guid>();
                try
                {
                    conn = this.brainDataConnectionManager.GetConnection(sync.AccessContext);
                    // Change tracking is stopped on every connection this method opens, the first
                    // one and each batch replacement.
                    conn.StopTracking();

                    await foreach (var preProcessedEntity in JsonFileEntityStore.ReadEntitiesAsync<PreProcessedEntity<T>>(reader))
                    {
                        cancellationToken?.ThrowIfCancellationRequested();

                        // The ID is recorded before any insert attempt, so entities whose insert
                        // fails still count as modified remotely.
                        if (remoteModifiedEntityIds != null)
                        {
                            remoteModifiedEntityIds.Add(preProcessedEntity.Entity.Id);
                        }

                        // File and directory names are filtered before the delegate runs, so the
                        // attachment pass and the copy loop both use the cleaned Name and
                        // Location.
                        if (preProcessedEntity.Entity is Attachment attachment)
                        {
                            // Filter invalid characters from filenames
                            if (attachment.Type == AttachmentType.InternalFile ||
                                attachment.Type == AttachmentType.InternalDirectory ||
                                attachment.Type == AttachmentType.SubDirectory ||
                                attachment.Type == AttachmentType.SubFile)
                            {
                                var cleanName = WelreLio.Sys.Utils.FilterIllegalFilenameCharacters(attachment.Name, false, true);
                                var cleanLocation = WelreLio.Sys.Utils.FilterIllegalFilenameCharacters(attachment.Location, true, true);

                                if (cleanName != attachment.Name || cleanLocation != attachment.Location)
                                {
                                    await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Replacing illegal filename \"{attachment.Name}\" with \"{cleanName}\".");

                                    attachment.Name = cleanName;
                                    attachment.Location = cleanLocation;
                                }
                            }
                        }

                        // The delegate runs before storing so its changes to the entity, such as a
                        // thought's TypeId, are included in the insert or update.
                        await entityDelegateAsync(preProcessedEntity.Entity);

                        try
                        {
                            if (preProcessedEntity.Entity is ModificationLog tmodificationLog)
                            {
                                // Modification log old and new values are cut to their first 1024
                                // characters, with no warning logged; null values are left
                                // unchanged.
                                if (tmodificationLog.OldValue != null && tmodificationLog.OldValue.Length > 1024)
                                {
                                    tmodificationLog.OldValue = tmodificationLog.OldValue.Substring(0, 1024);
                                }
                                if (tmodificationLog.NewValue != null && tmodificationLog.NewValue.Length > 1024)
                                {
                                    tmodificationLog.NewValue = tmodificationLog.NewValue.Substring(0, 1024);
                                }
                            }
                            this.TrimFields(sync, preProcessedEntity.Entity);

                            // IsNew comes from the pre-processing wrapper. New entities are
                            // inserted, and all others are updated without broadcasting the
                            // change.
                            if (preProcessedEntity.IsNew)
                            {
                                // An ID already inserted from the same file is skipped with a
                                // warning. The set is local to this call, so duplicates across
                                // different files are not detected here.
                                if (insertedIds.Contains(preProcessedEntity.Entity.Id))
                                {
                                    await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Ignoring duplicate id \"{preProcessedEntity.Entity.Id}\".");
                                }
                                else
                                {
                                    await conn.InsertAsync(preProcessedEntity.Entity);
                                    if (insertedIds.Count < MAX_IDS_TO_TRACK)
                                    {
                                        insertedIds.Add(preProcessedEntity.Entity.Id);
                                    }
                                }
                            }
                            else
                            {
                                conn.UpdateSyncable(preProcessedEntity.Entity, broadcast: false);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing insert or update is logged and handed to
                            // failedObjectDelegate. The entity still counts toward the batch, and
                            // reading carries on with the next entity.
                            await dataExchangeLogger.LogAsync(LogLevel.Error, sync, $"Error inserting or updating entity {preProcessedEntity.Entity} - {preProcessedEntity.Entity.Id}. IsNew: {preProcessedEntity.IsNew}\n{e}");
                            failedObjectDelegate(preProcessedEntity.Entity);
                        }

                        changeCount++;

                        // Commits and swaps in a fresh connection when changeCount reaches 9,999,
                        // then 19,999 and so on, so each connection holds a bounded number of
                        // pending changes.
                        if (changeCount % COMMIT_BATCH_SIZE == COMMIT_BATCH_SIZE - 1)
                        {
                            await conn.SaveChangesAsync();
                            await conn.DisposeAsync();
                            conn = this.brainDataConnectionManager.GetConnection(sync.AccessContext);
                            conn.StopTracking();
                        }
                    }
                }
                finally
                {
                    // Runs on normal completion, cancellation or error, saving whatever was staged
                    // since the last batch before the connection is disposed.
                    if (conn != null)
                    {
                        await conn.SaveChangesAsync();
                        await conn.DisposeAsync();
                    }
                }
            }
        }
    }
}
