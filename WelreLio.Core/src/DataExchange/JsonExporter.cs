/*
 * Exports one brain's data for a sync request as a zip archive. Each entity kind is streamed from
 * its own database connection into a JSON file in the sync's Local area. The writer is disposed,
 * and then UpdateSyncSentIdAsync marks the rows just written. Attachment records are filtered by
 * client version, environment and light or full mode, which decides whose blobs are copied from
 * the blob store into the zip. metaData gathers a state per attachment across these steps and is
 * written to meta.json only after the blob loop. After that every JSON file is copied into the
 * same zip stream, so all writers must be closed before that point.
 */
using System.IO.Compression;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using WelreLio.Core.Data;
using System.Runtime.CompilerServices;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;

namespace WelreLio.Core.DataExchange;

public class JsonExporter
{
    /// <summary>
    /// Registers the code-page encodings with the process-wide Encoding registry, which .NET does
    /// not provide by default; a static constructor runs this once, before the first JsonExporter
    /// is created.
    /// </summary>
    static JsonExporter()
    {
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Created in the constructor from the logger provider with a fixed category string; every log
    /// call in this class goes through it.
    /// </summary>
    private readonly IDataExchangeLogger dataExchangeLogger;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
    private readonly ICoreBlobStore blobStore;
    private readonly ISyncDataStore syncDataStore;

    public JsonExporter(BackendPlatformInfo backendPlatformInfo, ICoreBlobStore blobStore, ISyncDataStore syncDataStore,
        IBrainDataConnectionManager brainDataConnectionManager, IBrainFilePathResolverFactory brainFilePathResolverFactory, IDataExchangeLoggerProvider dataExchangeLoggerProviderFactory)
    {
        _backendPlatformInfo = backendPlatformInfo;
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
        this.blobStore = blobStore;
        this.syncDataStore = syncDataStore;
        dataExchangeLogger = dataExchangeLoggerProviderFactory.GetLogger("WelreLio.Core.DataExchange.JsonExporter");
    }

    /// <summary>
    /// Limits which exported rows get their SyncSentId updated. When the query has no new sync
    /// point (DateTime.MinValue), all of them are updated. Otherwise only rows whose
    /// ModificationDateTime or SyncUpdateDateTime is no earlier than the sync point minus
    /// SYNC_TIME_TOLERANCE are updated. For example, with a sync point of 12:00 and a tolerance of
    /// five minutes, a row changed at 11:57 is updated and one changed at 11:50 is not.
    /// </summary>
    private async Task UpdateSyncSentIdAsync<T>(ExportRequest exportRequest, List<ExportedEntity> exportedEntities) where T : SyncEntityBase
    {
        IEnumerable<ExportedEntity> entitiesToUpdate;
        if (exportRequest.EntityQuery.NewSyncPointDateTime == DateTime.MinValue)
        {
            entitiesToUpdate = exportedEntities;
        }
        else
        {
            var toleranceDate = exportRequest.EntityQuery.NewSyncPointDateTime - SyncMerger.SYNC_TIME_TOLERANCE;
            // The Where is lazy. Count() below and UpdateSyncSentIdsAsync each evaluate the filter
            // again, so both see the same rows only because the exportedEntities list is not
            // changed in between.
            entitiesToUpdate = exportedEntities
                .Where(e => e.ModificationDateTime >= toleranceDate || e.SyncUpdateDateTime >= toleranceDate);
        }

        await using var conn = brainDataConnectionManager.GetConnection(exportRequest.AccessContext);
        var totalEntityCount = entitiesToUpdate.Count();

        // Uses its own connection, opened after the caller has closed the one used for reading.
        var affectedRowsCount = await conn.UpdateSyncSentIdsAsync<T>(exportRequest, entitiesToUpdate);
        // A count mismatch is only logged as a warning; the export goes on and the caller learns
        // nothing of it.
        if (affectedRowsCount != totalEntityCount)
            await dataExchangeLogger.LogAsync(LogLevel.Warn, exportRequest,
                $"Expected to update SyncSentId of {totalEntityCount:#,0} entities, but affected {affectedRowsCount:#,0}.");
    }

    /// <summary>
    /// Async iterator, so the connection opened here stays open until the consumer
    /// (WriteEntitiesAsync) finishes or abandons the enumeration; it is disposed when the iterator
    /// completes.
    /// </summary>
    private async IAsyncEnumerable<Thought> GetThoughtsAsync(ExportRequest request)
    {
        await using var conn = brainDataConnectionManager.GetConnection(request.AccessContext);

        // Temporary workaround for legacy NULL names.
        await foreach (var thought in conn.GetEntitiesForDataExchangeAsync<Thought>(request.EntityQuery))
        {
            if (thought.Name == null)
            {
                // Skipped thoughts never reach the JSON file, so they also get no SyncSentId
                // update.
                await dataExchangeLogger.LogAsync(LogLevel.Warn, request, $"Skipping Thought with NULL name: {thought.Id}");
                continue;
            }
            
            yield return thought;
        }
    }

    /// <summary>
    /// Convenience overload: passes an empty access list, so access.json is still written and added
    /// to the zip, but with no entries.
    /// </summary>
    public Task<ExportResult> ExportAsync(ExportRequest exportRequest, bool isLightExport,
        Version clientVersion, Action<string, double> statusUpdateDelegate)
    {
        return ExportAsync(exportRequest, new List<CoreBrainAccessEntry>(), isLightExport, clientVersion, statusUpdateDelegate);
    }
    
    /// <summary>
    /// The sections run in a fixed order: the entity JSON files, then access.json, then the
    /// attachment blobs, meta.json and the JSON files into the zip, and at last the archive sizes.
    /// transferrableAttachmentsInScope and metaData carry state from the attachments section to the
    /// zip section. An exception in any section ends the export; the finally blocks close only the
    /// writer open at that moment.
    /// </summary>
    public async Task<ExportResult> ExportAsync(ExportRequest sync,
        List<CoreBrainAccessEntry> brainAccessEntries, bool isLightExport, Version clientVersion,
        Action<string, double> statusUpdateDelegate)
    {
        var exportResult = new ExportResult();

        // metaData starts with the brain id and a fixed format number. AttachmentFileStates is
        // filled in the attachments and zip sections, and a later assignment for the same id
        // replaces an earlier one.
        var metaData = new DataExchangeMetaData() { BrainId = sync.BrainId, ExchangeFormatVersion = 5 };

        #region Thoughts

        {
            List<ExportedEntity> exportedThoughts;
            // The writer is disposed in finally even if writing throws, so the file is closed
            // before it is read back into the zip further down.
            var writerThoughts = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "thoughts.json");
            try
            {
                // The callback passes a percentage-like value of 10 for this stage, but only when
                // the running count is a multiple of 10. The exact final count is reported
                // separately after the file is done.
                exportedThoughts = await JsonFileEntityStore.WriteEntitiesAsync(GetThoughtsAsync(sync), writerThoughts, (count) =>
                {
                    if (count % 10 == 0)
                        statusUpdateDelegate(Localization.GetText("Export.ExportedThoughts", count.ToString("N0")), 10);
                });
            }
            finally
            {
                await writerThoughts.DisposeAsync();
            }

            // Runs only after the whole file has been written; if writing throws, no SyncSentId is
            // changed for this kind.
            await UpdateSyncSentIdAsync<Thought>(sync, exportedThoughts);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedThoughts.Count:#,0} Thoughts");
            statusUpdateDelegate(Localization.GetText("Export.ExportedThoughts", exportedThoughts.Count.ToString("N0")), 10);
        }

        #endregion

        #region Links

        {
            List<ExportedEntity> exportedLinks;
            // This connection lives only while the rows are read and written;
            // UpdateSyncSentIdAsync opens its own after this one is disposed.
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerLinks = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "links.json");
                try
                {
                    exportedLinks = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<Link>(sync.EntityQuery), writerLinks, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedLinks", count.ToString("N0")), 20);
                    });
                }
                finally
                {
                    await writerLinks.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<Link>(sync, exportedLinks);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedLinks.Count:#,0} Links");
            statusUpdateDelegate(Localization.GetText("Export.ExportedLinks", exportedLinks.Count.ToString("N0")), 20);
        }

        #endregion

        #region BrainSettings

        {
            List<ExportedEntity> exportedSettings;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerSettings = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "settings.json");
                try
                {
                    exportedSettings = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<BrainSetting>(sync.EntityQuery), writerSettings, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedSettings", count.ToString("N0")), 25);
                    });
                }
                finally
                {
                    await writerSettings.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<BrainSetting>(sync, exportedSettings);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedSettings.Count:#,0} Settings");
            statusUpdateDelegate(Localization.GetText("Export.ExportedSettings", exportedSettings.Count.ToString("N0")), 25);
        }

        #endregion

        #region Attachments

        // Declared outside the block because the zip section later reads which attachment blobs to
        // copy.
        List<Attachment> transferrableAttachmentsInScope;
        {
            List<ExportedEntity> exportedAttachments;
            // Holds every attachment record that will be written to attachments.json, including
            // those whose blob is not copied.
            var attachmentsInScope = new List<Attachment>();

            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var allAttachments = conn.GetEntitiesForDataExchangeAsync<Attachment>(sync.EntityQuery);
                await foreach (var attachment in allAttachments)
                {
                    // Uses the non-short-circuit &, so both sides are always evaluated. The check
                    // is true for clients older than IncludeCustomInputBindingsAttachment when the
                    // attachment's SourceId equals the brain id that UserMetaBrainHelper gives for
                    // the requesting user.
                    var webPreviewIssue = clientVersion < Attachment.IncludeCustomInputBindingsAttachment
                                          & attachment.SourceId == UserMetaBrainHelper.GetBrainId(sync.AccessContext.UserId);

                    // Keyboard-shortcut files that fall under that check are marked Excluded. They
                    // are left out of attachments.json and out of the SyncSentId update.
                    if (webPreviewIssue && attachment.IsKeyboardShortcutsFile)
                    {
                        metaData.AttachmentFileStates[attachment.Id] = AttachmentFileState.Excluded;
                        continue;
                    }
                    
                    attachmentsInScope.Add(attachment);
                }

                // Revert requests are honoured only in the Server and VulcanApi environments;
                // elsewhere AttachmentsToRevert is ignored.
                if (_backendPlatformInfo.EnvironmentType is EnvironmentType.Server or EnvironmentType.VulcanApi)
                {
                    if (sync.AttachmentsToRevert != null)
                    {
                        var attachmentIdsToRevert = new List<Guid>();
                        foreach (var attachmentIdToRevert in sync.AttachmentsToRevert)
                        {
                            // A linear search over the current scope for each requested id; ids
                            // already in the delta are skipped so the same attachment is not added
                            // twice.
                            var attachmentExistsInDelta = attachmentsInScope.Any(a => a.Id == attachmentIdToRevert);
                            if (attachmentExistsInDelta)
                            {
                                await dataExchangeLogger.LogAsync(LogLevel.Info, sync,
                                    $"Ignoring revert request for Attachment {attachmentIdToRevert} because it is already part of the delta.");
                                continue;
                            }

                            attachmentIdsToRevert.Add(attachmentIdToRevert);
                        }
                        
                        // The HashSet collapses duplicate ids in the request before the records
                        // are fetched by id.
                        var attachmentsToRevertFromServer = await conn.GetManyAsync<Attachment>(new HashSet<Guid>(attachmentIdsToRevert));
                        
                        attachmentsInScope.AddRange(attachmentsToRevertFromServer);
                    }
                }

                // Sorting by Id gives attachments.json, and so the order of blobs in the zip, a
                // stable order, with reverted records mixed in among the rest.
                attachmentsInScope = attachmentsInScope.OrderBy(a => a.Id).ToList();
                
                // Attachments with invalid file paths are only flagged on the result and logged;
                // they stay in scope and are still exported.
                var invalidPathAttachments = attachmentsInScope.Where(a => a.HasInvalidFilePath()).ToList();
                if (invalidPathAttachments.Count > 0)
                {
                    exportResult.ContainsInvalidInternalPaths = true;
                    exportResult.InvalidInternalPathsLogDetails = UnsafeAttachmentPathLogFormatter.Format(invalidPathAttachments);

                    foreach (var attachment in invalidPathAttachments)
                    {
                        await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"File for Attachment {attachment.Id} has illegal characters in its name: {attachment.Location}. Name: {attachment.Name}");
                    }
                }
                
                // Only internal-type attachments are checked; a Location of 151 characters is
                // flagged and one of 150 is not. Like the invalid paths, these are only reported
                // and stay in the export.
                var longInternalPathAttachments = attachmentsInScope.Where(a => a.IsInternalType && a.Location.Length > 150).ToList();
                if (longInternalPathAttachments.Count > 0)
                {
                    exportResult.ContainsLongInternalPath = true;
                    var messageBuilder = new StringBuilder();
                    foreach (var attachment in longInternalPathAttachments)
                    {
                        messageBuilder.Append($"SourceId: {attachment.SourceId}" +
                                              $"  -  Path: {attachment.Location}\n");
                    }

                    var resultMessage = messageBuilder.ToString();

                    await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Encountered {longInternalPathAttachments.Count} internal attachments with long paths:\n{resultMessage}");
                }

                var writerAttachments = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "attachments.json");
                try
                {
                    // The list is already loaded, so the whole filtered scope is written,
                    // including records whose blob the steps below will not copy.
                    exportedAttachments = await JsonFileEntityStore.WriteEntitiesAsync(attachmentsInScope, writerAttachments, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedAttachments", count.ToString("N0")), 34);
                    });
                }
                finally
                {
                    await writerAttachments.DisposeAsync();
                }

                transferrableAttachmentsInScope = new List<Attachment>();
                // Compared with IncludeHiddenAttachmentsTextVersion; the full-export branch uses
                // this to leave out HiddenAttachmentsText blobs for older clients.
                var isPreV45Client = clientVersion < Attachment.IncludeHiddenAttachmentsTextVersion;

                // In a light export, every record either goes onto the transfer list or is marked
                // ExcludedLight, as IsLightTransferrableFile decides with the two version flags.
                if (isLightExport)
                {
                    var isPreV45Format = clientVersion < Attachment.ExcludeImagesFromLightExportVersion;
                    foreach (var attachment in attachmentsInScope)
                    {
                        if (attachment.IsLightTransferrableFile(isPreV45Format, true, !isPreV45Client))
                            transferrableAttachmentsInScope.Add(attachment);
                        else
                            metaData.AttachmentFileStates[attachment.Id] = AttachmentFileState.ExcludedLight;
                    }
                }
                else
                {
                    // In a full export, records that fail IsTransferrableFile are dropped without
                    // any entry in AttachmentFileStates.
                    var transferrableAttachments =
                        attachmentsInScope.Where(a => a.IsTransferrableFile).ToList();

                    if (isPreV45Client)
                    {
                        // For pre 45 clients, only exclude AttachmentsText on full exports (light exports dont even
                        // sync AttachmentsText)
                        foreach (var attachment in transferrableAttachments)
                        {
                            // Older clients on a full export get HiddenAttachmentsText records
                            // marked ExcludedLight instead of having their blobs copied.
                            if (attachment.Type == AttachmentType.HiddenAttachmentsText)
                                metaData.AttachmentFileStates[attachment.Id] = AttachmentFileState.ExcludedLight;
                            else
                                transferrableAttachmentsInScope.Add(attachment);
                        }
                    }
                    else
                        transferrableAttachmentsInScope = transferrableAttachments;
                }
                // Drops the reference to the full scope list before the zip section; only the
                // transfer list is used from here on.
                attachmentsInScope = null;
            }

            // exportedAttachments covers every record written to attachments.json, so records
            // whose blob is left out still get their SyncSentId updated.
            await UpdateSyncSentIdAsync<Attachment>(sync, exportedAttachments);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedAttachments.Count:#,0} Attachments");
            statusUpdateDelegate(Localization.GetText("Export.ExportedAttachments", exportedAttachments.Count.ToString("N0")), 34);
        }

        #endregion

        #region ModificationLogs

        {
            List<ExportedEntity> exportedModificationLogs;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerModificationLogs = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "modificationlogs.json");
                try
                {
                    exportedModificationLogs = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<ModificationLog>(sync.EntityQuery), writerModificationLogs, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedModificationLogs", count.ToString("N0")), 36);
                    });
                }
                finally
                {
                    await writerModificationLogs.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<ModificationLog>(sync, exportedModificationLogs);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedModificationLogs.Count:#,0} ModificationLogs");
            statusUpdateDelegate(Localization.GetText("Export.ExportedModificationLogs", exportedModificationLogs.Count.ToString("N0")), 36);
        }

        #endregion

        #region BrainUsers

        {
            List<ExportedEntity> exportedBrainUsers;
            await using (var sourceConn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                // BrainUser rows with an empty UserId are filtered out while reading, so they are
                // neither written nor marked as sent.
                var brainUsers = sourceConn.GetEntitiesForDataExchangeAsync<BrainUser>(sync.EntityQuery, (b) => b.UserId != Guid.Empty);
                var writerUsers = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "brainusers.json");
                try
                {
                    exportedBrainUsers = await JsonFileEntityStore.WriteEntitiesAsync(brainUsers, writerUsers, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedBrainUsers", count.ToString("N0")), 37);
                    });
                }
                finally
                {
                    await writerUsers.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<BrainUser>(sync, exportedBrainUsers);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedBrainUsers.Count:#,0} BrainUsers");
            statusUpdateDelegate(Localization.GetText("Export.ExportedBrainUsers", exportedBrainUsers.Count.ToString("N0")), 37);
        }

        #endregion

        #region SyncPoints

        {
            List<ExportedEntity> exportedSyncPoints;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerSyncPoints = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "syncpoints.json");
                try
                {
                    exportedSyncPoints = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<SyncPoint>(sync.EntityQuery), writerSyncPoints, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedSyncPoints", count.ToString("N0")), 38);
                    });
                }
                finally
                {
                    await writerSyncPoints.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<SyncPoint>(sync, exportedSyncPoints);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedSyncPoints.Count:#,0} SyncPoints");
            statusUpdateDelegate(Localization.GetText("Export.ExportedSyncPoints", exportedSyncPoints.Count.ToString("N0")), 38);
        }

        #endregion

        #region Tombstones

        {
            List<ExportedEntity> exportedTombstones;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerTombstones = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "tombstones.json");
                try
                {
                    exportedTombstones = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<Tombstone>(sync.EntityQuery), writerTombstones, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedTombstones", count.ToString("N0")), 39);
                    });
                }
                finally
                {
                    await writerTombstones.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<Tombstone>(sync, exportedTombstones);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedTombstones.Count:#,0} Tombstones");
            statusUpdateDelegate(Localization.GetText("Export.ExportedTombstones", exportedTombstones.Count.ToString("N0")), 39);
        }

        #endregion

        #region Calendars

        {
            List<ExportedEntity> exportedCalendarEvents;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerCalendarEvents = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "calendarevents.json");
                try
                {
                    exportedCalendarEvents = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<CalendarEvent>(sync.EntityQuery), writerCalendarEvents, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedCalendarEvents", count.ToString("N0")), 40);
                    });
                }
                finally
                {
                    await writerCalendarEvents.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<CalendarEvent>(sync, exportedCalendarEvents);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedCalendarEvents.Count:#,0} CalendarEvents");
            statusUpdateDelegate(Localization.GetText("Export.ExportedCalendarEvents", exportedCalendarEvents.Count.ToString("N0")), 40);
        }

        #endregion

        #region FieldDefinitions

        {
            List<ExportedEntity> exportedFieldDefinitions;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerFieldDefinitions = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "fielddefinitions.json");
                try
                {
                    exportedFieldDefinitions = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<FieldDefinition>(sync.EntityQuery), writerFieldDefinitions, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedFieldDefinitions", count.ToString("N0")), 40);
                    });
                }
                finally
                {
                    await writerFieldDefinitions.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<FieldDefinition>(sync, exportedFieldDefinitions);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedFieldDefinitions.Count:#,0} FieldDefinitions");
            statusUpdateDelegate(Localization.GetText("Export.ExportedFieldDefinition", exportedFieldDefinitions.Count.ToString("N0")), 40);
        }

        #endregion

        #region FieldInstances

        {
            List<ExportedEntity> exportedFieldInstances;
            await using (var conn = brainDataConnectionManager.GetConnection(sync.AccessContext))
            {
                var writerFieldInstances = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "fieldinstances.json");
                try
                {
                    exportedFieldInstances = await JsonFileEntityStore.WriteEntitiesAsync(conn.GetEntitiesForDataExchangeAsync<FieldInstance>(sync.EntityQuery), writerFieldInstances, (count) =>
                    {
                        if (count % 10 == 0)
                            statusUpdateDelegate(Localization.GetText("Export.ExportedFieldInstances", count.ToString("N0")), 40);
                    });
                }
                finally
                {
                    await writerFieldInstances.DisposeAsync();
                }
            }

            await UpdateSyncSentIdAsync<FieldInstance>(sync, exportedFieldInstances);
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {exportedFieldInstances.Count:#,0} FieldInstances");
            statusUpdateDelegate(Localization.GetText("Export.ExportedFieldInstances", exportedFieldInstances.Count.ToString("N0")), 40);
        }

        #endregion

        #region Export Brain Access

        {
            var writer = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "access.json");
            try
            {
                // Written without a progress callback and without a SyncSentId update.
                await JsonFileEntityStore.WriteEntitiesAsync(brainAccessEntries, writer);
            }
            finally
            {
                await writer.DisposeAsync();
            }
                           
            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {brainAccessEntries.Count} BrainAccessEntries");
            statusUpdateDelegate(Localization.GetText("Export.ExportedBrainAccess"), 41);
        }

        #endregion

        #region Create zip file

        // The zip stream stays open through the attachment blobs, meta.json and the JSON files.
        // Disposing it at the end of this block comes before the archive sizes are read below.
        await using (var zipOutputStream = await syncDataStore.GetZipOutputStreamAsync(sync.Id, SyncDataType.Local))
        {
            // Tracks the entry paths already written so the same path is not added to the archive
            // twice.
            var entries = new HashSet<string>();
            var count = 0;
            foreach (var att in transferrableAttachmentsInScope)
            {
                await using (var fileBlob = await blobStore.ReadAttachmentAsync(sync.AccessContext, att))
                {
                    // A missing blob marks the attachment ExcludedMissing and is logged as an
                    // error. The continue also skips count++, so the progress and the final count
                    // leave it out.
                    if (fileBlob.BlobExists == false)
                    {
                        metaData.AttachmentFileStates[att.Id] = AttachmentFileState.ExcludedMissing;
                        await dataExchangeLogger.LogAsync(LogLevel.Error, sync, $"Attempting to add Attachment blob to archive, but the blob does not exist. ID: {att.Id}, Location: {att.Location}");
                        continue;
                    }
                    string entryPath;
                    // The entry path depends on the attachment type and begins with SourceId. A
                    // NotesV9 attachment with Location "a.html" becomes "{SourceId}/Notes/a.html",
                    // while other types have their own .data subfolder. Icon ignores Location, so
                    // a second Icon for the same source ends on the same path.
                    if (att.Type == AttachmentType.NotesV9 || att.Type == AttachmentType.NotesAsset)
                    {
                        entryPath = $"{att.SourceId}/Notes/{att.Location}";
                    }
                    else if (att.Type == AttachmentType.MarkdownImage)
                    {
                        entryPath = $"{att.SourceId}/.data/md-images/{att.Location}";
                    }
                    else if (att.Type == AttachmentType.DynamicWallpaperImage)
                    {
                        entryPath = $"{att.SourceId}/.data/{att.Location}";
                    }
                    else if (att.Type == AttachmentType.Icon)
                    {
                        entryPath = $"{att.SourceId}/.data/Icon.png";
                    }
                    else if (att.Type == AttachmentType.HiddenAttachmentsText)
                    {
                        entryPath = $"{att.SourceId}/.data/attachments-text/{att.Location}";
                    }
                    else
                        entryPath = $"{att.SourceId}/{att.Location}";
                    // A duplicate path is logged and not written, but the attachment still falls
                    // through to be marked Included below.
                    if (entries.Contains(entryPath))
                    {
                        await dataExchangeLogger.LogAsync(LogLevel.Warn, sync, $"Zip entry already exists: {entryPath}. Duplicate attachment record for attachment {att.Id}?");
                    }
                    else
                    {
                        entries.Add(entryPath);
                        // On Server and VulcanApi, files whose extension is in
                        // UNCOMPRESSED_EXTENSIONS are stored with level 0. Other environments
                        // always use 6.
                        var zipCompressionSetting = 6; // 6 = default
                        
                        if (_backendPlatformInfo.EnvironmentType == EnvironmentType.Server || _backendPlatformInfo.EnvironmentType == EnvironmentType.VulcanApi)
                        {
                            // Lower-cased so "photo.JPG" gives ".jpg" and matches the list; only
                            // the last extension counts, so "a.tar.zip" gives ".zip".
                            var ext = Path.GetExtension(entryPath).ToLower();
                            if (UNCOMPRESSED_EXTENSIONS.Contains(ext))
                                zipCompressionSetting = 0; // turn off compression   
                        }
                        
                        FileManager.WriteToZipOutputStream(zipOutputStream, entryPath, fileBlob.Stream, zipCompressionSetting);
                    }

                    metaData.AttachmentFileStates[att.Id] = AttachmentFileState.Included;
                }

                count++;
                // This stage covers 40 to 70. For example, 20 of 80 files gives 40 + 20/80 × 30 =
                // 47.5. The division is safe because count is at least 1 here, so the list cannot
                // be empty.
                if (count % 10 == 0)
                    statusUpdateDelegate(Localization.GetText("Export.ExportedAttachmentFiles", count.ToString("N0"), transferrableAttachmentsInScope.Count.ToString("N0")), 40 + count / (double)transferrableAttachmentsInScope.Count * 30);
            }

            await dataExchangeLogger.LogAsync(LogLevel.Info, sync, $"Exported {count} Attachment Files");

            #region Meta

            {
                // Written only now, because the blob loop above sets the final states of the
                // attachments.
                var writerMeta = await syncDataStore.GetWriterAsync(sync.Id, SyncDataType.Local, "meta.json");
                try
                {
                    await JsonFileEntityStore.WriteEntitiesAsync(new[] { metaData }, writerMeta);
                }
                finally
                {
                    await writerMeta.DisposeAsync();
                }
            }
            
            #endregion

            #region Write Json Files to Zip

            {
                // The names must match the files written above, and their order sets the order of
                // entries in the archive, with meta.json first.
                var filesToAddToZip = new[] { "meta.json", "thoughts.json", "links.json", "settings.json", "attachments.json", "modificationlogs.json", "brainusers.json", "syncpoints.json", "tombstones.json", "calendarevents.json", "access.json", "fielddefinitions.json", "fieldinstances.json" };

                foreach (var fileToAdd in filesToAddToZip)
                {
                    await WriteToZipOutputStreamAsync(zipOutputStream, sync.Id, fileToAdd);
                }

                await dataExchangeLogger.LogAsync(LogLevel.Info, sync, "JSON files added to output");
            }

            #endregion
        }

        #endregion

        // Both sizes come from local.brz in the Root area and are read after the zip stream above
        // has been disposed.
        exportResult.CompressedLength = await syncDataStore.GetLengthAsync(sync.Id, SyncDataType.Root, "local.brz");
        using (var stream = await syncDataStore.GetStreamAsync(sync.Id, SyncDataType.Root,
                   "local.brz", FileAccess.Read, 0, 0))
        {
            exportResult.UncompressedLength = FileUtility.GetTotalUnzippedSize(stream);
        }

        return exportResult;
    }

    /// <summary>
    /// Copies one JSON file from the Local area into the archive root under its own name; no
    /// compression level is passed, unlike the attachment blobs.
    /// </summary>
    private async Task WriteToZipOutputStreamAsync(ZipOutputStream zipOutputStream, Guid syncId, string fileName)
    {
        await using var stream = await syncDataStore.GetStreamAsync(syncId, SyncDataType.Local, fileName, FileAccess.Read, 0, 0);
        FileManager.WriteToZipOutputStream(zipOutputStream, fileName, stream);
    }

    /// <summary>
    /// Checked against the lower-cased extension of each attachment entry path, and only in the
    /// Server and VulcanApi environments.
    /// </summary>
    private static readonly string[] UNCOMPRESSED_EXTENSIONS = { ".iso", ".jpg", ".mp4", ".png", ".wav", ".webp", ".zip" };
}
