using WelreLio.Sys.Logging;
using Keza.View;
using Microsoft.AspNetCore.Components;
using WelreLio.Client;
using WelreLio.Sys;
using WelreLio.Core.Model;
using VulcanShared.Services;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage
{

    #region Lifecycle & Rendering Methods

    // The page set up again for new route parameters (another thought, focus or link); called by
    // OnParametersSetAsync in BrainPage.Evictions.cs after it has closed the attachment preview.
    private async Task SetUpForParametersAsync()
    {
        // keep in mind that this will be called each time we navigate from a thought to another thought BUT it will not be called
        // when the navigation is done from a thought to a URL fragment. In that case, neither OnInitAsync nor OnParametersSetAsync
        // will be called since the HREF of the object will not change.

        // clear the focused link if there are no parameters for [link]
        if (string.IsNullOrEmpty(LinkIdString))
        {
            await ClearFocusedLinkAsync(false);
        }

        // used to reset it if we have a transition error to avoid endless loop of OnAfterRenderAsync being called forever if the OnAfterRender
        // function has a logic error in it that causes it to always throw an exception
        _loadErrorEncountered = false;
        _loadErrorShown = false;

        // Created only once per page instance; later parameter changes reuse the same debouncer,
        // so pending panel-state writes still coalesce over 500 ms.
        _panelStateDebouncer ??= new WelreLio.Sys.Debouncer<bool>(500, PersistPanelStatesAsync);

        // cancel all pending rendering operations first since this will be used to trigger the setup of the page again
        foreach (var tokenSource in _renderCancellationTokens.Values)
        {
            // Pending renders and fetches from the previous thought are cancelled before the page
            // is set up again, so stale results cannot overwrite the new thought.
            await tokenSource.CancelAsync();
        }
        _renderCancellationTokens.Clear();

        // cancel all pending database fetches first since this will be used to trigger the setup of the page again
        foreach (var tokenSource in _fetchDataCancellationTokens.Values)
        {
            await tokenSource.CancelAsync();
        }
        _fetchDataCancellationTokens.Clear();

        // Unsaved editor text is written before setup, while the editor still refers to the
        // previous item.
        await SaveTextEditorIfDirtyAsync();

        // Called with rerender false, but SetupBrainPageAsync still starts a rerender of its own.
        await SetupBrainPageAsync(false);

        QueueCascadingStateChange();
    }

    public async Task ToggleEditMobile()
    {
        // Guards against a second tap while an earlier toggle is still awaiting; the flag is reset
        // in finally so an exception cannot leave the toggle locked.
        if (_isTogglingEditMode)
        {
            return;
        }

        _isTogglingEditMode = true;
        try
        {
            if (BackendPlatformInfo.IsDeku)
            {
                Microsoft.Maui.Devices.HapticFeedback.Perform(Microsoft.Maui.Devices.HapticFeedbackType.LongPress);
            }

            if (ViewMode == WelreLio.Core.Model.ContentViewMode.Split
                || ViewMode == WelreLio.Core.Model.ContentViewMode.Plex)
            {
                await UpdateContentViewModeAsync(WelreLio.Core.Model.ContentViewMode.Content);
                await FocusManager.ChangeFocusAsync(Venus.Model.FocusedArea.ContentAreaNotes);
            }
            else if (ViewMode == WelreLio.Core.Model.ContentViewMode.Content)
            {
                // Editing is finished before the view mode is switched back to Default.
                await DoneEditingAsync();
                await UpdateContentViewModeAsync(WelreLio.Core.Model.ContentViewMode.Split);
                await FocusManager.ChangeFocusAsync(Venus.Model.FocusedArea.ContentAreaProperties);
            }

            // Only EditMode counts as editing for the mobile toolbar; Default and FocusMode both
            // report false.
            contentArea?.VenusEditorToolbar?.OnMobileEditModeChanged(ViewMode == WelreLio.Core.Model.ContentViewMode.Content);
            StateHasChanged();
        }
        finally
        {
            _isTogglingEditMode = false;
        }
    }

    public Task UpdateContentViewModeAsync(WelreLio.Core.Model.ContentViewMode mode) =>
        UpdateContentViewModeAsync(mode, skipAnimation: false);

    public async Task UpdateContentViewModeAsync(WelreLio.Core.Model.ContentViewMode mode, bool skipAnimation)
    {
        // Setting the current mode again does nothing, so no animation, toolbar update or focus
        // change happens.
        if (ViewMode == mode)
        {
            return;
        }

        // Set animation class before changing ViewMode so the CSS animation fires
        // when the component renders.
        if (VenusSession.IsPhoneUser)
        {
            // skipAnimation yields an empty class, so the view changes without a slide; otherwise
            // entering EditMode slides up and any other mode slides down.
            _phoneSlideClass = skipAnimation
                ? ""
                : mode == WelreLio.Core.Model.ContentViewMode.Content
                    ? "phone-slide-up"
                    : "phone-slide-down";
        }

        ViewMode = mode;

        // refresh the cached properties about the content area
        SetPlexSizeAndLocation();

        UpdateToolbars?.Invoke(this, EventArgs.Empty);

        // On a phone (where Split is the default view and Content the edit view), focus moves only
        // when it is not already in an area that suits the new mode: the properties for Split, the
        // notes for Content. Plex never triggers a focus change here.
        if (VenusSession.IsPhoneUser && ((ViewMode == WelreLio.Core.Model.ContentViewMode.Split && CurrentFocusedArea != Venus.Model.FocusedArea.ContentAreaProperties)
            || (mode == WelreLio.Core.Model.ContentViewMode.Content && CurrentFocusedArea != Venus.Model.FocusedArea.ContentAreaNotes && CurrentFocusedArea != Venus.Model.FocusedArea.ContentAreaNotes)))
        {
            await FocusManager.ChangeFocusAsync(ViewMode == WelreLio.Core.Model.ContentViewMode.Split
                ? Venus.Model.FocusedArea.ContentAreaProperties
                : Venus.Model.FocusedArea.ContentAreaNotes);
        }
    }


    /// <summary>
    /// The editMode argument is not used; the settings are reloaded through the current locator
    /// page instead.
    /// </summary>
    public async Task ChangeEditModeAsync(Keza.Model.EditorMode editMode)
    {
        // when we change the edit mode in one page, we need to change it everywhere to be consistent
        if (!(BrainPageLocator.Current is null))
        {
            await BrainPageLocator.Current.UpdateEditorSettingsAsync();
        }
    }

#if BRAINPAGE_METHODS_COPY // repeats the method of the same name in BrainPage.AfterRender.razor.cs; one copy is built
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A note-persistence message takes precedence over the pending save, title and rename
        // flags; at most one of these actions runs per render, and the flags are only checked when
        // no message was consumed.
        var msgSource = _notePersistenceMessageSource ?? _circuitPersistenceMessageSource;
        if (msgSource?.Consume() is { } msg)
        {
            switch (msg.Operation)
            {
                case NotePersistenceRequest.Save:
                    await HandleNoteEditorSaveAndRerenderNoteEditorAsync();
                    break;
                case NotePersistenceRequest.Titles:
                    await NoteEditControl?.HandleEditorSaveNoteTitleAndRerenderAsync();
                    break;
                case NotePersistenceRequest.Filename:
                    await NoteEditControl?.HandleRenameBrainNoteToFilenameAsync();
                    break;
            }
        }
        else if (_saveNoteEditorNotesAndRerenderNoteEditor)
        {
            await HandleNoteEditorSaveAndRerenderNoteEditorAsync();
        }
        else if (_saveNoteEditorNoteTitleAndRerenderNoteEditor)
        {
            await NoteEditControl.HandleEditorSaveNoteTitleAndRerenderAsync();
        }
        else if (_pendingRenameNoteToFilename)
        {
            await NoteEditControl?.HandleRenameBrainNoteToFilenameAsync();
        }

        // multi-circuit: publish theme to other windows when it changes
        // circuit 0 (single-circuit) handles this via ApplyBrainThemeJSAsync in SetContentAreaTheme
        if (BackendPlatformInfo.IsMultiCircuit && _contentAreaThemeDirty && _circuitMessageBus != null)
        {
            // The dirty flag is cleared before publishing so the theme is sent once per change
            // rather than on every later render.
            _contentAreaThemeDirty = false;
            var theme = ContentAreaTheme;

            // The theme travels as "r,g,b|r,g,b", background first and then text, e.g.
            // "30,30,30|230,230,230".
            var bgRgb = $"{theme.BackgroundColor.Red},{theme.BackgroundColor.Green},{theme.BackgroundColor.Blue}";
            var txRgb = $"{theme.TextColor.Red},{theme.TextColor.Green},{theme.TextColor.Blue}";
            _circuitMessageBus?.Publish("apply-brain-theme", $"{bgRgb}|{txRgb}", _circuitContext?.WindowId ?? 0,
                source: CircuitMessageSource.ContentView);
        }
    }
#endif

    public async Task ApplyBrainThemeAsync(Ixlerio.View.Theme theme)
    {
        // System bars are updated before the null check, so a null theme is still passed to
        // SetSystemBarsAsync.
        await DekuBridge.SetSystemBarsAsync(theme, _circuitContext?.WindowId ?? 0);

        if (theme == null)
        {
            return;
        }
        // Window theme = Brain Colours: apply Venus colours
        if (ClientInfo.UserSettings.DekuWindowTheme == WelreLio.Core.Model.WindowTheme.FollowBrainTheme)
        {
            // apply the app-wide Venus app css variables to color the app
            await VenusJS.VenusUtilsInvokeVoidAsync("applyAppVenusCssVarsFromTwoColors",
                theme.BackgroundColor.Red, theme.BackgroundColor.Green, theme.BackgroundColor.Blue,
                theme.TextColor.Red, theme.TextColor.Green, theme.TextColor.Blue);

            // apply the app-wide Venus css variables to color the notes area and brain panels
            await VenusJS.VenusUtilsInvokeVoidAsync("applyUserVenusCssVarsFromTwoColors",
                theme.BackgroundColor.Red, theme.BackgroundColor.Green, theme.BackgroundColor.Blue,
                theme.TextColor.Red, theme.TextColor.Green, theme.TextColor.Blue);
            var bgRgb = $"{theme.BackgroundColor.Red},{theme.BackgroundColor.Green},{theme.BackgroundColor.Blue}";
            var txRgb = $"{theme.TextColor.Red},{theme.TextColor.Green},{theme.TextColor.Blue}";
            // In multi-circuit mode other windows receive the same colours so all of them match
            // this page.
            if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
            {
                _circuitMessageBus?.Publish("apply-brain-theme", $"{bgRgb}|{txRgb}", _circuitContext?.WindowId ?? 0,
                    source: CircuitMessageSource.ContentView);
            }
        }
        else
        {
            // brain colours disabled: revert to app theme vars and keep Venus driven by UserSettings (set at startup)
            await VenusJS.VenusUtilsInvokeVoidAsync("removeAppCssVars"); // revert to .NET Maui app theme css variables
            // The notes area and brain panels still take welrelio colours even when the app-wide
            // colours revert.
            await VenusJS.VenusUtilsInvokeVoidAsync("applyUserVenusCssVarsFromTwoColors",
                theme.BackgroundColor.Red, theme.BackgroundColor.Green, theme.BackgroundColor.Blue,
                theme.TextColor.Red, theme.TextColor.Green, theme.TextColor.Blue);

            if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
            {
                // Other windows are told to drop their brain theme, with no payload.
                _circuitMessageBus?.Publish("remove-brain-theme", (string)null, _circuitContext?.WindowId ?? 0,
                    source: CircuitMessageSource.ContentView);
            }
        }
    }

    private void HandleCircuitMessage(object sender, CircuitMessage message)
    {
        // filter by window ID — only handle messages targeted at this window
        if (message.WindowId != 0 && message.WindowId != (_circuitContext?.WindowId ?? 0))
        {
            return;
        }

        if (message.Source == CircuitMessageSource.MainWindow
            && message.MessageType == "request-theme")
        {
            // only respond if the request targets this tab (or is a legacy broadcast)
            bool isTargetingMe = message.TargetTabId.HasValue
                ? message.TargetTabId.Value == TabState.TabId
                : TabState.IsActiveTab;  // legacy broadcast: only active tab responds
            if (isTargetingMe && ContentAreaTheme != null)
            {
                // The handler can be called off the renderer's context, so the theme is applied
                // through InvokeAsync; the task is not awaited and failures are only logged.
                InvokeAsync(() => ApplyBrainThemeAsync(ContentAreaTheme)).EnableExceptionLogging("BrainPage.HandleRequestTheme");
            }
        }
    }

    /// <summary>
    /// Sets up the page state for the current brain and rerenders it so that it is displayed correctly.
    /// </summary>
    /// <returns></returns>
#if BRAINPAGE_METHODS_COPY // repeats the method of the same name in BrainPage.Setup.razor.cs; one copy is built
    private async Task SetupBrainPageAsync(bool rerender = true)
    {
        // Tooltips set this to true when the pointer is over the toolbar during
        // page navigation.  Without clearing it here the next real pointer-leave of the
        // toolbar will skip restoring the tutorial's bottom-toolbar position.
        HeaderHasMouse = false;

        // on a phone, restore the latest view mode that the user set
        _gotoIdea = default;
        if (VenusSession.IsPhoneUser)
        {
            ViewMode = RestoreContentView // this is shared between all the brains that the user opens
                    ? WelreLio.Core.Model.ContentViewMode.Content
                    : WelreLio.Core.Model.ContentViewMode.Split;
        }

        // re-render since sometimes it doesn't automatically do it by itself
        _ = RerenderAsync(true);
    }
#endif

    private void OnVenusSessionSetupCompleteHandler(object sender, EventArgs e)
    {
        if (VenusSession.IsPhoneUser)
        {
            ViewMode = RestoreContentView
                ? WelreLio.Core.Model.ContentViewMode.Content
                : WelreLio.Core.Model.ContentViewMode.Split;
        }

        RerenderAsync(true).EnableExceptionLogging("BrainPage.OnVenusSessionSetupCompleteHandler");
    }

    private Task OnDarkModeChanged(object sender, EventArgs e)
    {
        SetContentAreaTheme(true, null, false, true);
        return Task.CompletedTask;
    }



    private void HandleLoginFromAccessDenied()
    {
        // navigate to the login page and come back here afterwards
        var currentUri = new Uri(NavigationManager.Uri);
        // Only the path and query are kept and escaped, so the login page returns to the same page
        // on the same host.
        var returnUrl = Uri.EscapeDataString(currentUri.PathAndQuery);
        OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs($"/login/?returnUrl={returnUrl}", true, false, false));
    }

    private void HandleGoHome()
    {
        // return home
        OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs($"/brains", true, false, false));
    }

    private void HandleBrainUnavailableTroubleshoot()
    {
        var path = CoreConfiguration.BrainDataDirectory;
        // The message is HTML-encoded before line breaks become <br>, so only those tags reach the
        // alert as markup.
        var troubleshootMsg = System.Net.WebUtility.HtmlEncode(Localizer.Format("BrainUnavailable.TroubleshootMessage", path))
            .Replace("\n", "<br>");
        VenusSession.DisplayAlert(troubleshootMsg, Localizer["BrainUnavailable.Title"]);
    }

#if BRAINPAGE_METHODS_COPY // repeats the method of the same name in BrainPage.SetBrain.razor.cs; one copy is built
    private async Task SetBrainAsync(Guid brainId)
    {
        try
        {
            // Reset first so that a failed access lookup leaves the page unprivileged.
            _isPrivileged = false;

            WelreLio.Core.Model.ClientAccessInfo ac = await VenusSession.DBConnection.GetClientAccessInfoWithRetryAsync(
                brainId, VenusSession.CurrentUser?.Id ?? Guid.Empty, ClientInfo, _circuitContext?.CircuitId);
            _isPrivileged = WelreLio.Core.ModelFunctions.IsPrivileged(ac.access);

            // Cap UserSettings.PrivateAccessConfirmed to welrelio's privacy level.
            bool needsFullAdmin = ac.Brain.Mode == (int)WelreLio.Core.Model.BrainMode.PrivateArea
                                  || ac.Brain.Mode == (int)WelreLio.Core.Model.BrainMode.FullPrivate;
            bool needsSuperAdmin = ac.Brain.Mode == (int)WelreLio.Core.Model.BrainMode.UserMarkedPrivate;
            // PrivateArea and FullPrivate need FullAdmin, UserMarkedPrivate needs SuperAdmin, and
            // every other mode needs Normal.
            WelreLio.Core.Model.BrainPrivacyLevel brainLevel = needsFullAdmin
                ? WelreLio.Core.Model.BrainPrivacyLevel.FullAdmin
                : (needsSuperAdmin ? WelreLio.Core.Model.BrainPrivacyLevel.SuperAdmin : WelreLio.Core.Model.BrainPrivacyLevel.Normal);
            WelreLio.Core.Model.BrainPrivacyLevel capped = WelreLio.Core.ModelFunctions.CapPrivateAccessConfirmed(ac.Brain, ClientInfo.PrivateAccessConfirmed);
            if (ClientInfo.PrivateAccessConfirmed != capped)
            {
                // The setting update is not awaited; the root rerender runs straight after it.
                _ = ClientInfo.UpdateUserSettingsAsync(s => s.PrivateAccessConfirmed, capped);
                await VenusSession.RerenderRootForBrainModeChangeAsync();
            }
            // Access is refused unless the verified password level is at least welrelio's level,
            // and this is checked before any brain data is loaded.
            if (WelreLio.Core.ModelFunctions.NeedsDestructivePasswordBypass(brainLevel)
                && PrivateDataServiceStatic.VerifiedPasswordLevel < brainLevel)
            {
                throw new WelreLio.Core.Exceptions.WelreLioClientAccessDeniedException(
                    "Destructive admin operation requires a fresh verified login password.");
            }

            await FirstTimeBrainActionCheckAsync();

            Brain = await _brainContext.SetBrainAsync(brainId);

            TotalThoughtsInBrain = Brain.ThoughtCount;
        }
        catch (WelreLio.Client.TClientAccessDeniedException e)
        {
            logger.Error(e, 2936, Localizer["PageErrors.BrainError", e.Message]);
            // Both handlers log and rethrow, so the caller still sees the original exception.
            throw;
        }
        catch (Exception e)
        {
            logger.Error(e, 2944, Localizer["PageErrors.BrainError", e.Message]);
            throw;
        }
    }
#endif

    /// <summary>
    /// Handles Forgotten Thoughts related changes.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="showForgottenThoughts"></param>
    /// <returns></returns>
    private async Task HandleForgottenThoughtsChangedAsync(object sender, bool showForgottenThoughts)
    {
        if (!showForgottenThoughts)
        {
            // deselect the forgotten thoughts that are selected since they will no longer be shown
            var selectedThoughts = GetSelectedThoughts();
            if (selectedThoughts.Count > 0)
            {
                var forgottenSelectedThoughtIds = new HashSet<Guid>();

                foreach (var thought in selectedThoughts)
                {
                    if (thought.ForgottenDateTime != null)
                        forgottenSelectedThoughtIds.Add(thought.Id);
                }

                // The selection is rebuilt without the forgotten thoughts while keeping the order
                // of the rest.
                List<Guid> ids = selectedThoughts.Where(t => !forgottenSelectedThoughtIds.Contains(t.Id)).Select(t => t.Id).ToList();
                await SetSelectedThoughtIdsAsync(ids, true);
            }
        }

        // The flag is changed only after deselection, because GetSelectedThoughts still has to
        // return the forgotten items.
        TabState.IncludeForgottenThoughts = showForgottenThoughts;

        // Zone ranges are cleared before navigating or refreshing so layout does not reuse ranges
        // built under the old filter.
        NavState?.InvalidateZoneRangesAndRecompute(); // clear history + pool ranges synchronously before layout

        // When the active thought differs from the page's thought, navigating reloads the page
        // through OnParametersSetAsync instead of refreshing in place.
        if (_brainContext.ActiveThoughtId != Guid.Empty && _brainContext.ActiveThoughtId != _thoughtId)
        {
            NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(_brainContext.BrainId, _brainContext.ActiveThoughtId), false, false);
        }
        else
        {
            await RefreshDataAndRerenderAsync();
        }
    }

    /// <summary>
    /// Handles Private Things-related changes.  Mirrors HandleForgottenThoughtsChangedAsync
    /// for the private (ACType == 1) state.
    /// </summary>
    private async Task HandlePrivateThoughtsChangedAsync(object sender, bool showPrivateThoughts)
    {
        if (!showPrivateThoughts)
        {
            // deselect the private thoughts that are selected since they will no longer be shown
            var selectedThoughts = GetSelectedThoughts();
            if (selectedThoughts.Count > 0)
            {
                var privateSelectedThoughtIds = new HashSet<Guid>();
                foreach (var thought in selectedThoughts)
                {
                    if (thought.ACType == 1)
                        privateSelectedThoughtIds.Add(thought.Id);
                }
                List<Guid> ids = selectedThoughts.Where(t => !privateSelectedThoughtIds.Contains(t.Id)).Select(t => t.Id).ToList();
                await SetSelectedThoughtIdsAsync(ids, true);
            }

            // the focused thought
            if (_navState.FocusedItem is Thought focusedThought
                && focusedThought.Id != _thoughtId
                && focusedThought.ACType == 1)
            {
                TabState.ShouldHidePrivateThoughts = !showPrivateThoughts;
                NavState?.InvalidateZoneRangesAndRecompute(); // clear history + pool ranges synchronously before layout
                NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(BrainContext.BrainId, BrainContext.ActiveThoughtId), false, false);
                return;
            }
        }

        TabState.ShouldHidePrivateThoughts = !showPrivateThoughts;

        NavState?.InvalidateZoneRangesAndRecompute(); // clear history + pool ranges synchronously before layout

        await RefreshDataAndRerenderAsync();
    }

    private async Task<bool> EnsureThoughtIdIsSetAsync()
    {
        if (_thoughtId == Guid.Empty)
        {
            if (string.IsNullOrEmpty(ThoughtIdString))
            {
                // PlaceInLoadingQueue: follow the most recently modified thought from the log.
                if (_navigationType == WelreLio.Core.Model.NavigationType.PlaceInLoadingQueue)
                {
                    // Only the single most recent log row is requested; with no rows it falls
                    // through to the last-activated thought or the home thought.
                    var recentRows = await _brainContext.GetMostRecentlyModifiedThoughtIdsFromLogAsync(1);
                    if (recentRows.Count > 0)
                    {
                        _thoughtId = recentRows[0].Item1;
                        // ReplaceHistoryEntry keeps the bare brain URL out of history, so Back
                        // does not land on it and redirect again.
                        NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(_brainContext.BrainId, _thoughtId), new NavigationOptions { ReplaceHistoryEntry = true });
                        return true;
                    }
                }

                // Don't restore the last activated thought for a user meta brain.
                var isMetaBrain3 = WelreLio.Core.UserMetaBrainHelper.IsUserMetaBrainId(
                    BrainContext.Brain.Id, BrainContext.Brain.UserId);
                var lastActivated = ClientInfo.UserSettings.LastActivatedThoughts;
                if (!isMetaBrain3 && lastActivated != null
                    && lastActivated.TryGetValue(_brainContext.BrainId, out var lastId))
                {
                    _thoughtId = lastId;
                    // A page already showing that thought (set up again by a re-render while a new
                    // tab's navigation is pending) keeps its URL, so that navigation is not replaced.
                    if (lastId != _brainContext.ActiveThoughtId)
                        NavigationManager.NavigateTo(WelreLio.Sys.Utils.GetBrainRoute(_brainContext.BrainId, lastId), new NavigationOptions { ReplaceHistoryEntry = true });
                }
                else
                {
                    // The home thought is used without navigating, so the URL stays without a
                    // thought ID.
                    _thoughtId = Brain.HomeThoughtId;
                }
            }
            else if (!Guid.TryParse(ThoughtIdString, out _thoughtId))
            {
                logger.Error(LogMessage.Create(@"ThoughtIdString is not a valid GUID: " + ThoughtIdString), 3026);
                return false;
            }
        }

        return true;
    }
    #endregion

    #region Brain & Tour Management

#if BRAINPAGE_METHODS_COPY // repeats the method of the same name in BrainPage.Refresh.cs; one copy is built
    private async Task RefreshBrainPageDataAsync(bool isEviction = false)
    {
        try
        {
            // Clear the image cache only on explicit sync, not on background eviction
            // refreshes.
            if (!isEviction)
            {
                await VenusJS.ClearImageCacheAsync();
                // Forget which content URLs the JS thumbnailCache currently holds, so
                // the next prefetch re-enqueues every URL.
                _brainContext?.ResetThumbnailState();
            }
            // Reset MRU so the new brain gets a fresh eviction window.
            _brainContext?.ClearIndexedBrainMRU();

            await SetupBrainPanesAsync();

            BrainContext.UpdateShowPublishedBrainProperty();

            DetermineCanBeSubscribedTo();

            if (!await EnsureThoughtIdIsSetAsync())
            {
                return;
            }

            // Clear only on sync; eviction refresh shouldn't nuke cached thought data
            // since the UI stays on the same thought.
            if (!isEviction)
            {
                // Brain data is cleared only after the thought ID is known, so an invalid ID
                // returns before any cache is reset.
                await _brainContext.ResetBrainDataAsync();

                if (Brain.HasTypes || Brain.HasTags)
                {
                    await VisualNode.FetchInitialDataAsync(Brain.Id);
                }
            }
            NavState.InvalidateZoneRangesAndRecompute(); // clear history + pool ranges synchronously before layout

            var thought = await _brainContext.GetThoughtAsync(_thoughtId);

            // While touring, recalculation is turned off so the tour path controls the layout.
            await _brainContext.SetFocusedThoughtDataAsync(thought.Thought, new NavigationOptions { IfNeededRecalculate = _navigationType != PageNavigationType.TouringThoughts, IsNewThought = false });

            BrainContext.ResetShouldShowContentArea();

            UpdateNotesHeader();

            CalculateMapGraphSizes();

            PageTitle = Brain.Name + "  -  " + _brainContext.ActiveThought?.CleanedUpName;

            TabState.TakePageAndForceFocusAction(FocusManager, BrainContext);

            await VenusSession.LoadTabColorsOnAppStartIfNeededAsync();
        }
        catch (Exception ex)
        {
            logger.Error(ex, 3216);
            throw;
        }
    }
#endif


    #endregion

    #region Content & UI State

    private async Task UpdatePropertiesAsync()
    {
        if (_isBrainBoxPage)
        {
            PageTitle = Localizer["Inbox.BrainBox"];
        }
        else if (_isNewNotePage)
        {
            PageTitle = Localizer["Inbox.AddToWelreLio"];
        }
        else
        {
            PageTitle = Brain.Name + " | " + _brainContext.ActiveThought?.CleanedUpName;
        }

        // get the past thoughts from the db
        var pastThoughts = await BrainContext.GetPastThoughtsAsync(Model.VulcanConstants.MAX_PAST_THOUGHTS);

        // remove the focused thought so it is not shown twice in the UI and then filter the private thoughts if necessary
        _pastThoughts = _thoughtIdToSkip == Guid.Empty ? pastThoughts : pastThoughts.Where(t => t.Id != _thoughtIdToSkip).ToList();

        if (BrainContext.ShouldHidePrivateThoughts)
        {
            _pastThoughts = _pastThoughts.Where(t => !t.IsPrivate).ToList();
        }

        // get the pinned thoughts from the db
        var pinnedThoughts = await BrainContext.GetPinsAsync();
        _pinnedThoughts = pinnedThoughts;

        if (BrainContext.ShouldHidePrivateThoughts)
        {
            _pinnedThoughts = _pinnedThoughts.Where(t => !t.IsPrivate).ToList();
        }

        await RefreshContentEntityDetailsAsync();

        if (IsTouring)
        {
            IsTourPreviousAvailable = !_tour.IsAtStart;
            IsTourNextAvailable = !_tour.IsAtEnd;
            // A detour means the active thought is not the tour's current item; then both
            // neighbour names show the current tour item, so the buttons lead back onto the tour.
            IsTakingDetour = _tour.CurrentItemId != _brainContext.ActiveThought.Id;
            TourName = string.IsNullOrEmpty(_tour.Name) ? "Brain Tour" : _tour.Name;

            if (IsTakingDetour)
            {
                // TourCurrentName still holds the previous refresh's value here because it is
                // assigned further down.
                TourNextName = TourCurrentName;
            }
            else
            {
                TourNextName = _tour.NextItemId != Guid.Empty
                    ? (await _brainContext.GetThoughtAsync(_tour.NextItemId)).Thought.CleanedUpName
                    : "";
            }

            var response = await _brainContext.GetThoughtAsync(_tour.CurrentItemId);
            TourCurrentName = response.Thought.CleanedUpName;

            if (IsTakingDetour)
            {
                TourPreviousName = TourCurrentName;
            }
            else
            {
                TourPreviousName = _tour.PreviousItemId != Guid.Empty
                    ? (await _brainContext.GetThoughtAsync(_tour.PreviousItemId)).Thought.CleanedUpName
                    : "";
            }
        }
    }

    private async Task RefreshContentEntityDetailsAsync()
    {
        // if the thought doesn't have a type, then null
        if (!ContentThought.TypeId.HasValue)
        {
            _typeThought = null;
        }
        else
        {
            // get the type for the content display
            var typeResponse = await BrainContext.GetThoughtAsync(ContentThought.TypeId.Value);
            _typeThought = typeResponse.Thought;
        }

        var tagResponse = await BrainContext.GetThoughtsAsync(ContentThought.TagIds, false, false);
        _tagThoughts = tagResponse.Thoughts;

        ThoughtIconAttachment = await _brainContext.GetThoughtIconAttachmentAsync(ContentThought.Id);

        // Captured before the context is rebuilt so that a change of entity can be detected.
        var entityIdBeforeRefresh = _contentEntityContext?.EntityId ?? Guid.Empty;
        var context = RefreshContentEntityContext();

        if (context != null)
        {
            await context.CalculateShowHeroImage(_brainContext, BrainSettings, Brain, CoreBlobStore);
        }

        // leave the attachment preview when the content entity changed
        if (_isPreviewingAttachment && _contentEntityContext != null
            && entityIdBeforeRefresh != Guid.Empty
            && entityIdBeforeRefresh != _contentEntityContext.EntityId)
        {
            _isPreviewingAttachment = false;
            _previewedAttachment = null;
            _previewedUrl = null;
            _previewedTextContent = null;
            _previewedTextName = null;
            _previewedTextAttachmentId = Guid.Empty;
            _previewedTextNoteEntityId = Guid.Empty;
        }

        await TryAutoPreviewAttachmentAsync();
    }

    public async Task RefreshContentAreaDataAsync()
    {
        // Cancelling the earlier refresh means only the newest call reaches the rerender; every
        // await below is followed by a check of this call's token.
        _refreshContentAreaCts?.Cancel();
        _refreshContentAreaCts?.Dispose();
        _refreshContentAreaCts = new CancellationTokenSource();
        var token = _refreshContentAreaCts.Token;

        // If we're currently in preview mode, the preview may be for an attachment on the old
        // entity (e.g. switching between Notes and Meta links on the same pair) - exit preview
        // mode so the thumbnail belt renders for the correct entity.
        if (_isPreviewingAttachment && _contentEntityContext != null && ContentItem != null
            && _contentEntityContext.EntityId != ContentItem.Id)
        {
            _isPreviewingAttachment = false;
            _previewedAttachment = null;
            _previewedUrl = null;
            _previewedTextContent = null;
            _previewedTextName = null;
        }

        _attachments = await _brainContext.GetAttachmentsForDisplayAsync(ContentItem.Id,
            ContentItem is Thought ? Attachment.EntityType.Thought : Attachment.EntityType.Link);

        if (token.IsCancellationRequested)
        {
            return;
        }

        _typeThought = null;
        _tagThoughts = null;

        // The tag list is cleared before the awaited fetch, so a cancelled refresh can leave it
        // empty until the next refresh.
        ContentThought.TagIds.Clear();
        if (ContentThought.Id == _brainContext.ActiveThought.Id)
        {
            // if the thought is the one that is focused, then we don't need to get the tags from the server,
            // we can just use the tags stored in the Graph object that is maintained in welrelio context
            ContentThought.TagIds.AddRange(Graph.Tags.Select(t => t.Id));
        }
        else
        {
            // if the current thought is not the active one, then we need to get the tags 
            var tags = await BrainContext.GetThoughtTagsAsync(ContentThought.Id, cts: _refreshContentAreaCts);
            ContentThought.TagIds.AddRange(tags.Select(t => t.Id));
        }

        if (token.IsCancellationRequested)
        {
            return;
        }

        await RefreshContentEntityDetailsAsync();

        if (token.IsCancellationRequested)
        {
            return;
        }

        await RerenderAsync(true);
    }

    public async Task RefreshDataAndRerenderAsync(bool rerender = true, bool isEviction = false)
    {
        // When triggered by a cache eviction, the data is fetched again without
        // clearing the image and thumbnail caches.
        await RefreshBrainPageDataAsync(isEviction);
        if (rerender)
        {
            await RerenderAsync(true);
        }
    }

    public async Task RerenderAsync(bool queueCascadingStateChange)
    {
        // Nothing renders until the page has finished initializing (InitializeAsync).
        if (!IsInitialized)
        {
            return;
        }

        try
        {
            // The short delay lets several rerender requests arrive before StateHasChanged, and
            // the disposal check stops a render after the component has gone. Requests come from
            // event handlers off the renderer's thread too.
            await Task.Delay(100);
            if (!_isDisposed) await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"RerenderAsync (3488): {ex}"));
        }

        if (queueCascadingStateChange)
        {
            QueueCascadingStateChange();
        }
    }

    private ContentEntityContext RefreshContentEntityContext()
    {
        var item = ContentItem;

        if (item is null)
        {
            _contentEntityContext = null;
            return null;
        }

        // The hero-image choice is kept across rebuilds so the page does not flip while
        // CalculateShowHeroImage runs.
        var oldShowHeroImage = _contentEntityContext?.ShowHeroImageValue;
        // The attachments are copied so the context does not share the page's list.
        var attachments = new List<Attachment>(_attachments ?? []);
        var icon = item is Thought ? ThoughtIconAttachment : null;
        var iconRequestId = item is Thought ? ThoughtIconImageRequestId : Guid.Empty;
        var type = item is Thought ? _typeThought : null;
        var tags = item is Thought ? _tagThoughts : null;
        var hasNotes = (item as Thought)?.ThoughtIconInfo?.HasNotes ?? false;

        var name = (item switch
        {
            Thought thought => thought.CleanedUpName ?? thought.Name,
            Link link => link.CleanedUpName ?? link.Name,
            _ => item.CleanedUpName ?? item.Name
        }) ?? string.Empty;

        // The earlier entity becomes the previous source only when the item changes; rebuilding
        // for the same item keeps the old previous source.
        var previousSourceId = _contentEntityContext?.EntityId ?? Guid.Empty;
        if (previousSourceId == item.Id)
        {
            previousSourceId = _contentEntityContext?.PreviousSourceId ?? Guid.Empty;
        }

        _contentEntityContext = new ContentEntityContext(item, name, (item as Thought)?.Label,
            ContentLink?.Id ?? Guid.Empty, previousSourceId, attachments,
            icon, iconRequestId, type, tags, hasNotes);

        if (oldShowHeroImage.HasValue)
        {
            _contentEntityContext.SetShowHeroImage(oldShowHeroImage.Value);
        }

        return _contentEntityContext;
    }

    private void QueueCascadingStateChange()
    {
        // Only the pending flag is set here; the cascading change is applied elsewhere, and the
        // lock covers that flag from concurrent callers.
        lock (_cascadingStateChangeLock)
        {
            _isCascadingStateChangedPending = true;
        }
    }

    public async Task UpdateEditorSettingsAsync()
    {
        if (NoteEditControl is not null)
        {
            await NoteEditControl.UpdateNotesEditorSettingsAsync();
        }
    }

    public void SetLatestEditMode(Keza.Model.EditorMode mode)
    {
        _latestEditMode = mode;
        StateHasChanged();
    }

    #endregion

    #region Sharing & Locators

    public async Task ShareAsync()
    {
        // Shares the shown thought's web link (CopyToClipboard in BrainPage.Setup.razor.cs).
        if (ContentThought != null)
        {
            await CopyToClipboard();
        }
    }

    /// <summary>
    /// Reads the search/link input control to get whether the state of the composite Outgoing/Incoming
    /// radio button button is set to outgoing or incoming.
    /// </summary>
    /// <returns></returns>
    public LinkRelation GetActiveLinkRelation() => BrainToolbar != null && BrainToolbar.SearchInputControl != null ? BrainToolbar.SearchInputControl.GetLinkRelation() : default;

    /// <summary>
    /// Gets reference to the <see cref="SearchInputControl"/> within the <see cref="BrainToolbar"/>. This
    /// is a bit awkward but fine.
    /// </summary>
    /// <returns></returns>
    public Controls.SearchInputControl GetSearchInputControlReference() => BrainToolbar?.SearchInputControl;

    /// <summary>
    /// Gets a reference to the <see cref="SearchOutputControl"/> within the <see cref="BrainToolbar"/>, or the one
    /// in the top drawer of the page container.
    /// </summary>
    /// <returns></returns>
    public Controls.SearchOutputControl GetSearchOutputControlReference() => BrainToolbar?.SearchOutputControl ?? _pageContainer?.TopDrawerSearchOutputControl;

    /// <summary>
    /// Gets reference to the <see cref="DayNavigator"/> we have in the UI for day navigation, if it is in the UI.
    /// </summary>
    /// <returns></returns>
    public DayNavigator GetDayNavigatorReference() => _brainToolsPanel?.GetDayNavigatorReference();

    #endregion

    #region Clipboard & Interactive Support

    public async Task AttachNoteToThoughtAsync(Guid thoughtId, string noteText)
    {
        await _brainContext.SaveNotesAsync(thoughtId, Attachment.EntityType.Thought, noteText, false,
            NoteType.RichNoteWithParagraphGaps);
    }

    #endregion

}
