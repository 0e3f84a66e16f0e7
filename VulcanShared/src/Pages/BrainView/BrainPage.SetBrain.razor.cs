using CommunityToolkit.Maui.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Client.ShadowPlex;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

using Venus;
using VulcanShared.Middleware;
using VulcanShared.Model;
using VulcanShared.Services;
using BrainProvider = VulcanShared.Model.BrainProvider;
using TabState = WelreLio.Client.TabState;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage: Venus.VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
{
    private async Task SetContentEntityContextAsync(bool queueCascadingStateChange )
    {
        RefreshContentEntityContext();
        if(queueCascadingStateChange)
        {
            QueueCascadingStateChange();
        }
        await InvokeAsync(StateHasChanged);
    }
    private async Task SetBrainAsync(Guid brainId)
    {
        _accessDenied = false;
        _invalidBrainId = false;
        _brainUnavailable = false;
        _sharedThoughtNotSynced = false;

        // Show the splash screen while loading new brain data
        ShowSplashScreen();

        ClientInfo.EnforceConcurrentUsageLicense();

        // Cleanup the current brain context
        // This handles event unhooking for BrainContext, BrainGraph, and NavState
        if(_brainContext != null)
        {
            // Cancel indexing before detaching
            if(!SkipAutoIndexingOnLoad)
            {
                // Stopping the integrity check is guarded by the same flag that guarded starting
                // it, so the start and stop calls stay paired per brain.
                IndexIntegrityChecker.StopCheckingBrain(_brainContext.Brain!);
            }
            if(BackendPlatformInfo.IsDekuDesktop)
            {
                StopMonitoringBrainDirectory?.Invoke(this);
            }

            // Unhook events, dispose the nav state and the brain context (BrainPage.Dispose.cs)
            ReleaseBrainContext();
            _phraseCache = null;
            // Clearing the active brain here means a failed open of the next brain leaves no
            // active brain recorded.
            AppStateManager.ClearActiveBrain();

            // Clear cached brain settings in TabState
            TabState.InvalidateBrainSettingsCache();
        }

        // These flags and cached values are reset even when brainId is empty, so a blank selection
        // never inherits the previous brain's dirty layout or settings.
        _isUiStateInitialized = false;
        _plexPositionDirty = false; // Reset flags for the new brain
        _plexFlipDirty = false;
        _toolsPanelPositionDirty = false;
        _viewModeDirty = false;
        _activeBrainSettings = null;
        // The previous brain's thought is not shown (its controls bound) against the new brain,
        // nor are its selected thoughts, in the page's list or in the plex's own (which a Ctrl-click
        // sends back).
        _contentEntityContext = null;
        _selectionList = new List<Thought>();
        if(PlexControl is not null)
            await PlexControl.SetSelectedThoughtIds([]);

        _lastNavLocation = default;
        // -1 cannot be a real plex size, so the first measurement after a switch always counts as
        // a change.
        _lastPlexSize    = -1;
        _lastIsEditing   = false;

        if(brainId != Guid.Empty)
        {
            // Check if BrainPage greenscreen redirect applies (debug desktop at brain=all)
            IBrainRedirectMiddlewareConfig? redirectMiddleware = null;
            // Resolution failure of any kind is swallowed and treated as "no redirect config", so
            // a missing registration never blocks opening a brain.
            try { redirectMiddleware = DependencyResolver.Resolve<IBrainRedirectMiddlewareConfig>(); } catch { }
            if(redirectMiddleware != null && redirectMiddleware.ShouldRedirect(brainId))
            {
                var currentUri = new Uri(NavigationManager.Uri);
                var host = currentUri.Host;
                var path = currentUri.AbsolutePath;
                // Navigating only when the host differs keeps the forced reload from looping once
                // the target host is reached.
                if(host != redirectMiddleware.TargetHost)
                {
                    NavigationManager.NavigateTo($"https://{redirectMiddleware.TargetHost}{path}", forceLoad: true);
                }
            }

            // The signed-in account wins; otherwise the page's user id string is used, and an
            // unparsable string yields Guid.Empty rather than an exception.
            var userId = ClientInfo.Account?.UserId ?? (Guid.TryParse(UserIdString, out var parsedUserId) ? parsedUserId : Guid.Empty);

            // Try to get brain context, handle locked database or other unavailable states gracefully
            // Unregister on a finally so the handler only exists for the duration of the open
            // attempt; otherwise a later, unrelated lock notification would queue a prompt.
            BrainProvider.OnLockedBrainDirectoryDetected += ShowLockedBrainPrompt;
            try
            {
                // Pass the CURRENT Guest / 3P sequence-share access type so
                // that re-selecting a brain finds the existing cached context
                // instead of constructing a new one with default-NONE access.
                var requestedAccess = ClientInfo is { IsSharedPage: true, SharedPageRequiresLogin: false }
                    ? (AccessType?) AccessType.PublicReader
                    : null;
                _brainContext = await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, userId, brainId, accessTypeOverride: requestedAccess);
            }
            catch (Exception ex)
            {
                // Gracefully handle when brain database is locked or unavailable (e.g., server mode
                // scanning a brain directory that's owned by another process like the desktop app).
                _brainUnavailable = true;
                _loadErrorEncountered = true;
                logger.Error(LogMessage.Create($"Brain database unavailable for brain {brainId}: {ex}"));
            }
            finally
            {
                BrainProvider.OnLockedBrainDirectoryDetected -= ShowLockedBrainPrompt;
            }

            // Reached with a null context either when the open threw (flagged unavailable) or when
            // it returned null; only a non-null context gets events, nav state and indexing.
            if(_brainContext is not null)
            {
                // The alert client id must be set before events are hooked so alerts raised by the
                // new context are already tagged.
                _brainContext.AlertClientId = _alertClientId;

                // Log activity
                _ = ActivityLogger.BrainOpenedAsync(userId, brainId, ClientInfo.ClientId)
                    .EnableExceptionLogging("BrainPage.SetBrain - ActivityLogger.BrainOpenedAsync");
                AppStateManager.SetActiveBrain(brainId, _brainContext.Brain?.Name);

                // Hook events
                _brainContext.ActivatingThought += BrainContextOnActivatingThought;
                _brainContext.OnAddToRecentThoughts += HandleAddToRecentThoughts;
                _brainContext.ForgottenThoughtsChanged += HandleForgottenThoughtsChangedAsync;
                _brainContext.PrivateThoughtsChanged += HandlePrivateThoughtsChangedAsync;
                _brainContext.BrainSettingsReloaded += HandleBrainSettingsReloaded;
                _brainContext.BrainGraph.DataEvicted += DataEvictedHandlerAsync;
                _brainContext.BrainGraph.DataEvicted += OnServiceEvictedAsync;

                var expandedThoughtsStore = ServiceProvider.GetService<IExpandedThoughtsStore>();
                if(expandedThoughtsStore is not null)
                {
                    // A failure here only costs remembered expansion state; nav state is still
                    // built and receives the store.
                    try
                    {
                        await expandedThoughtsStore.InitializeAsync();
                    }
                    catch (Exception exception)
                    {
                        logger.Warn(LogMessage.Create($"Failed to initialize expanded-thoughts store: {exception.Message}"));
                    }
                }

                // The readiness callback reads _isEnsureResizePending at call time, which is only
                // set to true at the end of this method.
                _navState = new NavState(_brainContext, TabState, ActivityLogger, ClientInfo.ClientId, () =>
                {
                    // Wait for layout to be measured before allowing plex to display.
                    return _isEnsureResizePending;
                }, expandedThoughtsStore) {
                    OnProvisionalLayoutReady = () =>
                    {
                        // Provisional layout just computed; the plex renders it as it comes (this
                        // app has no web-worker layout whose item would need focusing here).
                        return Task.CompletedTask;
                    }
                };

                // Brain setting overrides are set up after nav state exists and before settings
                // such as DisableToDoList and BrainVisibility are read below.
                SetupBrainSettingsOverrides();

                // Only editable brains with the to-do list enabled load it; the result is
                // discarded because the call is made for its loading side effect.
                if(BackendPlatformInfo.IsDeku && _brainContext.CanEditBrain() && !BrainSettings.DisableToDoList)
                {
                    // access the to-do list to ensure it's loaded
                    _ = ToDoListStateManager.GetToDoListState(_brainContext);
                }

                // The reminders check is deferred by flag rather than run here, while the splash
                // is still shown.
                _pendingRemindersCheck = true; // Flag that we should check for due reminders.

                if (!SkipAutoIndexingOnLoad)
                {
                    var indexNotificationHandler = new IndexNotificationHandler(Localizer,ClientInfo,Brain);
                    _ = BrainIndexUpdater.BrainOpenedAsync(
                            userId,brainId,
                            indexNotificationHandler.OnBrainIndexStartedAsync,
                            indexNotificationHandler.OnBrainIndexCompleted,
                            indexNotificationHandler.OnBrainIndexProgress,
                            indexNotificationHandler.OnBrainIndexIncomplete)
                        .EnableExceptionLogging("BrainPage.SetBrain - BrainIndexUpdater.BrainOpenedAsync");
                    IndexIntegrityChecker.StartCheckingBrain(_brainContext.Brain!);
                }

                if(BackendPlatformInfo.IsDekuDesktop)
                {
                    BeginMonitoringBrainDirectory?.Invoke(this);
                }

                UpdateBrainLastAccessedSetting(brainId);
                _vulcanWanderer = new VulcanWanderer(_brainContext);

                if(VenusSession?.AlertAndStatusDialog is not null)
                {
                    // The visibility prompt is offered only to owners of unlisted brains, and only
                    // when the session has an alert dialog to show it in.
                    if(_brainContext.Brain!.AccessContext.AccessType == AccessType.Admin && BrainSettings.BrainVisibility == BrainVisibility.Unlisted)
                    {
                        VenusSession.DisplayAlert(Localizer.Format("BrainPage.MakeBrainDiscoverableDescription", _brainContext.Brain.Name), null, [Localizer["BrainPage.LeaveUnlisted"], Localizer["BrainPage.MakeDiscoverable"]], [LeaveBrainUnlisted, MakeDiscoverable]);
                    }
                }

                // legacyApp is true when welrelio is not a full-attachment-sync brain.
                bool legacyApp = !ClientLogic.IsAttachmentsFullSyncBrain(Brain);
                if(BackendPlatformInfo.IsDeku)
                {
                    if(legacyApp)
                    {
                        // Note: we're marking this brain as no longer accessible to the legacy apps since it's synced full with attachments.
                        // We may have some issues with sync integrity and might modify some of the deleted legacy attachments so we need to do a full sync at some point anyway
                        // we're doing it intentionally on opening welrelio so the sync won't be triggered as it's going to be a purely Deku session
                        _brainContext.SetBrainMinimumAppVersionToDekuAsync().EnableExceptionLogging("BrainPage.SetBrainMinimumAppVersionToDekuAsync");
                    }
                    else
                    {
                        // These minimum-version updates are not awaited; failures are only logged,
                        // so opening never waits on them.
                        _brainContext.SetBrainMinimumAppVersionToLegacyAsync().EnableExceptionLogging("BrainPage.SetBrainMinimumAppVersionToLegacyAsync");
                    }
                }

                // Initialize panel state (tools panel, plex position/flip from brain settings)
                InitializePanelState();

                // Apply brain's content theme when opening (needs brain settings to be loaded)
                // updateCssVars applies the freshly read theme to the page's CSS variables
                await SetContentAreaTheme(rerender: false, updateCssVars: true);
            }
            else if (!_brainUnavailable)
            {
                // TryGetBrainContextAsync returned null without throwing (e.g. server mode
                // declined to silently create an empty brain), or a future code path that
                // bubbles up null. Fall back to the same Access Denied screen so the UI
                // never sits on a perpetual splash.
                _navState = null;
                // Flagging access denied here gives a null result a terminal screen instead of
                // leaving the splash up.
                _loadErrorEncountered = true;
                _accessDenied = true;
            }
        }

        // Note: Don't call RefreshContentEntityContext() here - _brainContext is null at this point during new brain loading.
        // RefreshContentEntityContext() is only called in SetContentEntityContextAsync() after a successful brain load.
        _isEnsureResizePending = true;
    }

    public virtual async Task SetSelectedLinkIdsAsync(List<Guid> selectedLinkIds, bool updatePlex = true)
    {
        // A null or empty list clears the selection without a lookup; a failed lookup also leaves
        // an empty selection.
        if(selectedLinkIds != null && selectedLinkIds.Count > 0)
        {
            var foundLinkIdsResult = await BrainContext.GetLinksAsync(selectedLinkIds);
            _selectedLinksList = foundLinkIdsResult.IsSuccess() ? foundLinkIdsResult.Links : [];
        }
        else
        {
            _selectedLinksList.Clear();
        }

        if(updatePlex && ShowNav)
        {
            // Update Plex state to visually select/deselect links
            if(PlexControl is not null)
            {
                // The caller's ids are passed to the plex as given, even if some were not found,
                // so plex and list can differ.
                await PlexControl.SetSelectedLinkIds(selectedLinkIds);
            }
        }

        // Notify PageScope that link selection has changed
        _ = LinkSelectionChanged.RaiseAndForget(this, EventArgs.Empty);
        await InvokeAsync(StateHasChanged);
    }

    public async Task SetSelectedThoughtIdsAsync(List<Guid> selectedThoughtIds, bool updatePlex = true, bool closeSearch = false)
    {
        // Unlike link selection, there is no empty-list shortcut here; the lookup always runs, and
        // a failed lookup clears the selection.
        var response =  await BrainContext.GetThoughtsAsync(selectedThoughtIds, false, false);
        if(response.IsSuccess())
        {
            _selectionList = response.Thoughts;
        }
        else
        {
            _selectionList.Clear();
        }

        if(updatePlex && ShowNav)
        {
            // Update Plex state to visually select/deselect thoughts
            if(PlexControl is not null)
            {
                await PlexControl.SetSelectedThoughtIds(selectedThoughtIds);
            }
        }

        if(closeSearch)
        {
            // Search is closed before the tab state and notification so listeners see the final
            // selection with search gone.
            await InvokeAsync(CloseWebSearchAsync);
        }

        // set the tabState for when we are underview (PlexView) so that we can automatically open the selection list
        TabState.SelectedThoughtIds = _selectionList.Select(t => t.Id).ToList();

        // Notify PageScope that thought selection has changed
        _ = SelectionChanged.RaiseAndForget(this, EventArgs.Empty);
        await InvokeAsync(StateHasChanged);
    }
}
