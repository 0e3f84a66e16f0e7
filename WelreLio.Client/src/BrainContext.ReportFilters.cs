using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Graphics;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Color = WelreLio.Graphics.Color;
using WelreLio.Client.Connectors;
using ThoughtPasteResponseData = WelreLio.Core.ThoughtPasteResponseData;

namespace WelreLio.Client
{
    /// <summary>
    /// Primary context for working with a specific Brain.
    /// Provides access to all brain-related operations and state management.
    /// </summary>
    public abstract partial class BrainContext : IDisposable
    {
        /// <summary>
        /// Gets the icon attachment for a thought (first top-level picture attachment)
        /// </summary>
        public async Task<Attachment?> GetThoughtIconAttachmentAsync(Guid thoughtId)
        {
            // Every public operation opens an operation scope that lasts until the method returns,
            // including across the await.
            using var _ = BeginOperation();
            
            var attachmentsResponse = await GetTopLevelAttachmentsAsync(thoughtId, Attachment.EntityType.Thought);
            // A failed attachment lookup yields null, the same as when no picture attachment
            // exists.
            return attachmentsResponse.IsSuccess() ? 
                attachmentsResponse.Item.FirstOrDefault(a => a.Type == AttachmentType.Picture) : 
                null;
        }

        private async Task<string?> GetThoughtIconPathAsync(Guid thoughtId)
        {
            using var _ = BeginOperation();
            
            // Vulcan contexts keep the icon as a picture attachment, while other contexts resolve
            // it as a file path inside welrelio folder.
            if (IsVulcanBrainContext)
            {
                return (await GetThoughtIconAttachmentAsync(thoughtId))?.Location;
            }
            else
            {
                return BrainFilePathResolver.ResolveThoughtIconFilePath(thoughtId);
            }
        }
        
        /// <summary>
        /// Sets welrelio theme
        /// </summary>
        public async Task<BasicResponse> SetBrainThemeAsync(ThemeData theme, FileStream? fileStream = null)
        {
            using var _ = BeginOperation();
            
            var settings = (await GetBrainSettingListAsync()).Data;
            var resp = await BrainLogicConnector.SetBrainThemeAsync(Brain.Id, settings, theme, fileStream);
            // The wallpaper image is evicted from the cache after the theme is set, so the next
            // load reads the new file.
            RemoveImageFromCache(await GetWallpaperPathAsync());
            // The graph's brain object is refreshed from the tab-agnostic settings so it picks up
            // the new theme.
            BrainGraph.Brain.UpdateFromSettings(TabAgnosticBrainSettings);
            return resp;
        }
        
        public async Task<BasicResponse> SetBrainSettingAsync(BrainSettingKey key, string value)
        {
            // A single key is routed through the bulk method so it gets the same change detection
            // and reload.
            var dict = new Dictionary<BrainSettingKey, string> { { key, value } };
            return await SetBrainSettingsAsync(dict);
        }
        
        public async Task<BasicResponse> SetBrainSettingsAsync(Dictionary<BrainSettingKey, string> settingsToUpdate)
        {
            using var _ = BeginOperation();
            
            var settings = (await GetBrainSettingListAsync()).Data;
            // ToDictionary throws if two stored settings map to the same BrainSettingKey, so the
            // stored list must hold at most one entry per key.
            var currentSettings = settings.ToDictionary(s => s.GetBrainSettingKey(), s => s.Value);
            
            var changedSettings = settingsToUpdate
                .Where(kvp => !currentSettings.TryGetValue(kvp.Key, out var currentValue) || currentValue != kvp.Value)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Only keys whose value is absent from the stored list or differs from it are sent.
            // For example, sending {A: "1", B: "2"} when A is already "1" forwards only B.
            if (changedSettings.Count == 0)
            {
                // No changes detected, return success without making API call
                logger.Debug(LogMessage.Create("SetBrainSettingsAsync skipped - no settings changed"));
                return BasicResponse.CreateSuccess();
            }
            
            // The full current settings list is passed along with the changed subset, so the
            // connector receives both the old state and the changes.
            var resp = await BrainLogicConnector.SetBrainSettingsAsync(Brain.Id, settings, changedSettings);
            
            // Reload brain settings if the update was successful and brain graph is available
            if (resp.IsSuccess() && BrainGraph != null)
            {
                // Settings are reloaded only after a successful update and only when BrainGraph
                // exists. Listeners of BrainSettingsReloaded therefore see the new values.
                await BrainGraph.LoadBrainSettingsAsync();
                
                // Raise event to notify that brain settings have been reloaded
                BrainSettingsReloaded?.Invoke(this, EventArgs.Empty);
            }
            
            return resp;
        }

        /// <summary>
        /// Gets the current brain settings, applying any context-specific overrides.
        /// </summary>
        /// <param name="brainTabId">Brain tab identifier used to resolve tab-specific overrides (optional; pass Guid.Empty at app level).</param>
        /// <returns>Current brain settings or null if not available</returns>
        public BrainSettings GetCurrentBrainSettings(Guid brainTabId)
        {
            // Returns null while no graph is loaded, even though the return type is not marked
            // nullable.
            if (BrainGraph == null)
                return null;
            var settings = BrainGraph.BrainSettings;
            // The override hook can replace the settings per tab, and Guid.Empty asks for the
            // app-level result.
            if (OverrideBrainSettings != null)
                settings = OverrideBrainSettings(settings, brainTabId);
            return settings;
        }
        
        /// <summary>
        /// Pastes thoughts/branch from clipboard to a new location in the map
        /// </summary>
        /// <param name="destinationThoughtId">Target node, when null pasting will take place to an unused area of the map</param>
        public async Task<GenericResponse<ThoughtPasteResponseData>> PasteThoughtsAsync(Guid destinationThoughtId, ThoughtClipboardBundle bundle, bool pasteFromTextOutline = false, 
            bool wasDuplicated = false)
        {
            using var _ = BeginOperation();
            
            // The file system event processor stays paused while the paste runs. Files the paste
            // writes are then not picked up as outside changes, and the handle resumes it when the
            // method returns.
            using var handle = fileSystemEventProcessor.GetPauseHandle();
            return 
                await BrainLogicConnector.PasteThoughtsAsync(BrainId, destinationThoughtId, bundle, pasteFromTextOutline, wasDuplicated);
        }
        
        /// <summary>
        /// Resolves conflicts from a paste operation by applying user choices
        /// </summary>
        public async Task<GenericResponse<ThoughtClipboardBundle>> ResolvePasteConflictsAsync(
            Guid targetThoughtId, Guid bundleId, PasteConflictResponse pasteConflictResponse, bool pasteFromTextOutline = false)
        {
            using var _ = BeginOperation();
            
            // The processor is paused here for the same reason as in PasteThoughtsAsync, since
            // resolving conflicts also completes a paste.
            using var handle = fileSystemEventProcessor.GetPauseHandle();
            return await BrainLogicConnector.ResolvePasteConflictsAsync(BrainId, targetThoughtId, bundleId, pasteConflictResponse, pasteFromTextOutline);
        }
        
        /// <summary>
        /// Copies thoughts/branches to clipboard. Optionally restricts links to tags and types only (exclude User links).
        /// </summary>
        public async Task<GenericResponse<ThoughtClipboardBundle>> GetThoughtClipboardBundleAsync(
            List<Guid> thoughtIds, bool onlyTagAndTypeLinks)
        {
            using var _ = BeginOperation();
            return await BrainLogicConnector.GetThoughtClipboardBundleAsync(BrainId, thoughtIds, onlyTagAndTypeLinks);
        }

        /// <summary>
        /// Reads the content of an attachment file as a stream
        /// </summary>
        public async Task<BlobReadResponse> ReadAttachmentFileAsync(Guid attachmentId)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.ReadAttachmentFileAsync(BrainId, attachmentId);
        }
        
        /// <summary>
        /// A null result means no calendar filter applies. An empty set means the filter applies
        /// but no thought has events in the range.
        /// </summary>
        private async Task<HashSet<Guid>?> ThoughtsWithEventsInRangeIfNeededAsync(
            DateTime startTime, DateTime endTime, ReportTimeFilterType timeFilterType)
        {
            // Only needed for the ByCalendarEvent filter
            if (timeFilterType != ReportTimeFilterType.Event)
                return null;

            // ce.SourceId.Value throws if a thought-sourced calendar event has no SourceId, so
            // such events must always carry one.
            return new HashSet<Guid>(
                (await GetCalendarEventsAsync(startTime, endTime))
                    .CalendarEvents.Where(ce => ce.SourceType == CalendarEvent.EntityType.Thought)
                    .Select(ce => ce.SourceId.Value));
        }
        
        /// <summary>
        /// Gets thoughts filtered by the specified criteria
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtsByFilterAsync(Guid reportId,
            List<Guid> selectedTypes, List<Guid> tags, List<Guid> excludeTags, DateTime startModTime, DateTime endModTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, 
            string searchFilter)
        {
            // Event thoughts are gathered on the client before the report query and passed in as a
            // set of ids.
            var calendarEventThoughtIds = await ThoughtsWithEventsInRangeIfNeededAsync(startModTime, endModTime, timeFilterType);
            return await BrainLogicConnector.GetThoughtsByFilterAsync(
                Brain.Id, reportId, selectedTypes, tags, excludeTags, startModTime, endModTime, timeFilterType,
                maxResult, sorting, reportThoughtAccessType, searchFilter, calendarEventThoughtIds);
        }

        /// <summary>
        /// Gets the thoughts that were most recently modified.
        /// </summary>
        public async Task<List<Guid>> GetMostRecentlyModifiedThoughtIdsAsync(int count)
        {
            // Unlike the log-based queries, this call does not pass IncludeForgottenThoughts.
            return await BrainLogicConnector.GetMostRecentlyModifiedThoughtIdsAsync(
                Brain.Id, count, ShouldHidePrivateThoughts);
        }

        /// <summary>
        /// Gets the thoughts that changed most recently using the chronological action log.
        /// </summary>
        public async Task<List<(Guid ThoughtId, DateTime ActionTime)>> GetMostRecentlyModifiedThoughtIdsFromLogAsync(int count)
        {
            return await BrainLogicConnector.GetMostRecentlyModifiedThoughtIdsFromLogAsync(
                Brain.Id, count, IncludeForgottenThoughts, ShouldHidePrivateThoughts);
        }

        /// <summary>
        /// Gets thought IDs that changed after the specified time.
        /// </summary>
        public async Task<List<(Guid ThoughtId, DateTime ActionTime)>> GetThoughtIdsNewerThanAsync(DateTime newerThan, int count)
        {
            // The older bound is passed as null, so only the lower time bound applies.
            return await BrainLogicConnector.GetMostRecentlyModifiedThoughtIdsFromLogAsync(
                Brain.Id, count, newerThan: newerThan, olderThan: null, includeForgottenThoughts: IncludeForgottenThoughts, shouldHidePrivateThoughts: ShouldHidePrivateThoughts);
        }

        /// <summary>
        /// Gets thought IDs that changed before the specified time.
        /// </summary>
        public async Task<List<(Guid ThoughtId, DateTime ActionTime)>> GetThoughtIdsOlderThanAsync(DateTime olderThan, int count)
        {
            // The newer bound is passed as null, so only the upper time bound applies.
            return await BrainLogicConnector.GetMostRecentlyModifiedThoughtIdsFromLogAsync(
                Brain.Id, count, newerThan: null, olderThan: olderThan, includeForgottenThoughts: IncludeForgottenThoughts, shouldHidePrivateThoughts: ShouldHidePrivateThoughts);
        }

        /// <summary>
        /// Gets the thoughts that were most recently accessed.
        /// </summary>
        public async Task<List<(Guid ThoughtId, DateTime ActionTime)>> GetMostRecentlyAccessedThoughtIdsAsync(int count)
        {
            return await BrainLogicConnector.GetMostRecentlyAccessedThoughtIdsAsync(
                Brain.Id, count, IncludeForgottenThoughts, ShouldHidePrivateThoughts);
        }

        /// <summary>
        /// Gets the thoughts that were most recently created.
        /// </summary>
        public async Task<List<(Guid ThoughtId, DateTime ActionTime)>> GetMostRecentlyCreatedThoughtIdsAsync(int count)
        {
            return await BrainLogicConnector.GetMostRecentlyCreatedThoughtIdsAsync(
                Brain.Id, count, IncludeForgottenThoughts, ShouldHidePrivateThoughts);
        }
        
        /// <summary>
        /// Gets thought types used within the specified date range
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtTypesByFilterAsync(Guid reportId,
            DateTime startModTime, DateTime endModTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, 
            string searchFilter)
        {
            var calendarEventThoughtIds = await ThoughtsWithEventsInRangeIfNeededAsync(
                startModTime, endModTime, timeFilterType);
            return await BrainLogicConnector.GetThoughtTypesByFilterAsync(
                Brain.Id, reportId, startModTime, endModTime, timeFilterType,
                maxResult, sorting, reportThoughtAccessType, searchFilter, calendarEventThoughtIds);
        }
        
        /// <summary>
        /// Gets thought tags used within the specified date range
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtTagsByFilterAsync(Guid reportId,
            DateTime startModTime, DateTime endModTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, 
            string searchFilter)
        {
            var calendarEventThoughtIds = await ThoughtsWithEventsInRangeIfNeededAsync(
                startModTime, endModTime, timeFilterType);
            return await BrainLogicConnector.GetThoughtTagsByFilterAsync(
                Brain.Id, reportId, startModTime, endModTime, timeFilterType,
                maxResult, sorting, reportThoughtAccessType, searchFilter, calendarEventThoughtIds);
        }
        
        /// <summary>
        /// Gets thoughts that were forgotten within the specified date range
        /// </summary>
        public async Task<ReportResultResponse> GetForgottenThoughtsByFilterAsync(Guid reportId,
            DateTime startModTime, DateTime endModTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, 
            string searchFilter)
        {
            var calendarEventThoughtIds = await ThoughtsWithEventsInRangeIfNeededAsync(
                startModTime, endModTime, timeFilterType);
            return await BrainLogicConnector.GetForgottenThoughtsByFilterAsync(
                Brain.Id, reportId, startModTime, endModTime, timeFilterType,
                maxResult, sorting, reportThoughtAccessType, searchFilter, calendarEventThoughtIds);
        }

        /// <summary>
        /// Gets thoughts filtered by their attachments within the specified date range
        /// </summary>
        public async Task<ReportResultResponse> GetThoughtsByAttachmentsAsync(Guid reportId, AttachmentFilterType attachmentsFilter, string query, int minLength,
            DateTime startModTime, DateTime endModTime, ReportTimeFilterType timeFilterType, int maxResult, 
            ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter)
        {
            var calendarEventThoughtIds = await ThoughtsWithEventsInRangeIfNeededAsync(
                startModTime, endModTime, timeFilterType);
            return await BrainLogicConnector.GetThoughtsByAttachmentsAsync(
                Brain.Id, reportId, attachmentsFilter, query, minLength,
                startModTime, endModTime, timeFilterType, maxResult, sorting, reportThoughtAccessType, searchFilter,
                calendarEventThoughtIds);
        }
        
        /// <summary>
        /// Gets thoughts that have no parent links within the specified date range
        /// </summary>
        public async Task<ReportResultResponse> GetParentlessThoughtsByFilterAsync(Guid reportId,
            DateTime startModTime, DateTime endModTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, 
            string searchFilter)
        {
            var calendarEventThoughtIds = await ThoughtsWithEventsInRangeIfNeededAsync(
                startModTime, endModTime, timeFilterType);
            return await BrainLogicConnector.GetParentlessThoughtsByFilterAsync(
                Brain.Id, reportId, startModTime, endModTime, timeFilterType,
                maxResult, sorting, reportThoughtAccessType, searchFilter, calendarEventThoughtIds);
        }
        
        /// <summary>
        /// Gets thoughts that have duplicate names
        /// </summary>
        public async Task<ReportResultResponse> GetDuplicateNameThoughtsByFilterAsync(Guid reportId, 
            int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, string searchFilter)
        {
            // Duplicate names report doesn't filter by time
            return await BrainLogicConnector.GetDuplicateNameThoughtsByFilterAsync(
                Brain.Id, reportId, maxResult, sorting, 
                reportThoughtAccessType, searchFilter);
        }
        
        /// <summary>
        /// Gets thoughts that have zero links within the specified date range
        /// </summary>
        public async Task<ReportResultResponse> GetOrphanThoughtsByFilterAsync(Guid reportId,
            DateTime startModTime, DateTime endModTime,
            ReportTimeFilterType timeFilterType, int maxResult, ReportSortOrder sorting, ReportThoughtAccessType reportThoughtAccessType, 
            string searchFilter)
        {
            // This report does not use the calendar event id set, so ByCalendarEvent is handed
            // over as a plain time filter type.
            return await BrainLogicConnector.GetOrphanThoughtsByFilterAsync(
                Brain.Id, reportId, startModTime, endModTime, timeFilterType,
                maxResult, sorting, reportThoughtAccessType, searchFilter);
        }

        /// <summary>
        /// Used for list patching from the server.
        /// </summary>
        public async Task<ThoughtListResponse> GetThoughtListRangeAsync(Guid listId, int startIndex, int count, 
            bool includeForgottenThoughts = true, bool excludePrivateThoughts = false)
        {
            // The id subset comes from a list already held by the connector and is then loaded as
            // full thoughts with the given filters.
            var respRange = BrainLogicConnector.GetThoughtListRange(listId, startIndex, count);
            return await GetThoughtsAsync(respRange.IdSubset, includeForgottenThoughts, excludePrivateThoughts);
        }
        
        /// <summary>
        /// Sets thought icon from stream
        /// </summary>
        public async Task SetThoughtIconAsync(Guid thoughtId, Stream stream)
        {
            // This overload evicts the cached icon after the change, so the next load reads the
            // new image.
            await BrainLogicConnector.ChangeThoughtIconAsync(Brain.Id, thoughtId, stream);
            
            // Clear cache so updated icon is loaded
            RemoveImageFromCache(await GetThoughtIconPathAsync(thoughtId));
        }
        
        /// <summary>
        /// Makes the image the thought's dynamic wallpaper (null removes it) and shows the change.
        /// </summary>
        public async Task<StringResponse> SetThoughtDynamicWallpaperAsync(Guid thoughtId, string? sourceImageFilePath)
        {
            var response = await BrainLogicConnector.SetThoughtDynamicWallpaperAsync(Brain.Id, thoughtId, sourceImageFilePath);
            await SwitchToDynamicWallpaperIfNeededAsync(true);
            return response;
        }

        /// <summary>
        /// Sets the thought icon from a file path
        /// </summary>
        /// <param name="thoughtId">The thought ID</param>
        /// <param name="filePath">Path to the image file</param>
        /// <returns>Task representing the async operation</returns>
        public async Task SetThoughtIconAsync(Guid thoughtId, string filePath)
        {
            // The file stream is disposed before the cache eviction, so the file is closed by the
            // time the icon is reloaded.
            await using (var fileStream = File.OpenRead(filePath))
            {
                await BrainLogicConnector.ChangeThoughtIconAsync(Brain.Id, thoughtId, fileStream);
            }
            
            // Clear cache so updated icon is loaded
            RemoveImageFromCache(await GetThoughtIconPathAsync(thoughtId));
        }

        /// <summary>
        /// Sets whether forgotten thoughts should be included
        /// </summary>
        public async Task SetIncludeForgottenThoughtsAsync(bool value)
        {
            // Nothing happens if the value is unchanged, so there is no flush and no event.
            if (IncludeForgottenThoughts == value) return;
            
            IncludeForgottenThoughts = value;
            // The graph is flushed before the check and the event, so both see data filtered by
            // the new setting.
            await brainDataManager.FlushBrainGraphAsync(Brain);
            
            await CheckIfActiveThoughtWillBeHiddenAsync();
            
            ForgottenThoughtsChanged.RaiseAndForget(this, IncludeForgottenThoughts);
        }

        /// <summary>
        /// Sets whether private thoughts should be hidden
        /// </summary>
        public async Task SetHidePrivateThoughtsAsync(bool value)
        {
            if (ShouldHidePrivateThoughts == value) return;
            
            ShouldHidePrivateThoughts = value;
            // The graph is flushed before the check and the event, for the same reason as in
            // SetIncludeForgottenThoughtsAsync.
            await brainDataManager.FlushBrainGraphAsync(Brain);
            
            await CheckIfActiveThoughtWillBeHiddenAsync();
            
            // The event carries whether private thoughts are now shown, which is the inverse of
            // the stored flag.
            PrivateThoughtsChanged.RaiseAndForget(this, !ShouldHidePrivateThoughts);
            
            // The notification is broadcast only when hiding is switched on, never when it is
            // switched off.
            if(ShouldHidePrivateThoughts)
            {
                var notification = Notification.CreateBrainContextNotification(
                    Localization.GetText("Message.PrivateThoughtsHidden"), ContextId, Notification.DurationType.Short);
                notificationManager.BroadcastNotification(notification);
            }
        }
        
        /// <summary>
        /// Sets a new name for a link between two thoughts
        /// </summary>
        public async Task<LinkResponse> SetLinkNameAsync(string name, Guid linkId)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.SetLinkNameAsync(Brain.Id, linkId, name);
        }
        
        /// <summary>
        /// Sets the color for a link between two thoughts
        /// </summary>
        public async Task<LinkResponse> SetLinkColorAsync(Guid linkId, Color? color)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.SetLinkColorAsync(Brain.Id, linkId, color);
        }
        
        /// <summary>
        /// Sets the thickness for a link between two thoughts
        /// </summary>
        public async Task<LinkResponse> SetLinkThicknessAsync(int thick, Guid linkId)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.SetLinkThicknessAsync(Brain.Id, linkId, thick);
        }
        
        /// <summary>
        /// Sets the direction value for a link between two thoughts
        /// </summary>
        public async Task<LinkResponse> SetLinkDirectionValueAsync(int dirVal, Guid linkId)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.SetLinkDirValueAsync(Brain.Id, linkId, dirVal);
        }
        
        /// <summary>
        /// Updates multiple links with the specified color, thickness and direction in a single operation
        /// </summary>
        /// <param name="linkIds">List of link IDs to update</param>
        /// <param name="colorInt">New color as an integer, or null to remove color</param>
        /// <param name="thickness">New thickness value</param>
        /// <param name="direction">New direction value</param>
        public async Task<BasicResponse> PasteLinkPropertiesAsync(List<Guid> linkIds, int? colorInt, int thickness, int direction)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.PasteLinkPropertiesAsync(Brain.Id, linkIds, colorInt, thickness, direction);
        }
        
        /// <summary>
        /// Sets the type for a link between two thoughts
        /// </summary>
        /// <param name="linkId">The unique identifier of the link</param>
        /// <param name="typeId">The unique identifier of the new type</param>
        public async Task<LinkResponse> SetLinkTypeAsync(Guid linkId, Guid typeId)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.SetLinkTypeAsync(Brain.Id, linkId, typeId);
        }
        
        /// <summary>
        /// Creates a new link type with the specified name
        /// </summary>
        public async Task<LinkResponse> CreateLinkTypeAsync(string typeName)
        {
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.CreateLinkTypeAsync(Brain.Id, typeName);
        }
        
        /// <summary>
        /// Moves a link to connect different thoughts with a new relation type
        /// </summary>
        public async Task<LinkResponse> MoveLinkAsync(Guid brainId, Guid linkId, Guid thoughtA, Guid thoughtB, LinkRelation relation)
        {
            // This method uses the brainId passed in rather than Brain.Id, so callers must supply
            // the id of this context's brain.
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.MoveLinkAsync(brainId, linkId, thoughtA, thoughtB, relation);
        }
        
        /// <summary> Sets the pin index for a thought. </summary>
        public async Task<BasicResponse> SetPinToIndexAsync(Guid brainId, Guid thoughtId, int targetIndex)
        {
            // As in MoveLinkAsync, the caller supplies welrelio id.
            using var _ = BeginOperation();
            
            return await BrainLogicConnector.SetPinToIndexAsync(brainId, thoughtId, targetIndex);
        }
        
        /// <summary>
        /// Remember a forgotten thought.
        /// </summary>
        public async Task<BasicResponse> RememberThoughtAsync(Guid thoughtId)
        {
            using var _ = BeginOperation();
            // A single id is wrapped in a list so the bulk connector call is reused.
            return await BrainLogicConnector.RememberThoughtsAsync(Brain.Id, new List<Guid> { thoughtId });
        }

        /// <summary>
        /// Bulk remember forgotten thoughts.
        /// </summary>
        public async Task<BasicResponse> RememberThoughtsAsync(List<Guid> thoughtIds)
        {
            using var _ = BeginOperation();

            return await BrainLogicConnector.RememberThoughtsAsync(Brain.Id, thoughtIds);
        }
        
        /// <summary>
        /// Creates or modifies links relating a source thought and target thought
        /// </summary>
        /// <param name="sourceThought">Source thought of relation</param>
        /// <param name="targetThought">Target thought of relation</param>
        /// <param name="relation">Type of relation</param>
        /// <returns>On success returns list of created or modified link IDs</returns>
        public async Task<GenericResponse<List<Guid>>> CreateOrModifyLinkAsync(Guid sourceThought, Guid targetThought, LinkRelation relation)
        {
            using var _ = BeginOperation();
            
            // The single source thought is wrapped in a list. The result lists every link created
            // or moved, which may be more than one.
            return await BrainLogicConnector.CreateOrMoveLinksAsync(Brain.Id, new List<Guid>{sourceThought}, targetThought, relation);
        }
    }
}
