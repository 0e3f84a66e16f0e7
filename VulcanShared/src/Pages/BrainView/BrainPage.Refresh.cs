/*
 * Refreshes the brain page from its route values: it cancels any earlier refresh still running,
 * switches brains when the id changes, and works out which thought to show from the event, link
 * and focus ids. It then checks shared-page access and activates that thought, falling back when
 * the thought is missing or private. After that it updates navigation state, attachments, tags,
 * tab state and tab setting overrides, and finally raises OnBrainPageSetupComplete. Refreshes
 * coordinate through _fetchDataCancellationTokens: each run registers its own source, cancels
 * every older one, and returns quietly at later checkpoints once it has itself been superseded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using WelreLio;
using WelreLio.Cloud;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Venus;
using VulcanShared.Helpers;
using VulcanShared.Services;

namespace VulcanShared.Pages.BrainView
{
    public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
    {
        /// <summary>
        /// isEviction forces ActivateThoughtAsync even when the thought is already active, and
        /// makes the navigation-state activation run without publishing. A superseded call returns
        /// early without raising OnBrainPageSetupComplete.
        /// </summary>
        private async Task RefreshBrainPageDataAsync(bool isEviction)
        {
            // Cancels sources owned by earlier, still-running calls; this call's source is added
            // after the loop, so it never cancels itself.
            foreach (var cts in _fetchDataCancellationTokens.Values)
            {
                await cts.CancelAsync();
            }

            // A fresh key per call lets the finally block remove only this call's entry and leave
            // concurrent ones alone.
            var cancellationTokenKey = Guid.NewGuid();

            // Create a new CancellationTokenSource for this invocation.
            var cancellationTokenSource = new CancellationTokenSource();

            // Track the CTS so that previous invocations can be cancelled.
            _fetchDataCancellationTokens.TryAdd(cancellationTokenKey, cancellationTokenSource);
            // The finally block disposes and unregisters this call's source on every exit path:
            // early return, rethrow or completion.
            try
            {
                // An empty BrainIdString sets no flag; only a non-empty string that fails to parse
                // marks the id invalid.
                if (Guid.TryParse(BrainIdString, out var brainId))
                {
                    // Welrelio is only switched when the parsed id differs, so repeated refreshes
                    // within one brain skip SetBrainAsync and the layout adjustment.
                    if (brainId != _brainContext?.BrainId)
                    {
                        // Marks a brain switch so the tab's forgotten and private thought filters
                        // are pushed into the new context below.
                        _isInitialLoadOfBrain = true;
                        await SetBrainAsync(brainId);
                        MaybeAdjustPlexLayout();
                    }
                }
                else if (!string.IsNullOrEmpty(BrainIdString))
                    _invalidBrainId = true;
                
                // Checkpoint: a newer refresh may have started during the brain switch.
                if (cancellationTokenSource.IsCancellationRequested) return;
                // With no usable brain context, setup is still reported complete so listeners are
                // not left waiting, unless this call was superseded.
                if (_brainContext == null || _brainContext.IsDisposedOrDisposing)
                {
                    if (!cancellationTokenSource.IsCancellationRequested)
                        OnBrainPageSetupComplete?.Invoke(this);
                    return;
                }
                
                if (_isInitialLoadOfBrain)
                {
                    // Each setter runs only when the tab's choice differs from the context's
                    // current value.
                    if (TabState.IncludeForgottenThoughts != _brainContext.IncludeForgottenThoughts)
                        await _brainContext.SetIncludeForgottenThoughtsAsync(TabState.IncludeForgottenThoughts);
                    if (TabState.ShouldHidePrivateThoughts != _brainContext.ShouldHidePrivateThoughts)
                        await _brainContext.SetHidePrivateThoughtsAsync(TabState.ShouldHidePrivateThoughts);
                }

                // Each refresh starts from an empty thought id; only the calendar event below can
                // set it before EnsureThoughtIdIsSetAsync runs.
                _thoughtId = Guid.Empty;

                Guid linkId = Guid.Empty;
                if (!string.IsNullOrEmpty(LinkIdString) && Guid.TryParse(LinkIdString, out var parsedLinkIdValue))
                {
                    linkId = parsedLinkIdValue;
                }

                // FocusedIdString is applied after LinkIdString, so when both parse the focused id
                // wins; e.g. link A and focused B leave linkId = B.
                if (!string.IsNullOrEmpty(FocusedIdString) && Guid.TryParse(FocusedIdString, out var parsedFocusedEntityIdValue))
                {
                    linkId = parsedFocusedEntityIdValue;
                }

                if (!string.IsNullOrEmpty(EventIdString) && Guid.TryParse(EventIdString, out var eventId))
                {
                    // A failed response, a missing event, an event without a source, or an
                    // unmatched source type all leave _thoughtId empty.
                    var eventResponse = await _brainContext.GetCalendarEventAsync(eventId);
                    if (eventResponse.IsSuccess() && eventResponse.CalendarEvent != null)
                    {
                        var calEvent = eventResponse.CalendarEvent;
                        if (calEvent.SourceId.HasValue)
                        {
                            if (calEvent.SourceType == CalendarEvent.EntityType.Thought)
                            {
                                _thoughtId = calEvent.SourceId.Value;
                            }
                            else if (calEvent.SourceType == CalendarEvent.EntityType.Link)
                            {
                                // A link-sourced event resolves to the link's ThoughtIdA; a
                                // missing link leaves _thoughtId empty.
                                var linkResponse = await _brainContext.GetLinkAsync(calEvent.SourceId.Value);
                                var link = linkResponse.Link;
                                if (link != null)
                                    _thoughtId = link.ThoughtIdA;
                            }
                        }
                    }
                }

                // A false result ends the refresh here, with no fallback and no completion event.
                if (!await EnsureThoughtIdIsSetAsync())
                {
                    //Note: User error, do not fall back
                    return;
                }

                // Validate required access to the thought
                if (ClientInfo.IsSharedPage && _thoughtId != ClientInfo.SharedThoughtId!.Value)
                {
                    // Check if the shared thought link still provides access to the target thought
                    var brainVisibility = BrainSettings.BrainVisibility;
                    // Only brains that are neither private nor public need the shared-link
                    // check. When the manager service is missing, access is denied.
                    if (brainVisibility != BrainVisibility.Private && brainVisibility != BrainVisibility.Public)
                    {
                        // Access stays denied unless the link exists, is active, and its login
                        // requirement is met. For example, a link that needs login on a page that
                        // does not require it falls back to the shared thought.
                        var accessGranted = false;
                        var sharedThoughtLinkManager = ServiceProvider.GetService<ISharedThoughtLinkManager>();
                        if (sharedThoughtLinkManager != null)
                        {
                            var sharedThoughtLink = await sharedThoughtLinkManager.GetLinkByThoughtAsync(
                                _brainContext!.BrainId, _thoughtId);
                            accessGranted = sharedThoughtLink != null
                                            && sharedThoughtLink.IsActive
                                            && (!sharedThoughtLink.RequiresLogin || ClientInfo.SharedPageRequiresLogin);
                        }

                        if (!accessGranted)
                        {
                            logger.Info(LogMessage.Create($"[SharedView] RefreshBrainPageDataAsync: blocked access to thought {_thoughtId}, redirecting to shared thought {ClientInfo.SharedThoughtId!.Value}"));
                            _thoughtId = ClientInfo.SharedThoughtId!.Value;
                            // The route string is updated too, so the visible route matches the
                            // thought actually shown.
                            ThoughtIdString = _thoughtId.ToString();
                        }
                    }
                }

                // Last checkpoint before the thought is activated.
                if (cancellationTokenSource.IsCancellationRequested) return;
                
                if (cancellationTokenSource.IsCancellationRequested) return;
                
                try
                {
                    // Eviction re-activates even the current thought. Afterwards, a thought that
                    // is still not active and that GetThoughtAsync cannot find is turned into the
                    // not-found case handled below.
                    if (isEviction || _thoughtId != _brainContext.ActiveThoughtId)
                        await _brainContext.ActivateThoughtAsync(_thoughtId);
                    // The context keeps its active thought when the thought's graph does not load;
                    // a thought that is not there (deleted) takes the not-found fallback below. A
                    // page that let its brain go meanwhile (it was left) is not asked.
                    if (_brainContext != null && _brainContext.ActiveThoughtId != _thoughtId
                        && (await _brainContext.GetThoughtAsync(_thoughtId)).Thought == null)
                        throw new NonExistantThoughtException(_thoughtId);
                }
                catch (ObjectDisposedException)
                {
                    // Disposal means the context was torn down mid-call; returning lets the
                    // finally block clean up without showing any alert.
                    return; // User navigated away, stop all processing
                }
                catch (Exception ex)
                {
                    // Shared pages record "not synced" for a missing thought. Private or missing
                    // thoughts fall back as described below, and any other error clears state and
                    // is rethrown.
                    switch (ex)
                    {
                        case NonExistantThoughtException when ClientInfo.IsSharedPage:
                            // Shared brain thought not found on server - may not be synced yet
                            logger.Info(LogMessage.Create($"[SharedView] Shared thought {_thoughtId} not found on server (not synced)"));
                            _sharedThoughtNotSynced = true;
                            _thoughtId = Guid.Empty;
                            return;
                        case PrivateThoughtException:
                        case NonExistantThoughtException:
                            // Losing access to the home thought falls back to a per-user
                            // substitute home. With none available, the user is sent back to
                            // welrelio list.
                            if (_thoughtId == Brain.HomeThoughtId)
                            {
                                //User doesn't have access to the home thought, need to find a new home thought for this user and default them there
                                var tempThought = await BrainProvider.GetSubstituteHomeThoughtAsync(ClientInfo.UserId, _brainContext.BrainId);
                                // With no substitute home available, the user is alerted and sent
                                // to the brain list, and the refresh stops.
                                if (tempThought == null)
                                {
                                    VenusSession.DisplayAlert(Localizer["BrainPage.HomeThoughtNotFound"]);
                                    await OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs("/brains", BackendPlatformInfo.IsVulcan));
                                    _thoughtId = Guid.Empty;
                                    return;
                                }
                                VenusSession.DisplayAlert(Localizer["BrainPage.HomeThoughtNotFound"]);
                                _thoughtId = tempThought.Id;
                                // The awaited lookup may outlast the page's brain context, so the
                                // context is checked again before activation.
                                if (_brainContext == null || _brainContext.IsDisposedOrDisposing) return;
                                await _brainContext.ActivateThoughtAsync(_thoughtId);
                            }
                            else
                            {
                                _thoughtId = Guid.Empty;
                                // Sets the load-error flag before falling back to the previous
                                // thought.
                                _loadErrorEncountered = true;
                                
                                await FallBackToPreviousThoughtAsync();
                                
                                // The alert is skipped when the history state carries
                                // "preserve-forward-stack", the state set by the focus-restore
                                // failure below, so a redirect does not raise a second message.
                                if (!(NavigationManager.HistoryEntryState?.Contains("preserve-forward-stack", StringComparison.InvariantCultureIgnoreCase) ?? false))
                                    VenusSession.DisplayAlert(Localizer["UserAlert.ThoughtNotFound"]);
                                return;
                            }
                            // Only the substitute-home path reaches this break; the refresh then
                            // continues with the substitute thought.
                            break;
                        default:
                            _thoughtId = Guid.Empty;
                            _loadErrorEncountered = true;
                            throw;
                    }
                }

                // Hover and keyboard selections from the previous thought are cleared before the
                // new one is activated in navigation state.
                await _navState.SetHoverItemByIdAsync(null);
                await _navState.SetKeyboardNavItemByIdAsync(null);

                // Eviction refreshes activate without publishing.
                await _navState.ActivateThoughtAsync(_thoughtId, publish: !isEviction);
                // Focus is reset on each refresh and restored only for a non-empty id that differs
                // from the thought itself.
                TabState.FocusedId = Guid.Empty;
                if (linkId != _thoughtId && linkId != Guid.Empty)
                {
                    try
                    {
                        await _navState.SetFocusedItemByIdAsync(linkId);
                        TabState.FocusedId = linkId;
                        
                        if (!string.IsNullOrEmpty(LinkIdString))
                        {
                            // A pending plex selection is queued only when LinkIdString is set,
                            // using whatever value linkId ended with.
                            _pendingPlexLinkSelectionId = linkId;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The page let its brain go (it was left) while the item was focused.
                        if (_brainContext == null) return;
                        // Clear stale LinkIdString from URL so refresh doesn't retry the same broken link
                        logger.Warn(LogMessage.Create($"Could not restore focused item {linkId}, clearing focus: {ex.Message}"));
                        // Both route ids are cleared and the route is replaced with the plain
                        // thought route, so reloading does not retry the same broken item.
                        LinkIdString = null;
                        FocusedIdString = null;
                        _pendingPlexLinkSelectionId = Guid.Empty;
                        NavigationManager.NavigateTo(
                            WelreLio.Sys.Utils.GetBrainRoute(_brainContext.BrainId, _thoughtId),
                            new NavigationOptions
                            {
                                ReplaceHistoryEntry = true,
                                HistoryEntryState = "replace-history-entry preserve-forward-stack"
                            });
                    }
                }

                // Checkpoint after the focus work, which may have navigated.
                if (cancellationTokenSource.IsCancellationRequested) return;
                ContentEntityContext?.ResetShowHeroImage();

                if (cancellationTokenSource.IsCancellationRequested) return;
                
                // Without a content item there is nothing to load, so the refresh stops without
                // raising the completion event.
                if (ContentItem == null)
                {
                    logger.Warn(LogMessage.Create($"RefreshBrainPageDataAsync: ContentItem is null for thought {_thoughtId}, aborting refresh"));
                    return;
                }
                
                // The attachment owner type follows the content item: Thought for thoughts, Link
                // otherwise.
                _attachments = await _brainContext.GetAttachmentsForDisplayAsync(ContentItem.Id,
                ContentItem is Thought
                ? Attachment.EntityType.Thought
                : Attachment.EntityType.Link);
                
                // Cached type and tag thoughts are dropped and TagIds is rebuilt from scratch, so
                // tags from the last thought never linger.
                _typeThought = null;
                _tagThoughts = null;
                ContentThought.TagIds.Clear();
                
                //Use existing tags list when possible to save db calls
                if (ContentThought.Id == _brainContext.ActiveThought.Id)
                    ContentThought.TagIds.AddRange(Graph.Tags.Select(t => t.Id));
                else
                    ContentThought.TagIds.AddRange((await BrainContext.GetThoughtTagsAsync(ContentThought.Id, null, cancellationTokenSource)).Select(t => t.Id));
                
                // Records the thought as last activated for this brain before the remaining
                // cancellation checks.
                UpdateLastActivatedThoughtsSetting(_brainContext.BrainId, _thoughtId);

                if (cancellationTokenSource.IsCancellationRequested) return;
                
                // Tab state mirrors the activated thought; a missing active thought gives an empty
                // name.
                TabState.ActiveThoughtId = _thoughtId;
                TabState.ThoughtName = _brainContext.ActiveThought?.CleanedUpName ?? "";

                AppStateManager.SetActiveThought(_thoughtId, _brainContext.ActiveThought?.CleanedUpName ?? "");
                //Force Brain Tabs to update, sometimes this doesn't propagate otherwise
                BrainTabEventBus.RequestUpdateBrainTabs();
                
                // Initialize tab brain settings overrides on first load
                if (TabState.TabBrainSettingsOverrides.Count == 0)
                {
                    // Overrides are built only once per tab, while the list is empty. Each
                    // overridable key gets a new setting filled from the tab's current settings,
                    // and the SingleOrDefault lookup skips a key that was already added in this
                    // loop.
                    var currentSettings = _brainContext.GetCurrentBrainSettings(TabState.TabId);
                    foreach (var key in BrainSettings.TabOverridableSettingKeys)
                    {
                        var setting = TabState.TabBrainSettingsOverrides.SingleOrDefault(s => s.GetBrainSettingKey() == key);
                        if (setting == null)
                        {
                            setting = BrainSetting.CreateNew(_brainContext.BrainId, key);
                            BrainSettings.SetTabOverridableSettingValue(key, setting, currentSettings);
                            TabState.TabBrainSettingsOverrides.Add(setting);
                        }
                    }
                }
                
                if (cancellationTokenSource.IsCancellationRequested) return;
                
                // Properties are updated last, then checked once more so a superseded call does
                // not report completion.
                await UpdatePropertiesAsync();
                
                if (cancellationTokenSource.IsCancellationRequested) return;
                
                // Reached only by a refresh that was never superseded and found its content item.
                OnBrainPageSetupComplete?.Invoke(this);
            }
            finally
            {
                // Disposal comes before removal, so other calls can briefly see and cancel an
                // already-disposed source.
                cancellationTokenSource.Dispose();
                _fetchDataCancellationTokens.TryRemove(cancellationTokenKey, out _);
            }
        }
    }
}
