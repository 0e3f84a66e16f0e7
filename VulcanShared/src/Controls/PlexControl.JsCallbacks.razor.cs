using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Venus.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using QRCoder;
using SkiaSharp;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Plugin.StoreReview;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace VulcanShared.Controls;

public partial class PlexControl
{

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task ActivateThought(Guid thtId)
    {
        // This is read before any focus change, because the calls below update FocusedItemId.
        var wasFocused = FocusedItemId == thtId;
        var needsUpdate = NavState.ItemFocusedUsingKeyboardNav;
        var needsFocusBeforeNav = false;

        if (!wasFocused && (LayoutType == PlexLayout.Normal || LayoutType == PlexLayout.NormalPlusOne))
        {
            //it is unclear why these layouts need the focus before navigation
            needsFocusBeforeNav = true;
        }
        else
        {
            var newRoute = WelreLio.Sys.Utils.GetBrainRoute(BrainContext.BrainId, thtId);
            // This takes the part of the URI after the base, starting at the base's trailing
            // slash, so it can be compared with welrelio route.
            var currRoute = NavigationManager.Uri[(NavigationManager.BaseUri.Length-1)..];
            //Jumping to an item already in the route completely bypasses navigating and it is unclear why this works
            bool routeMatch = currRoute == newRoute;
            if (routeMatch)
            {
                needsFocusBeforeNav = true;
            }
        }
        // The keyboard highlight is cleared first, so it does not remain on the old item once
        // focus or navigation moves.
        await InteractionContext.NavState.SetKeyboardNavItemByIdAsync(null);

        if (needsFocusBeforeNav)
        {
            await InteractionContext.NavState.SetFocusedItemByIdAsync(thtId);
        }
        // Setting TabState here stops a later SetFocusedItemByIdAsync from starting another
        // activation for the same thought.
        TabState.FocusedId = thtId;

        if (!wasFocused)
        {
            if (LayoutType == PlexLayout.Normal || LayoutType == PlexLayout.NormalPlusOne)
            {
                // The route includes the focused item only when it differs from the active
                // thought; otherwise the plain brain route is used.
                if(FocusedItemId != BrainContext.ActiveThought.Id)
                {
                    NavigationManager.NavigateTo(
                        Utils.GetBrainRoute(BrainContext.BrainId, BrainContext.ActiveThought.Id, FocusedItemId), false);
                }
                else
                {
                    NavigationManager.NavigateTo(Utils.GetBrainRoute(BrainContext.BrainId, BrainContext.ActiveThought.Id), false);
                }
                return;
            }
        }

        if (needsFocusBeforeNav)
        {
            if (VenusSession.IsPhoneUser)
            {
                // Phone: enter edit mode on the newly focused thought
                await InteractionContext.RequestEditMode("thought-name");
            }
            else
            {
                InteractionContext.ActiveBrainDialogs.ShowPropertiesDialog(thtId, EntityType.Thought);
            }

            if (needsUpdate)
            {
                ForceRender(true);
            }
        }
        else
        {
            await CoreAppActions.ActivateThoughtAsync(BrainContext.BrainId, thtId);
            GuidedModuleRunner?.NotifyEvent("thought-navigated", thtId);
        }

    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task SetFocusedItemByIdAsync(Guid? thtId)
    {
        // Each call takes a new version number. Only the latest call writes TabState after the
        // await, so an older, slower call cannot overwrite a newer focus.
        var myVersion = ++_setFocusedItemVersion;
        await InteractionContext.NavState.SetFocusedItemByIdAsync(thtId);

        //If there was another call to this op while we were waiting for NavState to complete
        //then skip updating tabState because that other call will set the correct value
        //Why are we setting this at all?  This is optimization to prevent subsequent calls
        //to ActivateThought.
        if(myVersion != _setFocusedItemVersion)
        {
            return;
        }
        // A null id is stored as Guid.Empty, because TabState.FocusedId is not nullable.
        TabState.FocusedId = thtId ?? Guid.Empty;
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task SetKeyboardNavItemByIdAsync(Guid? thtId)
    {
        await InteractionContext.NavState.SetKeyboardNavItemByIdAsync(thtId);

        if (InteractionManager.UpdateContentOnHoverOrKeyboardHighlight)
        {
            await InteractionContext.RefreshContentAreaDataAsync();
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task SetHoverItemByIdAsync(Guid? itemId, int entityType = -1)
    {
        // The default of -1 is cast as it stands; callers that omit the entity type pass that
        // value on to NavState.
        await InteractionContext.NavState.SetHoverItemByIdAsync(itemId, (EntityType)entityType);

        if (!InteractionManager.UpdateContentOnHoverOrKeyboardHighlight)
        {
            return;
        }

        // --- Hover delay ---
        _hoverDelayCts?.Cancel();
        // Any pending preview is cancelled before a new one is scheduled, so only the last hovered
        // item refreshes the content area.
        _hoverDelayCts?.Dispose();
        _hoverDelayCts = null;

        if (itemId.HasValue)
        {
            _hoverDelayCts = new CancellationTokenSource();
            var token = _hoverDelayCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(VulcanConstants.HoverUpdateDelay, token);
                    // Cancellation is checked again after the delay, because the token may have
                    // been cancelled just as the delay finished.
                    if (_disposed || token.IsCancellationRequested) return;

                    // InvokeAsync moves back to the renderer's context, because Task.Run left it.
                    await InvokeAsync(async () =>
                    {
                        if (_disposed) return;
                        // This flag makes leaving the item restore the selected preview, but only
                        // if a hover preview was actually shown.
                        _isHoverContentActive = true;
                        await InteractionContext.RefreshContentAreaDataAsync();
                    });
                }
                catch (ObjectDisposedException) { }
                catch (Microsoft.JSInterop.JSDisconnectedException) { }
                catch (TaskCanceledException) { }
            }).EnableExceptionLogging("SetHoverItemByIdAsync.ActivateHoverPreview");
        }
        else
        {
            // Mouse left the thought — revert to selected preview
            if (_isHoverContentActive)
            {
                _isHoverContentActive = false;
                await InteractionContext.RefreshContentAreaDataAsync();
            }
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public Task ShowThoughtProperties(Guid thtId)
    {
        InteractionContext.ActiveBrainDialogs.ShowPropertiesDialog(thtId, EntityType.Thought);
        return Task.CompletedTask;
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public Task ShowLinkProperties(Guid linkId)
    {
        InteractionContext.ActiveBrainDialogs.ShowPropertiesDialog(linkId, EntityType.Link);
        return Task.CompletedTask;
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public Task ShowNotesDialog(Guid thoughtId, bool isHover)
    {
        InteractionContext.ActiveBrainDialogs.ShowNotesDialog(thoughtId, EntityType.Thought, isHover);
        return Task.CompletedTask;
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task OnPlexBackgroundDoubleClick()
    {
        try
        {
            // Phones don't support dual-panel mode — the plex area is always tiny
            // on a phone, so toggling "normal plus" would maximize an already-tiny area
            // and make the app unusable.
            if (VenusSession.IsPhoneUser || !ClientInfo.UserSettings.MaximizePlexAndContentOnDoubleClick)
            {
                return;
            }

            var newViewMode = InteractionContext.BrainSettings.ContentViewMode == ContentViewMode.Split
                ? ContentViewMode.Plex
                : ContentViewMode.Split;
            await InteractionContext.UpdateContentViewModeAsync(newViewMode);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"OnPlexBackgroundDoubleClick exception: {ex.Message}"));
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public void OnPlexBackgroundMiddleClick()
    {
        // The manager is initialised with this context before the command runs, so the command
        // acts on this plex.
        InteractionManager.Initialize(InteractionContext);

        VulcanCommandManager.ExecuteCommandById(InteractionManager, "View.PlexToggleNormalPlusOne");
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task OpenThoughtAttachment(Guid thtId, double clientX, double clientY)
    {
        var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thtId, Attachment.EntityType.Thought);
        // A single attachment opens at once. Zero attachments does nothing. Several attachments
        // open a picker at the pointer position.
        if (attachments.Count == 1)
        {
            await InteractionContext.AttachmentOpener.OpenExternallyAsync(attachments[0]);
        }
        else if (attachments.Count > 1)
        {
            await ShowAttachmentsPopupAsync(attachments, thtId, clientX, clientY);
        }
    }

    private async Task ShowAttachmentsPopupAsync(List<Attachment> attachments, Guid thtId, double clientX, double clientY)
    {
        if (_attachmentPickerPopup != null)
        {
            await _attachmentPickerPopup.ShowAsync(attachments, clientX, clientY);
        }
    }

    private Task CloseAttachmentContextMenu(string reason)
    {
        _attachmentContextMenuPopover?.Hide();
        return Task.CompletedTask;
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task ShowContextMenuForThoughtIcon(JSPoint cursorPoint, Guid thtId)
    {
        var attachments = await BrainContext.GetAttachmentsForDisplayAsync(thtId, Attachment.EntityType.Thought);
        if (attachments.Count == 1)
        {
            _contextMenuAttachment = attachments[0];
            // The component renders before the popover shows, so the menu is bound to the chosen
            // attachment and not a stale one.
            await ForceRenderAsync();
            _attachmentContextMenuPopover?.Show(cursorPoint.x, cursorPoint.y, false);
        }
        else if (attachments.Count > 1)
        {
            await ShowAttachmentsPopupAsync(attachments, thtId, cursorPoint.x, cursorPoint.y);
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public void OnPlexResized()
    {
        PlexLocationChangedCallback?.Invoke();
    }

    /// <summary>
    /// Called from JS when a thought is dropped in a specific zone of the Plex canvas.
    /// </summary>
    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task<bool> OnThoughtDroppedInZone(Guid thoughtId, string zone, string sourceZone, int dropIndex = -1)
    {
        var activeThoughtId = BrainContext.ActiveThought.Id;

        // The active thought cannot be linked to itself, so dropping it is rejected.
        if (thoughtId == activeThoughtId) return false;

        // Null zones become empty strings, so an unknown value falls through to the Unknown check
        // instead of throwing.
        var normalizedZone = (zone ?? string.Empty).ToLowerInvariant();
        var normalizedSourceZone = (sourceZone ?? string.Empty).ToLowerInvariant();

        // Same zone + valid dropIndex = outline reorder
        if (normalizedZone == normalizedSourceZone && dropIndex >= 0)
        {
            return await HandleSameZoneReorder(thoughtId, normalizedZone, dropIndex);
        }

        // Sibling: "jump to another Child / Parent / Jump" — transfer to the target position
        if (normalizedZone == "sibling")
        {
            if (normalizedSourceZone == "parent" || normalizedSourceZone == "child" || normalizedSourceZone == "jump")
            {
                return await HandleDropToSiblingZone(thoughtId, normalizedSourceZone);
            }
        }

        // Drop FROM an actual Parent/Child/Jump in SIBLING relation — similar rules as normal drop: transfer to the dropped position
        if (normalizedSourceZone == "sibling")
        {
            if (normalizedZone == "parent" || normalizedZone == "child" || normalizedZone == "jump")
            {
                return await HandleDropFromSiblingZone(thoughtId, normalizedZone);
            }
        }

        // Cross‑zone (including Sibling reorder): standard link creation
        var relationFromZone = normalizedZone switch
        {
            "parent" => LinkRelation.Parent,
            "child" => LinkRelation.Child,
            "jump" => LinkRelation.Jump,
            "sibling" => LinkRelation.Sibling,
            _ => LinkRelation.NoValue
        };

        if (relationFromZone == LinkRelation.NoValue)
        {
            logger.Warn(LogMessage.Create($"OnThoughtDroppedInZone: Unknown zone '{zone}'."));
            return false;
        }

        // The relation is taken from the active thought's point of view; a "parent" drop makes the
        // dropped thought a parent of the active one.
        await BrainContext.CreateOrModifyLinkAsync(activeThoughtId, thoughtId, relationFromZone);

        return true;
    }

    /// <summary>
    /// Reorders a Plex thought within the same zone.
    /// dropIndex is the array position (0-based, top to bottom) where the thought should be inserted.
    /// </summary>
    private async Task<bool> HandleSameZoneReorder(Guid thoughtId, string zone, int dropIndex)
    {
        // The plex's graph has its zones in the order shown, the order dropIndex counts in.
        var graph = Graph;

        List<Thought> zoneList;
        switch (zone)
        {
            case "parent":
                zoneList = graph.Parents;
                break;
            case "child":
                zoneList = graph.Children;
                break;
            case "jump":
                zoneList = graph.Jumps;
                break;
            case "sibling":
                zoneList = graph.Siblings;
                break;
            default:
                return false;
        }

        // Find current position of the dropped thought
        var currentIndex = zoneList.FindIndex(t => t.Id == thoughtId);
        if (currentIndex < 0) return false;
        // Dropping a thought at its own index is a no-op. Dropping at currentIndex + 1 is not
        // caught here; it reaches SetThoughtToIndexAsync with the unchanged index.
        if (dropIndex == currentIndex) return false;

        // If dragging downward, the removal shifts subsequent items left by 1,
        // so the insertion point is dropIndex - 1 to achieve the intended position.
        var insertIndex = dropIndex;
        if (currentIndex < dropIndex)
            insertIndex = dropIndex - 1;

        // Clamp to valid range
        insertIndex = Math.Max(0, Math.Min(insertIndex, zoneList.Count - 1));

        // The index is sent without the zone; it is relative to the zone list chosen above.
        await BrainContext.SetThoughtToIndexAsync(thoughtId, insertIndex, graph);
        return true;
    }

    /// <summary>
    /// Called from JS when a thought is dragged to a new position within the TreeView.
    /// </summary>
    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task<bool> OnThoughtReorderedInOutline(Guid thoughtId, Guid targetParentId, string relationType, int dropIndex)
    {
        if (logger.IsInfoEnabled())
            logger.Info(LogMessage.Create($"OnThoughtReorderedInOutline: thoughtId={thoughtId} targetParentId={targetParentId} relationType={relationType} dropIndex={dropIndex}"));

        // This round trip through a string always succeeds for a Guid; it only copies thoughtId
        // into movedId.
        if (!Guid.TryParse(thoughtId.ToString(), out var movedId))
            return false;

        var zone = relationType?.ToLowerInvariant() switch
        {
            "parent" => "parent",
            "child" => "child",
            "jump" => "jump",
            "siblings" => "sibling",
            _ => null
        };

        if (zone == null)
        {
            logger.Warn(LogMessage.Create($"OnThoughtReorderedInOutline: Unknown zone '{relationType}'."));
            return false;
        }

        var activeThoughtId = BrainContext.ActiveThought.Id;

        // Check if we're dragging an OUTGOING Parent/Child/Jump thought to Siblings zone
        if (zone == "sibling")
        {
            var result = await BrainContext.GetThoughtGraphAsync(activeThoughtId);
            var graph = result.Data;

            bool isOutgoingRelation = graph.Parents.Any(p => p.Id == movedId) ||
                                      graph.Children.Any(c => c.Id == movedId) ||
                                      graph.Jumps.Any(j => j.Id == movedId);

            // The move to siblings happens only when siblings already exist; otherwise the drop
            // goes on through the branches below.
            if (isOutgoingRelation && graph.Siblings.Count > 0)
            {
                return await HandleDropToSiblingZone(movedId, graph.Parents.Any(p => p.Id == movedId) ? "parent"
                    : graph.Children.Any(c => c.Id == movedId) ? "child" : "jump"); // transfer to Siblings zone
            }
        }

        // Special case: moving from Siblings zone (dropping back into an outgoing zone)
        var currentGraph = BrainContext.CurrentThoughtGraph; // DYNAMIC! picks up cache inside context

        // CurrentThoughtGraph is read again here, so it reflects any cache update made by the
        // calls above. A sibling dropped among the siblings is a reorder, not a move out.
        if (zone != "sibling" && currentGraph.Siblings.Any(s => s.Id == movedId))
        {
            return await HandleDropFromSiblingZone(movedId, zone);
        }
        else if (targetParentId == activeThoughtId)
        {
            // The result is ignored, so this method returns true even when the reorder was a
            // no-op.
            await HandleSameZoneReorder(movedId, zone, dropIndex);
        }
        else
        {
            await BrainContext.CreateOrModifyLinkAsync(targetParentId, movedId,
                zone switch
                {
                    "parent" => LinkRelation.Child,
                    "child" => LinkRelation.Parent,
                    "jump" => LinkRelation.Jump,
                    "sibling" => LinkRelation.Sibling,
                    _ => LinkRelation.NoValue
                });
        }
        return true;
    }

    private async Task<bool> HandleDropToSiblingZone(Guid droppedThoughtId, string sourceZone)
    {
        var activeThoughtId = BrainContext.ActiveThought.Id;

        var result = await BrainContext.GetThoughtGraphAsync(activeThoughtId);
        var graph = result.Data;

        // Without a parent the active thought has no siblings, so there is nowhere to move the
        // dropped thought.
        if (graph.Parents.Count == 0) return false;

        // Determine target parent (prefer the non-dropped one if there are two)
        Guid targetParentId;
        // If the dropped thought is itself a parent, it cannot become a child of itself, so the
        // other parent is used; with only one parent the drop is refused.
        if (graph.Parents.Any(p => p.Id == droppedThoughtId))
        {
            if (graph.Parents.Count == 1)
                return false;

            targetParentId = graph.Parents[0].Id == droppedThoughtId
                ? graph.Parents[1].Id
                : graph.Parents[0].Id;
        }
        else
        {
            targetParentId = graph.Parents[0].Id;
        }

        var (existingLink, _) = await BrainContext.GetLinkBetweenThoughtsAsync(activeThoughtId, droppedThoughtId);
        if (existingLink != null)
        {
            // The old direct link is deleted before the child link is created, so the thought does
            // not stay linked to the active thought as well.
            await BrainContext.DeleteLinkAsync(existingLink.Id);
        }
        await BrainContext.CreateOrModifyLinkAsync(targetParentId, droppedThoughtId, LinkRelation.Child);
        return true;
    }

    private async Task<bool> HandleDropFromSiblingZone(Guid droppedThoughtId, string targetZone)
    {
        // Remove the links between each parent and the dropped thought
        var activeThought = BrainContext.CurrentThoughtGraph; // DYNAMIC! picks up cache inside context
        var activeThoughtId = BrainContext.ActiveThought.Id;

        // Removing the link from every parent takes the dropped thought out of the sibling zone
        // before it is relinked directly.
        foreach (var parent in activeThought.Parents)
        {
            var (link, _) = await BrainContext.GetLinkBetweenThoughtsAsync(parent.Id, droppedThoughtId);
            if (link != null)
            {
                await BrainContext.DeleteLinkAsync(link.Id);
            }
        }

        // Restore relationship based on the actual drop zone
        var relationship = targetZone switch
        {
            "parent" => LinkRelation.Parent,
            "child" => LinkRelation.Child,
            "jump" => LinkRelation.Jump,
            _ => LinkRelation.NoValue
        };
        // The sibling zone maps to Unknown here, so in that case the parent links are removed and
        // nothing is created in their place.
        if (relationship != LinkRelation.NoValue)
        {
            await BrainContext.CreateOrModifyLinkAsync(activeThoughtId, droppedThoughtId, relationship);
        }
        return true;
    }

    /// <summary>
    /// Called from JS when a thought is dragged and dropped in the TreeView.
    /// </summary>
    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task LinkThoughts(Guid srcThtId, Guid? destThtId, LinkRelation sourceGate, bool unlinkFromCurrentParent, double? x = null, double? y = null)
    {
        if (logger.IsInfoEnabled())
            logger.Info(LogMessage.Create($"LinkThoughts: srcThtId={srcThtId}, destThtId={destThtId}, sourceGate={sourceGate}, unlinkFromCurrentParent={unlinkFromCurrentParent}, position=({x},{y})"));

        // No target (a gate clicked, or a link dragged into empty space): the create-thought
        // dialog picks or makes the other end.
        if (destThtId == null)
        {
            await LinkAsync(srcThtId, null, sourceGate, x, y);
            return;
        }

        // Clamp the drop gate to the 4 concrete relation types.
        // A client can pass anything, e.g. 0, -1, 42.
        if (sourceGate != LinkRelation.Parent && sourceGate != LinkRelation.Child
            && sourceGate != LinkRelation.Jump && sourceGate != LinkRelation.Sibling)
        {
            sourceGate = LinkRelation.Sibling;
        }

        Guid parentId;
        Guid childId;

        // The destination is the child whose other parents are unlinked.
        if (sourceGate == LinkRelation.Child)
        {
            childId = destThtId.Value;
            parentId = destThtId.Value;
        }
        else
        {
            parentId = srcThtId;
            childId = destThtId.Value;
        }

        if (unlinkFromCurrentParent)
        {
            // Every other parent link of the child is removed; the link from parentId stays.
            await BrainContext.DeleteOtherParentLinksAsync(childId, parentId);
        }

        var (existingLink, reverse) = await BrainContext.GetLinkBetweenThoughtsAsync(srcThtId, destThtId.Value);
        if (existingLink == null)
        {
            await BrainContext.CreateOrModifyLinkAsync(srcThtId, destThtId.Value, sourceGate);
        }
        else
        {
            LinkRelation relation;
            relation = LinkRelation.Child;
            // An existing link is always changed to Child. reverse keeps the stored direction, so
            // the direction of the relation follows the existing link.
            await BrainContext.CreateOrModifyLinkAsync(reverse ? destThtId.Value : srcThtId, reverse ? srcThtId : destThtId.Value, relation);
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public void FireHapticClick()
    {
        if (BackendPlatformInfo.IsDeku)
        {
            Microsoft.Maui.Devices.HapticFeedback.Perform(Microsoft.Maui.Devices.HapticFeedbackType.LongPress);
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public void ShowLinkDialog(string[] selectedLinkIds)
    {
        if (selectedLinkIds == null)
        {
            // A null list hides the dialog, but the link ids already held by the dialog are not
            // cleared.
            _linkEditDialog.Hide();
            return;
        }

        var linkIds = new HashSet<Guid>();
        foreach (var id in selectedLinkIds)
        {
            // Ids that do not parse are skipped, so a list with only bad ids behaves like an empty
            // selection.
            if (Guid.TryParse(id, out var guid))
            {
                linkIds.Add(guid);
            }
        }

        _ = _linkEditDialog.SetLinkIdsAsync(linkIds).EnableExceptionLogging("PlexControl.ShowLinkDialog");

        if(linkIds.Count==0)
        {
            _linkEditDialog.Hide();
        }
        else
        {
            _linkEditDialog.Show();
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task ActivateLink(string[] selectedLinkIds)
    {
        var linkIds = new List<Guid>();
        if (selectedLinkIds != null)
        {
            foreach (var id in selectedLinkIds)
            {
                if (Guid.TryParse(id, out var guid))
                {
                    linkIds.Add(guid);
                }
            }
        }

        // updatePlex is false because the selection comes from the browser script, and raising
        // the event would push it straight back.
        await InteractionContext.SetSelectedLinkIdsAsync(linkIds, updatePlex: false);

        // Two or more links do not navigate, because the route can hold only one link.
        if (linkIds.Count == 0)
        {
            NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(BrainContext.BrainId,BrainContext.ActiveThoughtId));
            _linkEditDialog.Hide();
        }
        else if(linkIds.Count == 1)
        {
            NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(BrainContext.BrainId, BrainContext.ActiveThoughtId, linkId: linkIds.First()));
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task SelectedThoughtsChanged(string[] selectedThoughtIds)
    {
        if (selectedThoughtIds == null)
        {
            _linkEditDialog.Hide();
            return;
        }

        var thoughtIds = new List<Guid>();
        foreach (var id in selectedThoughtIds)
        {
            if (Guid.TryParse(id, out var guid))
            {
                thoughtIds.Add(guid);
            }
        }

        // The same rule applies: the browser script already shows this selection, so no change
        // event is raised.
        await InteractionContext.SetSelectedThoughtIdsAsync(thoughtIds, updatePlex: false);
        if (thoughtIds.Count > 0)
        {
            GuidedModuleRunner?.NotifyEvent("thoughts-selected");
        }
        if (thoughtIds.Count >= 2)
        {
            GuidedModuleRunner?.NotifyEvent("multiple-thoughts-selected");
        }
        _selectedThoughtsPanel.Update();
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task ReorderPinnedThoughts(string[] sortedIdStrings)
    {
        // Parses the post-drag DOM order and persists it via SetPinToIndexAsync.
        // No-op when `sortedIdStrings` is null/empty.
        if (sortedIdStrings == null || sortedIdStrings.Length == 0)
        {
            return;
        }
        var newOrder = new List<Guid>();
        foreach (var idStr in sortedIdStrings)
        {
            // One unparsable id aborts the whole reorder, because a shortened list would misplace
            // every index after it.
            if (!Guid.TryParse(idStr, out var id))
            {
                logger.Warn(LogMessage.Create(
                    $"[PIN-REORDER] aborting: failed to parse '{idStr}' as a Guid (received [{string.Join(", ", sortedIdStrings)}])"));
                return;
            }
            newOrder.Add(id);
        }

        var currentPins = await BrainContext.GetPinsAsync();
        // The DOM leaves out private pins when they are hidden, so they are removed here too;
        // otherwise the counts and indexes would not match.
        if (BrainContext.ShouldHidePrivateThoughts)
        {
            currentPins = currentPins.Where(t => !t.IsPrivate).ToList();
        }
        var oldOrder = currentPins.Select(t => t.Id).ToList();

        // A length mismatch means the DOM and the data have drifted apart, so no index derived
        // from them can be trusted.
        if (newOrder.Count != oldOrder.Count)
        {
            logger.Warn(LogMessage.Create(
                $"[PIN-REORDER] aborting: length mismatch — DOM sent {newOrder.Count} ids, rendered list has {oldOrder.Count}. " +
                $"DOM=[{string.Join(", ", newOrder)}] rendered=[{string.Join(", ", oldOrder)}]"));
            return;
        }
        var newSet = new HashSet<Guid>(newOrder);
        var oldSet = new HashSet<Guid>(oldOrder);
        if (!newSet.SetEquals(oldSet))
        {
            logger.Warn(LogMessage.Create(
                $"[PIN-REORDER] aborting: pin id set differs from rendered pins. " +
                $"DOM=[{string.Join(", ", newOrder)}] rendered=[{string.Join(", ", oldOrder)}]"));
            return;
        }

        // Find the single pin that moved by the largest index distance between
        // the DOM order and the current rendered order. Persist that one pin
        // via SetPinToIndex; the backend cascades the rest of the pin order
        // around the moved pin, so we don't need to enumerate unchanged pins.
        // No move at all (DOM order == rendered order) → early-return.
        var maxDistance = 0;
        // Guid.Empty means no pin was found that moved; the check below relies on it alongside
        // maxDistance.
        var movedId = Guid.Empty;
        var newIdx = -1;
        for (var i = 0; i < newOrder.Count; i++)
        {
            // oldIdx is never -1 here: the set check above proved both lists hold the same ids, so
            // every DOM id is in the rendered order.
            var oldIdx = oldOrder.IndexOf(newOrder[i]);
            // Example: rendered [A,B,C,D] and DOM [B,C,A,D] give distances A=2, B=1, C=1, D=0, so
            // A at index 2 is chosen as the moved pin.
            var distance = Math.Abs(i - oldIdx);
            // Strictly greater keeps the first pin found at the largest distance when two pins
            // tie.
            if (distance > maxDistance)
            {
                maxDistance = distance;
                movedId = newOrder[i];
                newIdx = i;
            }
        }

        if (maxDistance == 0 || movedId == Guid.Empty)
        {
            // Already in the desired order — nothing to persist.
            return;
        }

        // For drag-and-drop reorders only ONE pin moves, so model the mutation
        // as remove-then-insert and verify the result equals the DOM order. If
        // it doesn't, more than one pin moved in the DOM and we'd corrupt the
        // local display by inserting at a single index — abort.
        var simulated = oldOrder.ToList();
        // Simulated from the example above: remove A gives [B,C,D], insert at 2 gives [B,C,A,D],
        // which matches the DOM, so only one pin moved.
        simulated.Remove(movedId);
        simulated.Insert(newIdx, movedId);
        // Example of a rejected order: rendered [A,B,C,D] and DOM [B,A,D,C] move two pairs, and a
        // single remove-then-insert cannot produce that order.
        if (!simulated.SequenceEqual(newOrder))
        {
            logger.Warn(LogMessage.Create(
                $"[PIN-REORDER] aborting: more than one pin appears to have moved. " +
                $"movedId={movedId} newIdx={newIdx} " +
                $"DOM=[{string.Join(", ", newOrder)}] rendered=[{string.Join(", ", oldOrder)}] simulated=[{string.Join(", ", simulated)}]"));
            return;
        }

        try
        {
            // newIdx is a position in the list after the private-thought filter, which is the same
            // list the DOM shows.
            var response = await BrainContext.SetPinToIndexAsync(BrainContext.BrainId, movedId, newIdx);
            // A null response is treated as a failure, so the pin order is left unchanged.
            if (response == null || !response.IsSuccess())
            {
                var detail = response?.Errors == null ? "<null>" : string.Join("; ", response.Errors);
                logger.Warn(LogMessage.Create(
                    $"[PIN-REORDER] backend rejected SetPinToIndex(movedId={movedId}, newIdx={newIdx}): {detail}"));
                return;
            }
            logger.Info(LogMessage.Create(
                $"[PIN-REORDER] ok movedId={movedId} newIdx={newIdx}"));
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create(
                $"[PIN-REORDER] SetPinToIndex threw for movedId={movedId} newIdx={newIdx}: {ex.Message}"));
        }
    }

    [JSInvokable, Obfuscation(Exclude = true)]
    public async Task ReorderSelectedThoughts(string[] sortedIdStrings)
    {
        if (sortedIdStrings == null || sortedIdStrings.Length == 0)
        {
            return;
        }

        var sortedIds = new List<Guid>();
        foreach (var idStr in sortedIdStrings)
        {
            if (Guid.TryParse(idStr, out var id))
            {
                sortedIds.Add(id);
            }
        }

        if (sortedIds.Count == 0)
        {
            return;
        }

        // Preserve non-Plex selected thoughts — the DOM is the authority for
        // Plex thoughts, but hover preview may have added a thought that is
        // not rendered in the Plex. Appending those ensures they survive.
        var validIds = InteractionContext.GetSelectedThoughts().Select(t => t.Id).ToList();
        var validSet = new HashSet<Guid>(sortedIds);
        // Order stays as the DOM gives it, and selected thoughts that are not drawn in the plex
        // are added at the end without duplicates.
        foreach(var validId in validIds)
        {
            if(! validSet.Contains(validId))
            {
                sortedIds.Add(validId);
                validSet.Add(validId);
            }
        }

        await InteractionContext.SetSelectedThoughtIdsAsync(sortedIds, updatePlex: false);
    }

    public async Task SetSelectedThoughtIds(List<Guid> ids)
    {
        await VulcanJS.PlexAnimatorInvokeVoidAsync("setSelectedThoughtIds", ids);
    }

    public async Task SetSelectedLinkIds(List<Guid>? ids)
    {
        string[]? strings = ids?.Select(id => id.ToString()).ToArray();
        // The array is wrapped in object[] so it goes to the script as one argument, not spread
        // into one argument per id, and so a null list still passes a single null.
        await VulcanJS.PlexAnimatorInvokeVoidAsync("setSelectedLinkIds", new object?[] { strings });
    }


}
