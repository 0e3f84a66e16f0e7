/*
 * Runs the brain page's post-render work. On the first render it wires up circuit messaging, the
 * JS interop callbacks, platform-specific drag-and-drop and fullscreen handlers and the content
 * theme, and it starts a timer that checks the message of the day every minute. On every render it
 * then consumes one-shot pending flags (focus, reminders, plex resize, selection, link selection)
 * and sets up phone gesture handlers. Once the page is ready it also checks that the brain and
 * thought loaded, redirecting with an alert when they did not. Each ready pass registers its own
 * cancellation source in a shared dictionary, so the finish log and the guided-module notification
 * fire only when no other pass is still in flight.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Venus;
using Venus.Controls.Dialogs;
using Venus.Model;
using VulcanShared.Controls;
using VulcanShared.Services;
using WelreLio;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using static WelreLio.Sys.Extensions;
using Venus.Utilities;
using static WelreLio.Sys.Utils;
using Microsoft.AspNetCore.Http.Features;
namespace VulcanShared.Pages.BrainView;

public partial class BrainPage
{
    #region Lifecycle
    
    /// <summary>
    /// Blazor passes firstRender as true only once per component instance, so the subscriptions and
    /// timer in the first block are created once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // GetService returns null for an unregistered service rather than throwing. The
            // message handler is attached only when the bus exists and the backend is
            // multi-circuit.
            _circuitMessageBus = ServiceProvider.GetService<ICircuitMessageBus>();
            _circuitContext = ServiceProvider.GetService<ICircuitContext>();
            if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
                _circuitMessageBus.OnMessage += HandleCircuitMessage;

            // This reference goes to both JS modules here and later to the phone drawer and pull
            // handlers, which are skipped while it is still null.
            _objRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("thoughtSelectFeedback.init", _objRef);

            await JS.InvokeVoidAsync("brainPage.init", _objRef, "toolbar-section", "plexContainer", "contentAreaOuter");
        
            if (BackendPlatformInfo.IsElectron)
            {
                await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initElectronNativeDropHandler");
                await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("setDefaultDropEffect", ClientInfo.UserSettings.DefaultDropOperation.ToString().ToLowerInvariant());
            }

            if (BackendPlatformInfo.IsDeku)
            {
                _windowStateService = ServiceProvider.GetService<IWindowStateService>();
                if (_windowStateService != null)
                    _windowStateService.FullscreenChanged += OnWindowFullscreenChanged;
            }

            await SetContentAreaTheme(rerender: false);

            // The first fetch is fire-and-forget. The timer waits 60 seconds before its first
            // tick, then fires every 60 seconds, and each tick starts RefreshMotdIfStaleAsync
            // without awaiting it.
            if (!BackendPlatformInfo.DisableBackgroundTasks)
            {
                _ = FetchGlobalMotdMessagesAsync();
                _motdRefreshTimer = new System.Threading.Timer(
                    _ => _ = RefreshMotdIfStaleAsync(),
                    null,
                    TimeSpan.FromSeconds(60),
                    TimeSpan.FromSeconds(60));
            }
        }
        // The flag is cleared before the await, so a render that runs during the await does not
        // focus the element a second time.
        if (_pendingFocusPlexContainer)
        {
            _pendingFocusPlexContainer = false;
            await VenusJS.DomUtilsInvokeVoidAsync("focusElementById", "plexContainer");
        }
        // If the reminders dialog does not exist yet or this tab is inactive, the flag stays set
        // and the check is retried on a later render.
        if (_pendingRemindersCheck && GeneralBrainDialogs?._remindersDialog != null && TabState.IsActiveTab)
        {
            _pendingRemindersCheck = false;
            await CheckForPastDueRemindersAsync();
        }
        // This runs on every render for phone users. Plex view gets the base arguments, and other
        // views pass two extra arguments, null and true.
        if (VenusSession.IsPhoneUser && _objRef != null)
        {
            if (ViewMode == ContentViewMode.Plex)
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("setupDrawerSlideHandler",
                    "content-area-container", BaseDialog.Position.Right, null, _objRef);
            }
            else
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("setupDrawerSlideHandler",
                    "content-area-container", BaseDialog.Position.Right, null, _objRef, null, true);
            }
        }
        // Register for keyboard-triggered expansion on phone plex pages
        if (VenusSession.IsPhoneUser && _objRef != null &&
            (ViewMode == ContentViewMode.Plex ||
             (NavigationType == NavigationType.Tour &&
              (BrainSettings?.PlexLayout == PlexLayout.Position2D ||
               BrainSettings?.PlexLayout == PlexLayout.Position3D))))
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("setupContentAreaPullUpHandler",
                "field", "content-area-container", _objRef);

            if (PageContainerLocator.Current is not null)
                await PageContainerLocator.Current.SetupPhoneSearchPullDownHandlerAsync("field");
        }
        else if (VenusSession.IsPhoneUser && _objRef != null)
        {
            // Phone users outside plex view or the positioned tour layouts get the same two
            // handlers with a trailing true argument.
            await VenusJS.VenusUtilsInvokeVoidAsync("setupContentAreaPullUpHandler",
                "field", "content-area-container", _objRef, true);

            if (PageContainerLocator.Current is not null)
                await PageContainerLocator.Current.SetupPhoneSearchPullDownHandlerAsync("field", true);
        }

        if (BackendPlatformInfo.IsDeku)
        {
            // Without offline access on Deku, login is verified on every render, not just the
            // first.
            if (!(DeviceSettings?.AllowOfflineAccess ?? false))
                ClientInfo.VerifyLoggedIn(NavigationManager, VenusSession);
        }

        // Everything below is skipped until the page is ready, and that includes the finally
        // block, which is never entered in that case.
        if (!IsReadyToRender)
            return;

        // The id keys this pass's cancellation source in _renderCancellationTokens. Later
        // IsCancellationRequested checks end the pass early once that source is cancelled.
        var renderId = Guid.NewGuid();
        var cts = new CancellationTokenSource();
        _renderCancellationTokens.TryAdd(renderId, cts);
        var renderStopwatch = Stopwatch.StartNew();
        try
        {
            TopToolbarHeight = await VenusJS.DomUtilsInvokeAsync<int>("getElementHeight", "toolbar-section");
            // The load time is logged only on the first render and only above one second: 1500 ms
            // is logged, 800 ms is not. Nulling the stopwatch means it is reported at most once.
            if (firstRender && loadStopwatch is not null && loadStopwatch.ElapsedMilliseconds > 1000)
                logger.Debug(LogMessage.Create($"BrainPage OnAfterRender BrainId[{BrainId}] ThoughtId[{_thoughtId}] in {loadStopwatch.ElapsedMilliseconds}"));
            loadStopwatch = null;
            if (cts.IsCancellationRequested || _isDisposed) return;

            if (_brainContext is null)
            {
                // The navigation and alert happen at most once because _loadErrorShown stays true.
                // The pass returns whether or not the alert is shown.
                if (!_accessDenied && ((DeviceSettings?.AllowOfflineAccess ?? false) || ClientInfo.VerifyLoggedIn(NavigationManager, VenusSession)) && !_loadErrorShown)
                {
                    await OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs("/brains"));
                    VenusSession.DisplayAlert(Localizer["UserAlert.BrainNotAvailable"]);
                    _loadErrorShown = true;
                }

                return;
            }

            // only refresh heroimage on page load, or return from settings
            // setting refresh flag on other modifications is error prone and will miss things
            bool localTriggerCalcHeroImageChange;
            // The pending flag is read and cleared under the lock, so only one pass handles a
            // given cascading state change. The hero image calculation itself runs outside the
            // lock.
            lock (_cascadingStateChangeLock)
            {
                localTriggerCalcHeroImageChange = _isCascadingStateChangedPending;

                if (localTriggerCalcHeroImageChange)
                    _isCascadingStateChangedPending = false;
            }
            if (localTriggerCalcHeroImageChange)
            {
                var context = RefreshContentEntityContext();
                if (context != null)
                    await context.CalculateShowHeroImage(_brainContext, BrainSettings, Brain, CoreBlobStore);
                CascadingStateChange?.Invoke(this, EventArgs.Empty);
            }

            // Ad content is fetched on the thread pool without awaiting, and exceptions are logged
            // under this method's name. The token only stops the task from starting if it is
            // already cancelled.
            System.Threading.Tasks.Task.Run(FetchDekuAppAdContentForTableRowAsync, cts.Token).EnableExceptionLogging(nameof(BrainPage)+".OnAfterRenderAsync");

            if (cts.IsCancellationRequested) return;

            // viewing brain home page
            if (_thoughtId == Guid.Empty)
            {
                // With no thought id, the page redirects to the brain's home thought and alerts
                // once, unless the shared thought is unsynced or an error was already shown.
                if (_sharedThoughtNotSynced || _loadErrorShown)
                    return;

                NavigationManager.NavigateTo(GetBrainRoute(Brain.Id, Brain.HomeThoughtId), false);
                VenusSession.DisplayAlert(Localizer["UserAlert.ThoughtNotFound"]);
                _loadErrorShown = true;
                return;
            }

            // handle initial view page or plex page reload
            if (NavigationManager.Uri.Substring(NavigationManager.BaseUri.Length).StartsWith("brains/") && Brain is not null)
            {

                // A relative path such as "brains/abc" is rewritten to this brain's canonical
                // route for the current thought.
                NavigationManager.NavigateTo(GetBrainRoute(Brain.Id, _thoughtId), false);
            }

            await JS.InvokeVoidAsync("thoughtSelectFeedback.selectComplete");

            // handle opening first attachment for brain tour
            if (_isInitialLoadOfBrain && _attachments is not null && _attachments.Count == 1 &&
                    _attachments[0].Location.EndsWith(".braintour"))
            {
                // A tour opens automatically only on initial load, and only when it is the sole
                // attachment. ViewAsync is not awaited.
                AttachmentOpener.ViewAsync(_attachments[0]);
            }

            if (cts.IsCancellationRequested) return;

            if (!IsEditing)
                await VenusJS.DomUtilsInvokeVoidAsync("updatePrettyPrint");

            // ensure plex layout context refreshed after modifications
            if (_isEnsureResizePending)
            {
                // The flag is cleared before the awaits, so a new request made during them
                // survives for the next render.
                _isEnsureResizePending = false;
                if (PlexControl is not null)
                {
                    await PlexControl.EnsureProperResizeAsync();
                    // for modifications from keyboard initiated thoughtframe or link additions we may need to extra refresh
                    await Task.Delay(400);
                    await PlexControl.EnsureProperResizeAsync();
                }
            }

            if (_isSelectionPlexUpdatePending)
            {
                // The plex receives the ids that _selectionList holds when this pass reaches this
                // point.
                _isSelectionPlexUpdatePending = false;
                // An empty selection list clears the plex selection.
                if (PlexControl is not null)
                    await PlexControl.SetSelectedThoughtIds(_selectionList.Select(t => t.Id).ToList());
            }

            if (_pendingPlexLinkSelectionId != Guid.Empty)
            {
                // The id is copied and reset before the await, so an id set during the call stays
                // pending for the next render instead of being wiped.
                var selectionId = _pendingPlexLinkSelectionId;
                _pendingPlexLinkSelectionId = Guid.Empty;

                await SetSelectedLinkIdsAsync([selectionId], true);
            }
        }
        finally
        {
            // The focus change and the flag reset happen on the first pass that gets past the
            // readiness check, even if that pass returned early.
            if (_isInitialLoadOfBrain)
            {
                // get keyboard hotkey support for popup menu if needed
                await FocusManager.ChangeFocusAsync(FocusedArea.Plex, false);
            }
            _isInitialLoadOfBrain = false;

            cts.Dispose();
            _renderCancellationTokens.TryRemove(renderId, out _);
            // An empty dictionary means no other ready pass is running, so the finish log, the
            // guided-module event and the InteractionContext assignment happen once per burst of
            // overlapping renders. The logged time covers only this pass.
            if (_renderCancellationTokens.IsEmpty)
            {
                logger.Info(LogMessage.Create($"BrainPage render finished in {renderStopwatch.ElapsedMilliseconds}ms. BrainId[{BrainId}] ThoughtId[{_thoughtId}]"));
                
                // Notify guided modules that welrelio page has loaded
                GuidedModuleRunner?.NotifyEvent("brain-page-loaded");
                
                // Expose this page on the guided module context as the interaction context
                if (GuidedModuleRunner?.Context is not null)
                    GuidedModuleRunner.Context.Data["InteractionContext"] = this;
            }
        }
    }
    
    #endregion Lifecycle
}
