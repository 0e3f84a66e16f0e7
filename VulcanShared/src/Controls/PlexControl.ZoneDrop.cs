using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Client;
using Venus;
using Venus.Model;
using WelreLio.Sys.Logging;

namespace VulcanShared.Controls
{
    public partial class PlexControl : VenusComponentBase
    {
        #region Native Zone Drop

        /// <summary>
        /// Main handler for native zone drop events.
        /// </summary>
        public virtual async Task HandleNativeZoneDropAsync(string dropDataJson, string zone)
        {
            if (!BackendPlatformInfo.IsDeku)
                return; // Native zone drops are only handled on Deku

            try
            {
                var dropData = JsonConvert.DeserializeObject<NativeDropData>(dropDataJson);
                // Malformed or empty payloads are ignored without a notice.
                if (dropData == null || !dropData.HasContent)
                    return;

                // Get operation from key modifiers or user preference
                var operation = dropData.GetOperation(ClientInfo.UserSettings.DefaultDropOperation);

                logger.Debug(LogMessage.Create(
                    $"Native zone drop: {zone}, operation: {operation}, " +
                    $"files: {dropData.Files?.Count ?? 0}, folders: {dropData.Folders?.Count ?? 0}, urls: {dropData.Urls?.Count ?? 0}"));

                // Normalize zone string
                var direction = zone switch
                {
                    "parent" => LinkRelation.Parent,
                    "child" => LinkRelation.Child,
                    "jump" => LinkRelation.Jump,
                    "sibling" => LinkRelation.Sibling,
                    _ => LinkRelation.NoValue
                };

                // Reorder, create thought... are currently not supported by the native side
                if (direction == LinkRelation.Sibling || direction == LinkRelation.NoValue)
                    return;

                // Check Pro access for creating new thoughts
                if (!BrainContext.Brain.AccessContext.AllowPro)
                {
                    // Creating thoughts requires Pro; without it nothing is processed and no
                    // progress notice appears.
                    PageContainerLocator?.Current?.ShowProRequiredMessage(ProUpgradeReason.ResourceLimitExceeded);
                    return;
                }

                // Only file and folder drops set this; URL-created thoughts never become the
                // activation target.
                Guid? lastCreatedThoughtId = null;

                // Count total items for progress calculation
                var totalItems = (dropData.Urls?.Count ?? 0)
                               + (dropData.Files?.Count ?? 0)
                               + (dropData.Folders?.Count ?? 0);

                // Create progress notification with CreatingThoughts message
                var progressNotif = new VenusNotification(NotificationType.Info)
                {
                    Title = Localizer["Commands.Attachment.CreatingThoughts"],
                    Description = ProgressTrackingHelper.FormatProgress(0, totalItems, null),
                    IsProgressNotification = true,
                    OwnerId = TabState.TabId
                };
                // The bar starts at zero before the notice is shown so it never appears with a
                // stale value.
                UpdateProgressBar(progressNotif, 0);
                ClientInfo.AddNotification(progressNotif);

                // The inner finally guarantees the progress notice is removed even when processing
                // or the success notice throws.
                try
                {
                    // Shared pipeline processes all content types in order
                    await ProcessNativeDropItemsAsync(
                        dropData,
                        progressNotif,
                        async (href) =>
                        {
                            // Create thought from URL
                            var createdId = await ProcessNativeUrlDropOnZoneAsync(href, direction);
                            // A failed URL is skipped silently so the remaining items still get
                            // processed.
                            if (createdId == null)
                                return;

                            await InvokeAsync(StateHasChanged);
                        },
                        async (filePath) =>
                        {
                            // Create thought from file
                            var newThought = await BrainContext.CreateThoughtFromFileAsync(direction, WelreLio.Sys.Utils.NormalizeDirectorySeparators(filePath));
                            if (newThought == null)
                                return;

                            lastCreatedThoughtId = newThought.Id;

                            await InvokeAsync(StateHasChanged);
                        },
                        async (folderPath) =>
                        {
                            // Create thoughts from all files in folder
                            var newThought = await BrainContext.CreateThoughtsFromFolderAsync(direction, WelreLio.Sys.Utils.NormalizeDirectorySeparators(folderPath));
                            // A folder yielding no thought keeps the previous id, yet the map is
                            // still refreshed.
                            if (newThought != null)
                                lastCreatedThoughtId = newThought.Id;

                            await InvokeAsync(StateHasChanged);
                        });

                    // Activate last created thought if setting is enabled
                    if (ClientInfo.UserSettings.ActivateLastCreatedThought && lastCreatedThoughtId.HasValue)
                    {
                        await BrainContext.ActivateThoughtAsync(lastCreatedThoughtId.Value);
                    }

                    // Show success notification
                    var notification = new VenusNotification(NotificationType.Success)
                    {
                        Title = Localizer["Commands.Attachment.AddAttachmentSuccessNotifTitle"],
                        OwnerId = TabState.TabId
                    };
                    // The success notice is shown even when no thought was created, for example
                    // when every URL failed.
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 1000);
                }
                finally
                {
                    // Removal happens before the outer catch logs, so a failed drop leaves no
                    // stuck progress notice.
                    ClientInfo.RemoveNotification(progressNotif.Id);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only; the user sees no error notice.
                logger.Error(LogMessage.Create($"Error handling native zone drop: {ex.Message}"));
            }
        }

        #endregion

        /// <summary>
        /// Reorders a thought among its zone siblings via the reorder link action.
        /// Computes the global array index from drop position + zone base offset, removes the link, and re-inserts in place.
        /// </summary>
        public virtual async Task<bool> ReorderThoughtInZoneAsync(Guid thoughtId, string zone, int dropIndex)
        {
            // Sibling reordering is not handled here; callers get false as for any no-op.
            if (zone == "sibling")
                return false;

            var ranges   = NavState.GetZoneRanges(Graph);
            var zoneBase = zone switch
            {
                "parent" => ranges.Parents.Start.Value,
                "child"  => ranges.Children.Start.Value,
                "jump"   => ranges.Jumps.Start.Value,
                _        => 0
            };
            // Drop position is relative to the zone, but the reorder actions take an index into
            // the whole graph array, so the zone's start offset is added. Example: children
            // starting at 3 with a drop at 1 give index 4.
            var arrayIndex = zoneBase + dropIndex;

            var siblings = zone switch
            {
                "parent" => Graph.Parents,
                "child"  => Graph.Children,
                "jump"   => Graph.Jumps,
                _        => null
            };

            // A zone with one entry or none has nothing to reorder; a non-zone value also lands
            // here because its siblings are null.
            if (siblings is null || siblings.Count <= 1)
                return false;

            // The active thought is the anchor the zone links are ordered relative to.
            var relativeId = Graph.ActiveThought.Id;

            if (NavState.IsNaturalOrdering(relativeId))
                await BrainContext.ReorderLinkFromNaturalOrderAsync(arrayIndex, thoughtId, relativeId, siblings, Graph.Links.ToList());
            else
                await BrainContext.ReorderLinkAsync(arrayIndex, thoughtId, relativeId, siblings, Graph.Links.ToList());

            // Once an explicit reorder is applied, natural ordering no longer holds for the active
            // thought, so its flag is cleared regardless of which path ran.
            NavState.RemoveNaturalOrdering(relativeId);
            // Reactivating forces a refresh so the zone shows the new order.
            await NavState.ActivateThoughtAsync(ThoughtId, true);
            await InvokeAsync(StateHasChanged);
            return true;
        }

        /// <summary>
        /// Links or relocates a thought onto a target (which may be a dashed link) either as a child or a parent.
        /// </summary>
        public virtual async Task LinkAsync(Guid srcThtId, Guid? destThtId, LinkRelation sourceGate, double? x = null, double? y = null, bool unlinkFromCurrentParent = false)
        {
            // With no target, an interactive linking gesture is started from the source gate
            // instead of linking immediately.
            if (destThtId == null)
            {
                await InteractionContext.StartLinkingAsync(srcThtId, sourceGate, x, y);
                return;
            }

            try
            {
                // Reparenting removes the existing parent link; otherwise a link is added or
                // changed and the current parents stay.
                if (unlinkFromCurrentParent)
                {
                    await BrainContext.ReparentThoughtAsync(srcThtId, destThtId.Value, sourceGate);
                }
                else
                {
                    await BrainContext.CreateOrModifyLinkAsync(srcThtId, destThtId.Value, sourceGate);

                    // Both events are raised only for the link path, not for reparenting.
                    GuidedModuleRunner?.NotifyEvent("plex-thought-created", destThtId.Value);
                    GuidedModuleRunner?.NotifyEvent("link-created", null); // backwards compat
                }

                // src must become visible in the active tree after the post refresh, either via a parent link into an expanded node or a jump
                // (newly created jumps are always visible).
                if (NavState.WillNewThoughtBeVisibleAfterRefresh(srcThtId, sourceGate))
                {
                    // It would already be part of the view if it's not active and its parents were expanded
                    if (srcThtId != BrainContext.ActiveThought.Id && !NavState.IsThoughtExpanded(srcThtId))
                        await NavState.ExpandThoughtAsync(srcThtId);
                    else
                        await NavState.ActivateThoughtAsync(BrainContext.ActiveThought.Id, false);
                }
                else
                    await NavState.ActivateThoughtAsync(ThoughtId, true);

                // Re-render after navigation state changes so the new link shows.
                await InvokeAsync(StateHasChanged);
            }
            catch (ProUpgradeNoticeException)
            {
                // A Pro-gated link operation surfaces the generic upgrade message; other
                // exceptions propagate to the caller.
                PageContainerLocator.Current.ShowProRequiredMessage(default(ProUpgradeReason));
            }
        }
    }
}
