/*
 * Part of a Blazor page component that reacts to new parameters, data-eviction notices and
 * message-of-the-day dismissals. When parameters change, it saves pending editor text, closes any
 * attachment preview, remembers the previous source id and runs setup again. When the service
 * reports an eviction with changes, it checks whether the displayed thought or link was hit. If
 * the focused item was deleted, or became forgotten while forgotten items are hidden, it falls
 * back to the previous thought. It also repairs an active tour, reloads pins and refreshes data at
 * most once, then forwards the event to DataEvicted subscribers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using Microsoft.Maui.Storage;
using Venus;
using Microsoft.Extensions.Options;
using WelreLio.Sys;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.Communication;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
{
    protected override async Task OnParametersSetAsync()
    {
        // Created once per page instance, so pending panel-state writes coalesce over 500 ms.
        _panelStateDebouncer ??= new WelreLio.Sys.Debouncer<bool>(500, PersistPanelStatesAsync);
        // Unsaved editor text is written out before the preview fields below are reset and setup
        // runs for the new parameters.
        await SaveTextEditorIfDirtyAsync();
        _isPreviewingAttachment = false;
        _previewedAttachment = null;
        _previewedUrl = null;
        _previewedTextContent = null;
        _previewedTextName = null;
        _previewedTextAttachmentId = Guid.Empty;
        _previewedTextNoteEntityId = Guid.Empty;
        // Every preview field is cleared on each parameter change, so the guided module runner is
        // always told the preview closed.
        GuidedModuleRunner?.NotifyEvent("attachment-preview-closed", null);
        if (_contentEntityContext != null)
            _contentEntityContext.PreviousSourceId = _contentEntityContext.EntityId;
        await SetUpForParametersAsync();
        // InvokeAsync runs StateHasChanged on the component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    private async Task RerenderAfterDataChangedAsync(object sender, DataChangedEventArgs e)
    {
        // Drop stale phrase entries first so any RerenderAsync below
        // picks up a fresh rendering of thought names.
        if (e.Evictor.Thoughts.Count > 0
            || e.Evictor.ThoughtRenamed
            || e.Evictor.NeedsBrainSettingsRefresh)
        {
            _phraseCache?.Clear();
        }
        var needsRefresh = false;
        // With nothing displayed the ids are Guid.Empty, so only evicted entries whose id is also
        // empty would match. An item matches if it is in the evicted list or in
        // SourceIdsNeedingContentRefresh.
        var contentThoughtId = ContentThought?.Id ?? Guid.Empty;
        var contentLinkId = ContentLink?.Id ?? Guid.Empty;
        var needsContentRefresh =
            e.Evictor.Thoughts.Any(t => t.Id == contentThoughtId) ||
            e.Evictor.SourceIdsNeedingContentRefresh.Any(id => id == contentThoughtId);
        var needsRelationshipRefresh =
            e.Evictor.Links.Any(t => t.Id == contentLinkId) ||
            e.Evictor.SourceIdsNeedingContentRefresh.Any(id => id == contentLinkId);

        if (needsContentRefresh)
        {
            // If the eviction reports this content thought specifically
            // deleted, fall back to the previous thought.
            if (e.Evictor.Thoughts.Any(t => t.Id == _thoughtId && t.Delete))
            {
                await FallBackToPreviousThoughtAsync();
            }
            else
            {
                // Soft-delete fallback: if the current thought was evicted and
                // is now stamped with ForgottenDateTime while we're hiding
                // forgotten thoughts, fall back to the previous thought.
                // Notes-only changes on a still-available thought only
                // trigger a refresh.
                var currentGone = !_brainContext.IncludeForgottenThoughts
                    && e.Evictor.Thoughts.Any(t => t.Id == _thoughtId);
                // currentGone is only a candidate until the thought is reloaded. For example, with
                // forgotten thoughts hidden and the thought evicted, a reload showing
                // ForgottenDateTime causes a fallback. A null reload leaves currentGone false and
                // leads to a refresh.
                if (currentGone)
                {
                    var current = await _brainContext.GetThoughtAsync(_thoughtId);
                    currentGone = current?.Thought?.ForgottenDateTime.HasValue == true;
                }
                if (currentGone)
                {
                    await FallBackToPreviousThoughtAsync();
                }
                else
                {
                    // A notes-only change on a thought that is still available does not trigger a
                    // full data refresh.
                    needsRefresh = !e.Evictor.IsNotesOnlyChange;
                }
            }
        }

        if (needsRelationshipRefresh)
        {
            if (e.Evictor.Links.Any(l => l.Id == contentLinkId && l.Delete))
            {
                // Computed before the query strings are nulled just below. It records whether the
                // deleted link was the one named by LinkIdString or FocusedIdString.
                var focusedLinkMatched =
                    (Guid.TryParse(LinkIdString, out var queryLinkId) && queryLinkId == contentLinkId) ||
                    (Guid.TryParse(FocusedIdString, out var queryFocusedLinkId) && queryFocusedLinkId == contentLinkId);
                await ClearFocusedLinkAsync();
                LinkIdString = null;
                FocusedIdString = null;
                needsRefresh = true;

                // Replaces the current history entry with the route of the still-shown thought.
                // This happens only when the deleted link came from the query and a thought is
                // set.
                if (focusedLinkMatched && _thoughtId != Guid.Empty)
                {
                    NavigationManager.NavigateTo(
                        Utils.GetBrainRoute(_brainContext.BrainId, _thoughtId),
                        new NavigationOptions { ReplaceHistoryEntry = true, HistoryEntryState = "replace-history-entry preserve-forward-stack" });
                }
            }
            else if (!_brainContext.IncludeForgottenThoughts &&
                     e.Evictor.Links.Any(l => l.Id == contentLinkId))
            {
                var linkState = await _brainContext.GetLinkAsync(contentLinkId);
                var focusedLink = linkState?.Link;
                if (focusedLink != null)
                {
                    var thoughtA = await _brainContext.GetThoughtAsync(focusedLink.ThoughtIdA);
                    var thoughtB = await _brainContext.GetThoughtAsync(focusedLink.ThoughtIdB);
                    // The link is treated as hidden when either endpoint thought is forgotten.
                    var linkManaged =
                        thoughtA?.Thought?.ForgottenDateTime.HasValue == true ||
                        thoughtB?.Thought?.ForgottenDateTime.HasValue == true;
                    if (linkManaged)
                    {
                        await ClearFocusedLinkAsync();
                        await FallBackToPreviousThoughtAsync();
                    }
                }
            }

            // Combined with OR, so a refresh already requested by the thought branch is kept.
            needsRefresh |= !e.Evictor.IsNotesOnlyChange;
        }

        if (e.Evictor.NeedsBrainSettingsRefresh) needsRefresh = true;

        // Runs only when some thought was deleted and the tour filter reports a change. An emptied
        // tour stops, otherwise the tour restarts at item 0.
        if (IsTouring
            && e.Evictor.Thoughts.Any(t => t.Delete)
            && await _tour.FilterUnavailableItemsAsync(_brainContext))
        {
            if (_tour.Length == 0)
                await StopTourAsync(true);
            else
                await ActivateTourAsync(0);
        }

        if (e.Evictor.NeedsPinsRefresh)
        {
            // Pins are first rendered as empty, then reloaded. Private pins are dropped when
            // ShouldHidePrivateThoughts is set.
            _pinnedThoughts = [];
            await RerenderAsync(true);
            _pinnedThoughts = await BrainContext.GetPinsAsync();
            if(BrainContext.ShouldHidePrivateThoughts)
                _pinnedThoughts = _pinnedThoughts.Where(t=>t.IsPrivate==false).ToList();
            await RerenderAsync(true);
        }
        if (needsRefresh)
            await RefreshDataAndRerenderAsync(rerender: true, isEviction: true);

        // Subscribers are notified last, after the page has done its own refresh.
        await DataEvicted.RaiseParallelAsync(sender, e);
    }

    private async Task OnServiceEvictedAsync(object sender, DataChangedEventArgs e)
    {
        // Evictions that change nothing are dropped here.
        if(!e.Evictor.HasChanges)
            return;

        await RerenderAfterDataChangedAsync(sender, e);
    }

    private async Task OnGlobalMotdDismissed(string messageId)
    {
        // The current list of global messages is passed along with the dismissed id.
        await MotdService.DismissAsync(messageId, _globalMotdMessages);
        await InvokeAsync(StateHasChanged);
    }
}
