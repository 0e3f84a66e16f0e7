using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using Venus.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.JSInterop.Infrastructure;
using Newtonsoft.Json;
using VulcanShared.Services;
using VulcanShared.Commands;
using WelreLio.Core;

namespace VulcanShared.Controls
{
    public partial class PlexControl : Venus.VenusComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Handles a data eviction: refreshes link metadata for notes-only changes, pushes
        /// link deletions to the visualization and re-renders when the eviction touches
        /// the current context.
        /// </summary>
        private async Task DataEvictedHandlerAsync(object? sender, DataChangedEventArgs? e)
        {
            // Interlocked gives each handler call its own number even when calls overlap.
            int count = Interlocked.Increment(ref _dataEvictedCount);
            logger.Info(LogMessage.Create($"[PERF] DataEvictedHandler fired #{count}: IsNotesOnly={e.Evictor.IsNotesOnlyChange} Thoughts={e.Evictor.Thoughts.Count} Links={e.Evictor.Links.Count}"));

            if (e.Evictor.IsNotesOnlyChange)
            {
                // Notes changed: request fresh metadata only for the affected links.
                if (Graph != null)
                {
                    var noteTickedIds = e.Evictor.Links
                        .Where(l => l.NoteExists != null)
                        .Select(l => l.Id)
                        .ToList();

                    if (noteTickedIds.Count > 0)
                    {
                        // Only links whose NoteExists is set are requested, as one comma-separated
                        // string. For example, two ids become "id1,id2".
                        RequestLinkMetadata(string.Join(',', noteTickedIds));
                    }
                }
                // A notes-only eviction always stops here. It never pushes link deletions or
                // triggers a re-render, even for links that are visible.
                return;
            }

            // Favicon-only updates should skip the full re-render when the affected
            // thought is not in the current graph context.
            var updatedFaviconThoughtId = e.Evictor.UpdatedFaviconThoughtId;

            if (updatedFaviconThoughtId.HasValue)
            {
                var thtId = updatedFaviconThoughtId.Value;
                // A null Graph counts as "not in graph", so a favicon-only update with no graph
                // loaded returns early.
                bool thoughtInCurrentGraph = Graph?.Thoughts.Any(t => t.Id == thtId) == true;

                if (!thoughtInCurrentGraph)
                {
                    return;
                }
            }

            // Push link deletions to the visualization before any local state
            // recompute, re-render, or graph navigation.
            var deletedLinkIds = e.Evictor.Links
                .Where(l => l.Delete)
                .Select(l => l.Id.ToString())
                .ToArray();

            if (deletedLinkIds.Length > 0)
            {
                // Deletions go to the view before the recompute, re-render or navigation below.
                // The ids are sent as one JSON array of strings, for example two deleted links
                // become ["id1","id2"].
                await SafeJsAsync(()
                    => VulcanJS.PlexAnimatorInvokeVoidAsync("publishGraphLinkDeletionToCommandStudio",
                        JsonConvert.SerializeObject(deletedLinkIds)), "DataEvictedHandlerAsync");
            }

            // Check if the eviction affects the current context (brain settings, visible thoughts, or visible links).
            // If so, trigger recompute + full visual re-render.
            bool needsRecompute = false;

            // The checks run in order and the first match wins. A brain settings refresh needs no
            // Graph, but the visibility checks are skipped while Graph is null.
            if (e.Evictor.NeedsBrainSettingsRefresh)
            {
                needsRecompute = true;
            }
            else if (Graph != null && e.Evictor.Thoughts.Any(t => IsNodeVisible(t.Id)))
            {
                needsRecompute = true;
            }
            else if (Graph != null && e.Evictor.Links.Any(l => IsLinkVisible(l.Id)))
            {
                needsRecompute = true;
            }

            if (needsRecompute)
            {
                // The pending flag is raised before the recompute and activation below, so it is
                // already set while they run and while StateHasChanged is queued.
                _isEvictionRenderPending = true;
                NavState.RecomputeVisibleThoughtsPreservingRanges();

                await NavState.ActivateThoughtAsync(ThoughtId, setFocusedItem: false, publish: false);
                // The timestamp is taken only after activation has finished, not when the
                // recompute starts.
                _lastEvictionActivateUtc = DateTime.UtcNow;

                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Handles a URL drop from the native (Desktop/Android) visualization mode.
        /// Unlike the browser path, this directly adds the attachment to the C# backend
        /// since no DroppedUrl round-trip through WelreLio is needed.
        ///
        /// Args: (thoughtId, dropDataJson)
        /// - thoughtId: Thought drop target. Empty = no specific thought.
        /// - dropDataJson: NativeDropData JSON with urls, files, folders.
        /// </summary>
        [JSInvokable]
        public async Task HandleNativeThoughtDropUrlAsync(string thoughtId, string dropDataJson)
        {
            // Parse target thought ID — drops from vulcan_crph land on the diamond directly and carry the ID through.
            if (!BackendPlatformInfo.IsDeku || !Guid.TryParse(thoughtId, out Guid targetThoughtId))
            {
                // The drop is ignored without any notice on other platforms or when the id does
                // not parse. This includes an empty id, so a drop with no specific thought adds
                // nothing here.
                return;
            }

            // Parse the drop data and process each item
            try
            {
                var dropData = JsonConvert.DeserializeObject<NativeDropData>(dropDataJson);
                // A missing or empty payload returns before the access check, so no notice of any
                // kind is shown.
                if (dropData == null || !dropData.HasContent) return;

                // Determine operation from keyboard modifier
                var operation = dropData.GetOperation(ClientInfo.UserSettings.DefaultDropOperation);

                logger.Debug(LogMessage.Create($"Native thought drop: {thoughtId}, operation: {operation}, files: {dropData.Files?.Count ?? 0}, folders: {dropData.Folders?.Count ?? 0}, urls: {dropData.Urls?.Count ?? 0}"));

                // Check if user has attachment-add access
                if (!BrainContext!.Brain.AccessContext.AllowPro)
                {
                    // Access is checked before the progress notice is added, so a denied user only
                    // sees the upgrade message.
                    PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
                    return;
                }

                // Immediate dnd feedback — show progress notification before processing
                int totalItems = (dropData.Urls?.Count ?? 0) + (dropData.Files?.Count ?? 0) + (dropData.Folders?.Count ?? 0);

                VenusNotification progressNotif = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["Commands.Attachment.AddAttachmentStartNotifTitle"],
                    Description = ProgressTrackingHelper.FormatProgress(0, totalItems, null)
                };

                progressNotif.IsProgressNotification = true;
                progressNotif.OwnerId = TabState.TabId;

                UpdateProgressBar(progressNotif, 0);
                ClientInfo.AddNotification(progressNotif);

                var addedCount = 0;

                try
                {
                    // Targeted drop — add attachments directly to the specific thought
                    await ProcessNativeDropItemsAsync(dropData, progressNotif,
                        async url => { if (await InteractionContext!.AddUrlAttachmentAsync(url, targetThoughtId, EntityType.Thought)) addedCount++; },
                        async filePath => { if (await InteractionContext!.AddInternalAttachmentAsync(filePath, false, targetThoughtId, EntityType.Thought, operation)) addedCount++; },
                        async folderPath => { if (await InteractionContext!.AddInternalAttachmentAsync(folderPath, true, targetThoughtId, EntityType.Thought, operation)) addedCount++; });

                    // Show temporary success notification
                    if (addedCount > 0)
                    {
                        VenusNotification afterNotif = new VenusNotification(NotificationType.Success)
                        {
                            Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
                            OwnerId = TabState.TabId
                        };

                        // The success notice is dismissed automatically after 1000 ms.
                        await ClientInfo.ShowNotificationAndAutoDismissAsync(afterNotif, 1000);
                    }
                }
                finally
                {
                    // The progress notice is removed even when processing throws. The exception
                    // then reaches the outer catch.
                    ClientInfo.RemoveNotification(progressNotif.Id);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. The exception is swallowed, so the JavaScript caller
                // sees the call complete normally.
                logger.Error(LogMessage.Create($"Error handling native thought drop: {ex.Message}"));
            }
        }

        /// <summary>
        /// Handles a URL drop from the native (Desktop/Android) visualization mode on the graph zone.
        /// Unlike the browser path, this directly adds the attachment to the C# backend
        /// since no DroppedUrl round-trip through WelreLio is needed.
        ///
        /// Args: (dropDataJson, zone)
        /// - dropDataJson: NativeDropData JSON with urls, files, folders.
        /// </summary>
        [JSInvokable]
        public async Task HandleNativeGraphDropUrlAsync(string dropDataJson, string zone)
        {
            // Parse the drop data and process each item
            try
            {
                var dropData = JsonConvert.DeserializeObject<NativeDropData>(dropDataJson);
                // A missing or empty payload returns before the access check and before any
                // notification.
                if (dropData == null || !dropData.HasContent) return;

                // Determine operation from keyboard modifier
                var operation = dropData.GetOperation(ClientInfo.UserSettings.DefaultDropOperation);

                logger.Debug(LogMessage.Create($"Native graph zone drop: zone: {zone}, operation: {operation}, files: {dropData.Files?.Count ?? 0}, folders: {dropData.Folders?.Count ?? 0}, urls: {dropData.Urls?.Count ?? 0}"));

                // Check if user has attachment-add access
                if (!BrainContext!.Brain.AccessContext.AllowPro)
                {
                    // Access is checked before the progress notice is added, so a denied user sees
                    // no progress notice.
                    PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.FileAttachments);
                    return;
                }

                // Immediate dnd feedback — show progress notification before processing
                int totalItems = (dropData.Urls?.Count ?? 0) + (dropData.Files?.Count ?? 0) + (dropData.Folders?.Count ?? 0);

                VenusNotification progressNotif = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["Commands.Attachment.AddAttachmentStartNotifTitle"],
                    Description = ProgressTrackingHelper.FormatProgress(0, totalItems, null)
                };

                progressNotif.IsProgressNotification = true;
                progressNotif.OwnerId = TabState.TabId;

                UpdateProgressBar(progressNotif, 0);
                ClientInfo.AddNotification(progressNotif);

                // Only the exact zone "link-preview-zone" maps to PARENT. Any other value,
                // including null, gives NOTE.
                LinkRelation direction = zone == "link-preview-zone" ? LinkRelation.Parent : LinkRelation.NoValue;
                Guid? lastCreatedThoughtId = null;

                try
                {
                    // Each item that creates a thought overwrites the id, so the value left is the
                    // one from the last item that returned an id.
                    await ProcessNativeDropItemsAsync(dropData, progressNotif,
                        async url => { var created = await ProcessNativeUrlDropOnZoneAsync(url, direction); if (created.HasValue) lastCreatedThoughtId = created; },
                        async filePath => { var created = await ProcessNativeFileDropOnZoneAsync(filePath, direction, operation); if (created.HasValue) lastCreatedThoughtId = created; },
                        async folderPath => { var created = await ProcessNativeFolderDropOnZoneAsync(folderPath, direction, operation); if (created.HasValue) lastCreatedThoughtId = created; });

                    // On this path the success notice is shown after processing whatever the
                    // results of the individual items were.
                    VenusNotification afterNotif = new VenusNotification(NotificationType.Success)
                    {
                        Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
                        OwnerId = TabState.TabId
                    };

                    await ClientInfo.ShowNotificationAndAutoDismissAsync(afterNotif, 1000);
                }
                finally
                {
                    // The progress notice is removed even if processing or the success notice
                    // throws.
                    ClientInfo.RemoveNotification(progressNotif.Id);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error handling native graph zone drop: {ex.Message}"));
            }
        }
    }
}
