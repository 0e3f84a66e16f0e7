using System.Reflection;
using System.Text.Json;
using WelreLio.Client;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Keza.View;
using Keza.Model;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using Venus;
using Venus.Controls;
using Venus.Controls.Dialogs;
using Venus.Helpers;
using Venus.Model;
using Venus.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Controls;
using SkiaSharp;
using VulcanShared.Model;
using VulcanShared.Services;
using Keza;
using static Keza.TextRecognizer;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Pages.BrainView
{
    public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
    {
        #region Settings Synchronization
        /// <summary>
        /// Syncs locally overridden properties back to BrainSettings before saving.
        /// Only applies if UI state has been initialized (user has seen the UI).
        /// </summary>
        private void SyncBrainSettingsWithUiState(BrainSettings settings)
        {
            // Before the UI state is initialized the local fields still hold their defaults, so
            // returning here leaves the stored settings untouched rather than overwriting them
            // with those defaults.
            if (!_isUiStateInitialized)
            {
                return; // UI not ready yet, don't overwrite settings with defaults
            }

            // Each setting syncs in one direction only. A dirty flag means this window changed the
            // value, so it is pushed into settings; otherwise the stored value is pulled back into
            // the local field, so a value saved elsewhere is adopted here.
            if (_plexPositionDirty)
            {
                settings.PlexSize = _plexPositionPercent;
            }
            else
            {
                _plexPositionPercent = settings.PlexSize;
            }

            if (_plexFlipDirty)
            {
                settings.ReversePlexContent = _plexFlip;
            }
            else
            {
                _plexFlip = settings.ReversePlexContent;
            }

            if (_navLocationDirty)
            {
                settings.NavLocation = _navLocationSetting;
            }
            else
            {
                _navLocationSetting = settings.NavLocation;
            }

            if (_toolsPanelPositionDirty)
            {
                settings.ToolsPanelPosition = _toolsPanelPositionPercent;
            }
            else
            {
                _toolsPanelPositionPercent = settings.ToolsPanelPosition;
            }

            // Desktop and Deku save VIME to BrainSettings. ClientInfo.IsPhoneUser
            // (the response-time check) flips to true on landscape tablets, which
            // would silently lock them out of saving their choice.
            if (!VenusSession.IsPhoneUser)
            {
                // View mode is synced only for non-phone users. On phones _viewMode is neither
                // saved nor refreshed from settings here.
                if (_viewModeDirty)
                {
                    settings.ContentViewMode = _viewMode;
                }
                else
                {
                    _viewMode = settings.ContentViewMode;
                }
            }
        }
        #endregion
        public void ReinitializeBackimator()
        {
            PlexControl?.ReinitializeBackimator(BrainSettings.BackimatorConfig);
        }

        public void InitPlexSplitter()
        {
            // PlexControl's IWebControl.OnAfterRenderAsync calls BaseControl.InitializeSplitter,
            // which is the authoritative source of the interactiveContainer / innerContentDiv IDs and
            // element references the Plex splitter relies on. A second, trigger-side
            // EnsureSplitterElementsAsync write has been observed to race with (and overwrite) that
            // assignment, which is what produced the persistent "splitter may not be enabled"
            // state. Left as a verified no-op rather than removed so the two ends of the
            // initialization↔InitPlexSplitter loop in MaybeAdjustPlexLayout do not need restructuring;
            // if the PlexControl-side setup ever proves insufficient again, this is the seam to
            // reintroduce a one-directional ensure from.
        }

        public void MaybeAdjustPlexLayout()
        {
            try
            {
                if (_isTabLoading)
                {
                    _isTabLoading = false;

                    InvokeAsync(StateHasChanged);
                }

                if (_brainContext == null)
                {
                    return;
                }

                // A null page container counts as no change, so layout is never recomputed just
                // because the container is missing.
                bool shouldRenderDesktopUiChanged = _pageContainer !=null &&
                                                   _lastShouldRenderDesktopUI != _pageContainer.ShouldRenderDesktopUI;
                    
                // Doubles are compared with a 0.0001 tolerance, so rounding noise from a drag (for
                // example 42.00000001 against 42) does not force a full layout pass.
                if (_lastNavLocation == NavLocation &&
                    Math.Abs(_lastPlexSize - PlexSize) < 0.0001 &&
                    _lastIsEditing == IsEditing &&
                    _lastIsTouring == IsTouring &&
                    !shouldRenderDesktopUiChanged)
                {
                    if (_showSplashScreen)
                    {
                        InitPlexSplitter();

                        // Use InvokeAsync instead of HideSplashScreen to avoid render-cycle re-entrance.
                        // HideSplashScreen directly calls CallPostRenderWork → MaybeAdjustPlexLayout.
                        InvokeAsync(StateHasChanged);
                    }
                    // This early return still runs the finally block, so the splash screen can be
                    // hidden on an unchanged layout.
                    return;
                }

                // The styles are rebuilt before the _last* snapshot is taken. If
                // SetPlexSizeAndLocation throws, the snapshot stays stale and the next call
                // retries.
                SetPlexSizeAndLocation();

                _lastNavLocation = NavLocation;
                _lastPlexSize = PlexSize;
                _lastIsEditing = IsEditing;
                _lastIsTouring = IsTouring;
                // A null container is recorded as true, the same value the desktop UI would give.
                _lastShouldRenderDesktopUI = (_pageContainer == null ||
                                              _pageContainer.ShouldRenderDesktopUI);

                // Mobile's tools panel and drawers are bootstrap offcanvases that have no
                // resizable splitter — the breakpoint detector handles mode transitions —
                // so skip the whole splitter-side init/handshake on phones. Also retry the
                // handshake whenever the desktop UI re-mounts so the tools-panel splitter
                // gets a fresh InitialSplitterComplete even after its original handshake
                // raced ahead of the remount.
                if (!VenusSession.IsPhoneUser)
                {
                    InitPlexSplitter();
                }
            }
            finally
            {
                // do not listen to the above "return" in the try-catch
                if (_showSplashScreen && VenusSession.Width > 0 && !_isTabLoading)
                {
                    // This runs on every exit path, including both early returns. It needs a known
                    // window width and no tab load in progress; the first call that finds
                    // _isTabLoading set clears it above, so a later call can hide the splash.
                    HideSplashScreen();
                }
            }
        }

        private void SetPlexSizeAndLocation()
        {
            // Only the Drawer, Visible and VisibleWide modes assign styles. Any other ViewMode
            // keeps the styles from the previous call.
            bool isNavRight = NavLocation == NavLocation.Right;
            // Example: a TopToolbarHeight of 48 gives "calc(100dvh - 48px)", the page height below
            // the toolbar.
            string viewportHeightCss = "calc(100dvh - " + TopToolbarHeight.ToCss() + "px)";
            string plexSizeCss = PlexSize.ToCss();

            // Drawer collapses the content area to zero size along the split axis and lets the nav
            // area take all the space.
            if (ViewMode == ContentViewMode.Plex)
            {
                _pageFragmentStyle = $"height:{viewportHeightCss};";
                if (isNavRight)
                {
                    _navLocationStyle = $"position: relative; height:{viewportHeightCss}; width: auto; flex-grow: 1; flex-basis: auto; min-width: 0;";
                    _contentAreaContainerStyle = "flex: 0 0 0; width: 0; min-width: 0; height: 100%; min-height: 0; overflow: hidden;";
                }
                else
                {
                    _navLocationStyle = "position: relative; width: 100%; flex: 1 1 auto; min-height: 0;";
                    _contentAreaContainerStyle = "flex: 0 0 0; height: 0; min-height: 0; width: 100%; overflow: hidden;";
                }
                _contentAreaLocationStyle = "flex-grow: 0; min-height: 0px; min-width: 0px;";
            }
            else if (ViewMode == ContentViewMode.Split)
            {
                if (isNavRight)
                {
                    _pageFragmentStyle = $"display: flex; flex-direction: row; align-items: center; justify-content: center; height: {viewportHeightCss}; width: 100%;";
                    // With the nav on the right, PlexSize is a width percentage of the row. For
                    // example, 60 gives "width: 60%", and the content area flexes into the
                    // remaining 40%.
                    _navLocationStyle = $"position:relative; left: 0; top: 0; height: 100%; width: {plexSizeCss}%;";
                    _contentAreaContainerStyle = "flex: 1 1 auto; min-width: 0; min-height: 0; height: 100%;";
                    _contentAreaLocationStyle = "height: 100%; top: 0; position: relative; overflow-y: auto;";
                }
                else
                {
                    _pageFragmentStyle = $"height:{viewportHeightCss};";
                    // With the nav at the bottom, PlexSize becomes viewport height units instead.
                    // For example, 60 gives "height: 60dvh".
                    _navLocationStyle = $"position: relative; width: 100%; height: {plexSizeCss}dvh;";
                    _contentAreaContainerStyle = "flex: 1 1 auto; min-height: 0; width: 100%;";
                    _contentAreaLocationStyle = "flex-grow: 1; min-height: 0px;";
                }
            }
            else if (ViewMode == ContentViewMode.Content)
            {
                // VisibleWide is the mirror of Drawer: the nav area collapses to zero and the
                // content area takes the full space.
                _pageFragmentStyle = $"height:{viewportHeightCss};";
                if (isNavRight)
                {
                    _navLocationStyle = "position: relative; width: 0; flex: 0 0 0; min-width: 0; height: 100%;";
                    _contentAreaContainerStyle = "flex: 1 1 auto; min-width: 0; min-height: 0; height: 100%;";
                }
                else
                {
                    _navLocationStyle = "position: relative; height: 0; flex: 0 0 0;";
                    _contentAreaContainerStyle = "flex: 1 1 auto; min-height: 0; width: 100%;";
                }
                _contentAreaLocationStyle = "flex-grow: 1; min-height: 0px;";
            }

            // Trigger screen break calculation even when Plex and Notes is minimized
            // On mobile, VisibleWide mode hides the Plex, so there's nothing to
            // re-check — skip, otherwise ForceScreenBreakCalculation
            // re-renders the Plex under a fresh splitter handshake and pops the toolbar.
            if (!(VenusSession.IsPhoneUser && ViewMode == ContentViewMode.Content))
            {
                // The pending flag is raised before ForceRender so the render it triggers can see
                // that a resize check is expected.
                _isEnsureResizePending = true;

                PlexControl?.ForceRender(true);
            }

            // Render new layout
            InvokeAsync(StateHasChanged);
        }
        #region Thoughts & Attachments
        public TextRange? LastContextClickedUnlinkedMentionRange { get; set; }

        // Pending state for the "Add links to all" dialog (cleared when dialog is cancelled)
        public WelreLio.Core.Model.Thought? PendingUnlinkedMentionSourceThought { get; set; }
        public int PendingUnlinkedMentionSourceLineNum { get; set; }
        public string? PendingUnlinkedMentionPhrase { get; set; }
        #endregion
        #region Menus & Popups

        // BrainPage owns the single setup of the phrase cache. Eviction is driven
        // from PhraseManager subscriptions in BrainPage.razor.cs; the cache never
        // subscribes to the backend itself. Three getters (PlexControl context menu,
        // NoteModalDialog pronunciation, UrlPopupModal unlinked mentions) each call
        // this on open — the null check keeps all of them on one shared instance.
        public SimpleCache<string, Tuple<PhraseStatus, object>> GetPhraseCache()
        {
            // The cache is created lazily on first request and then reused, so every caller shares
            // one instance for the life of the page.
            _phraseCache ??= new SimpleCache<string, Tuple<PhraseStatus, object>>(5000, 4);

            return _phraseCache;
        }
        #endregion
        public bool IsInitialized { get; set; }
        #region Layout Management
        private async Task OnPlexSplitterDoubleClickAsync()
        {
            if (_brainContext == null)
            {
                return;
            }
            // The dirty flag stays set across the awaited save. A settings sync that runs during
            // the await then keeps the new local value instead of pulling back the old one.
            bool isPlexFlipped = !PlexFlip;
            _plexFlip = isPlexFlipped;
            _plexFlipDirty = true;
            BrainSettings.ReversePlexContent = isPlexFlipped;

            var (_, _, _, reversePlexSettingKey) = GetNavigationTypeSettingKeys(_navigationType);
            // ToLower turns the bool into "true" or "false" for the setting value.
            await SetBrainSettingAsync(reversePlexSettingKey, isPlexFlipped.ToString().ToLower());
            // The dirty flag is cleared only after the save completes. From then on, later syncs
            // read the stored value back.
            _plexFlipDirty = false;
            InitPlexSplitter();
        }
        #endregion
        #region Presentation Mode
        private bool _isPresentationMode;
        private bool _isPresentationSearchShowing;
        public bool IsPresentationMode
        {
            get => _isPresentationMode;
            set
            {
                // Side effects run only on a real change, so setting the same value twice does not
                // toggle fullscreen or send a second notification.
                if (_isPresentationMode != value)
                {
                    // Tell the native window service (Deku / Hatchi) to toggle its chrome.
                    // The multiprocess service no-ops in the # directive (browser still
                    // relies on document.documentElement.requestFullscreen for the shell
                    // overlay path). KezaAvalonia's maximize/un-maximize doesn't fire on
                    // double-click title bar, so we have to drive it from click code.
                    if (BackendPlatformInfo.IsDeku)
                    {
                        // On Deku the fullscreen service is resolved on each toggle; other
                        // platforms go through the JS presentation-mode calls instead.
                        var windowStateService = ServiceProvider.GetRequiredService<IFullscreenService>();
                        if (value)
                            windowStateService.EnterFullScreen();
                        else
                            windowStateService.ExitFullScreen();
                    }
                    else
                    {
                        _ = VulcanJS.PlexAnimatorInvokeVoidAsync(value ? "enablePresentationMode" : "disablePresentationMode")
                            .EnableExceptionLogging("BrainPage.IsPresentationMode");
                    }
                    // The field is updated only after the platform call has been started, and
                    // observers are notified afterwards.
                    _isPresentationMode = value;
                    ClientInfo.NotifyPresentationModeChanged(value);
                    InvokeAsync(StateHasChanged);
                }
            }
        }

        /// <summary>
        /// This is called from JS when fullscreen ends outside the app. The guard avoids re-running
        /// the setter when presentation mode is already off.
        /// </summary>
        [JSInvokable("HandleFullscreenExited")]
        [Obfuscation(Exclude = true)]
        public void HandleFullscreenExited()
        {
            if (_isPresentationMode)
            {
                IsPresentationMode = false;
            }
        }
        [JSInvokable("CloseDrawerWithAnimation")]
        [Obfuscation(Exclude = true)]
        public void CloseDrawerWithAnimation()
        {
            // This only acts while content is shown wide; in every other mode the call is ignored.
            if (ViewMode != ContentViewMode.Content)
            {
                return;
            }

            // The work runs off the caller's thread. The mode change is marshalled back through
            // InvokeAsync so it runs on the renderer's dispatcher.
            Task.Run(async () =>
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("slideDrawer", "content-area-container", BaseDialog.Position.Bottom, false);
                // The 150 ms wait gives the slide animation time to play before the mode switch
                // re-lays out the container.
                await Task.Delay(150);
                await InvokeAsync(() => UpdateContentViewModeAsync(ContentViewMode.Plex, true));
            }).EnableExceptionLogging("BrainPage.CloseDrawerWithAnimation");
        }

        [JSInvokable("RevealContentWithAnimation")]
        [Obfuscation(Exclude = true)]
        public void RevealContentWithAnimation()
        {
            // This is a no-op when the content is already wide, so repeated JS calls do not queue
            // redundant mode changes.
            if (ViewMode == ContentViewMode.Content)
            {
                return;
            }

            Task.Run(async () =>
            {
                // The reveal waits 300 ms before switching modes. Unlike the close path, it starts
                // no JS animation itself.
                await Task.Delay(300);
                await InvokeAsync(() => UpdateContentViewModeAsync(ContentViewMode.Content, true));
            }).EnableExceptionLogging("BrainPage.RevealContentWithAnimation");
        }

        [JSInvokable("HandlePresentationModeKeyPress")]
        [Obfuscation(Exclude = true)]
        public async Task HandlePresentationModeKeyPress(string key)
        {
            switch (key)
            {
                // "/" turns on presentation mode as well as opening the search, so it works from
                // outside presentation mode too.
                case "/":
                    // Show search overlay (search-only mode)
                    IsPresentationMode = true;
                    _isPresentationSearchShowing = true;
                    await InvokeAsync(StateHasChanged);
                    await FocusPresentationSearchAsync();
                    break;

                // These keys only dismiss an open presentation search. Otherwise they are ignored
                // here and left to other handlers.
                case "Escape":
                case "Backspace":
                case "ArrowLeft":
                case "ArrowRight":
                case "ArrowUp":
                case "ArrowDown":
                    // These keys close the presentation search if open
                    if (_isPresentationSearchShowing)
                    {
                        DismissPresentationSearch();
                    }
                    break;
            }
        }

        private async Task HandlePresentationSearchThoughtSelectedAsync(ThoughtSelectorResult result)
        {
            // The selector reports the picked thought as FirstThought; it is activated in the
            // brain, which moves whichever plex is on screen to it.
            if (result.FirstThought != null && BrainContext != null)
            {
                // Focus moves to the plex before navigating, so the navigation lands where the
                // focus already is.
                await FocusManager.ChangeFocusAsync(FocusedArea.Plex);

                await BrainContext.ActivateThoughtAsync(result.FirstThought.Id);
            }

            // The search is dismissed whether or not a thought was selected, so a failed or
            // cancelled search also closes the popover.
            DismissPresentationSearch();
        }

        private void DismissPresentationSearch()
        {
            _presentationSearchPopover?.Hide();
            // Dismissing queues focus back to the plex container for the next render, rather than
            // focusing it immediately.
            _pendingFocusPlexContainer = true;
            InvokeAsync(StateHasChanged);
        }

        private void OnWindowFullscreenChanged(object? sender, int windowId)
        {
            // Presentation mode ends only when this window is reported as no longer fullscreen.
            // Events for other windows that are still fullscreen change nothing.
            if (_isPresentationMode && _windowStateService != null && !_windowStateService.IsFullscreen(windowId))
            {
                _ = InvokeAsync(() =>
                {
                    // The setter runs through InvokeAsync because this event may arrive off the
                    // renderer's dispatcher.
                    IsPresentationMode = false;
                });
            }
        }
        #endregion
        #region Focus Management
        [JSInvokable("HandleAreaFocus")]
        [Obfuscation(Exclude = true)]
        public void HandleAreaFocus(string areaId)
        {
            // Unknown area IDs are ignored, and focus changes are fire-and-forget.
            switch (areaId)
            {
                case "toolbar-section":
                    _ = FocusManager.ChangeFocusAsync(FocusedArea.Toolbar, false, false);
                    break;
                case "plexContainer":
                    _ = FocusManager.ChangeFocusAsync(FocusedArea.Plex, false, false);
                    break;
                case "thought-properties-display":
                    _ = FocusManager.ChangeFocusAsync(FocusedArea.ContentAreaProperties, false, false);
                    break;
                case "attachments-and-note-section":
                    _ = FocusManager.ChangeFocusAsync(FocusedArea.ContentAreaNotes, false, false);
                    break;
            }
        }
        [JSInvokable("EnsureContentAreaFitsKeyboardAsync")]
        [Obfuscation(Exclude = true)]
        public async Task EnsureContentAreaFitsKeyboardAsync(double newPercent)
        {
            if (_brainContext == null)
            {
                return;
            }

            // Only the right-hand layout is resized this way. Bottom layouts and a maximized
            // splitter pane keep their size.
            if (NavLocation != NavLocation.Right)
            {
                return;
            }

            if (SplitterMaximizedPane != Venus.Controls.Splitter.MaximizedPane.None)
            {
                return;
            }

            // The new percent is applied locally, to the shared settings and to storage, so all
            // three agree before the layout is rebuilt.
            _plexPositionPercent = newPercent;
            _plexPositionDirty = true;

            BrainSettings.PlexSize = newPercent;

            var (_, _, plexSizeSettingKey, _) = GetNavigationTypeSettingKeys(_navigationType);
            // The value is formatted with the invariant culture rather than the current UI
            // culture, so the stored number has one fixed format.
            await SetBrainSettingAsync(plexSizeSettingKey, newPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Clear the per-instance dirty flag but keep the singleton's in-memory value,
            // so subsequent drags in this window still persist (see SyncBrainSettingsWithUiState).
            _plexPositionDirty = false;

            // The user dragged the handle (or autocomplete shifted the content area), so a single
            // SetPlexSize is the right layout decision: the newly-resized content is the focal area
            // and PlexControl's own subscription to Session.PlexSizeChanged will catch the resulting
            // PlexWidth/HeightChanged to reposition the handle without a circular SetPlexSize.
            SetPlexSizeAndLocation();
        }
        #endregion

        [JSInvokable("MaximizeContentAreaAsync")]
        [Obfuscation(Exclude = true)]
        public async Task MaximizeContentAreaAsync()
        {
            // Each guard returns silently: no brain loaded, a maximized pane, an uninitialized UI,
            // or a phone user all leave the view mode unchanged.
            if (_brainContext == null) return;
            if (SplitterMaximizedPane != Venus.Controls.Splitter.MaximizedPane.None) return;
            if (!_isUiStateInitialized) return;
            if (VenusSession.IsPhoneUser) return;
            await UpdateContentViewModeAsync(ContentViewMode.Content);
        }

        #region Content Area Management

        public async Task ChangeFocusAreaAndAdjustViewModeAsync(FocusedArea area)
        {
            switch (area)
            {
                case FocusedArea.Toolbar:
                    // Re-focusing the toolbar is a no-op. Returning here also skips the
                    // FocusManager call at the end.
                    if (CurrentFocusedArea == FocusedArea.Toolbar) return;
                    break;
                case FocusedArea.Plex:
                    if (CurrentFocusedArea == FocusedArea.Plex)
                    {
                        // We are already in the plex area, so focus the search bar instead
                        if (BrainToolbar?.SearchInputControl != null)
                        {
                            // A second focus on the plex is redirected to the toolbar search bar.
                            await BrainToolbar.SearchInputControl.FocusSearchBarAsync(true);
                        }
                        return;
                    }

                    // In mobile narrow mode, restore split view when focusing the plex
                    if (ViewMode == ContentViewMode.Content)
                    {
                        // This restores the split view before editing ends.
                        await UpdateContentViewModeAsync(ContentViewMode.Split);

                        // The 500 ms wait lets the view-mode change settle before DoneEditingAsync
                        // runs.
                        await Task.Delay(500);

                        await DoneEditingAsync();
                    }
                    break;
                case FocusedArea.ContentAreaProperties:
                case FocusedArea.ContentAreaNotes:
                    // Re-focusing the same area does nothing. Switching between the two content
                    // areas still goes through.
                    if (CurrentFocusedArea == area) return;

                    // In mobile narrow mode, notes/thought props are in the drawer — reopen it
                    if (ViewMode == ContentViewMode.Plex)
                    {
                        // Only Drawer is reopened. VisibleWide already shows these areas.
                        await UpdateContentViewModeAsync(ContentViewMode.Split);
                    }
                    break;
            }

            // Every path that does not return early ends with this focus change.
            await FocusManager.ChangeFocusAsync(area, true, true);
        }

        public async Task ClearFocusedLinkAsync(bool reRender = true)
        {
            if (NavState == null)
            {
                return;
            }

            // Only a focused link is cleared. A focused thought leaves NavState and TabState
            // unchanged.
            if (FocusedLink != null)
            {
                await NavState.ClearFocusedItemAsync();

                // Guid.Empty marks "no focused item" in the tab state.
                TabState.FocusedId = Guid.Empty;
            }

            // Callers that batch several changes can pass false and refresh once themselves.
            if (reRender)
            {
                await RefreshDataAndRerenderAsync();
            }
        }
        #endregion
        #region Active/Inactive States

        public async Task SaveTextEditorIfDirtyAsync()
        {
            // Both IDs empty means no text preview is open, so there is nothing to save.
            if (_previewedTextNoteEntityId == Guid.Empty && _previewedTextAttachmentId == Guid.Empty)
            {
                return;
            }

            if (_brainContext == null)
            {
                return;
            }

            var editedContent = contentArea?.ContentAreaAttachmentPreview?.TextEditorEditedContent;
            // A null editor value means there is no editor content to read. Content equal to the
            // baseline is treated as unchanged and not saved.
            if (editedContent != null && editedContent != _previewedTextContent)
            {
                // The attachment ID takes precedence. Notes are saved only when no text attachment
                // is being previewed.
                if (_previewedTextAttachmentId != Guid.Empty)
                {
                    await _brainContext.SaveTextAttachmentAsync(_previewedTextAttachmentId, editedContent, true);
                }
                else
                {
                    await _brainContext.SaveNotesAsync(_previewedTextNoteEntityId, _previewedTextEntityType, editedContent, false, NoteType.MarkdownText);
                }

                // The saved text becomes the new baseline, so calling this again with no further
                // edits saves nothing.
                _previewedTextContent = editedContent;
            }
        }
        #endregion
        #region Search, Filter & Find
        public PlexControlHelper? PlexControlHelper { get; set; }
        public PlexControl? PlexControl { get; private set; }
        public VulcanShared.Controls.TreeView? TreeView { get; private set; }
        public VulcanShared.Controls.CardsView? CardsView { get; private set; }
        public PlexContextMenuControl? PlexContextMenuControl { get; set; }
        public List<Attachment> Attachments => _attachments;
        public List<WelreLio.Core.SearchResult>? CurrentSearchResults { get; set; }
        public ExtendedBrainInfo? Brain => BrainContext?.Brain;

        public async Task<IAttachmentSource> GetActionItemForKeyboardShortcut()
        {
            // When the keyboard focus is in the content area, shortcuts act on the displayed
            // content item.
            if (CurrentFocusedArea is FocusedArea.ContentAreaNotes or FocusedArea.ContentAreaProperties)
            {
                return ContentItem;
            }

            // For Plex, use ActionItem (hover/focused/graph root) which works
            // even when the keyboard focus hasn't reached the Plex area yet.
            if (IsShowingHoverOrKeyboardNavPreview)
            {
                // While a hover or keyboard highlight is only being previewed, shortcuts act on
                // that item and not on a focused link.
                return ActionItem;
            }

            return FocusedLink ?? ActionItem;
        }

        // ActionItem: the "current subject" for keyboard shortcuts. Used by the similarity
        // search fallback (get_sim/get_thoughts_like) and anywhere else that asks "what
        // should I be acting on right now?". Priority cascade is HoverItem →
        // KeyboardNavItem → FocusedItem → Graph.ActiveThought. ActiveThought applies
        // ONLY at the bottom of the cascade — per the "similar to ActiveThought" half of
        // that search. Links are excluded because similarity is a Thought-to-Thought
        // concept; a highlighted Link walks up to its From Thought.
        // Display-only data: callers must not mutate. Graph.HasData reads empty while
        // BackFillGraphNodeAsync is queuing the source Thought lazily; render guards on
        // Graph.HasData.
        public IAttachmentSource? ActionItem
        {
            get
            {
                // Without NavState, only the graph's active thought is available, and that is null
                // when there is no graph.
                if (_navState == null) return Graph?.ActiveThought;
                if (_navState.HoverItem != null) return _navState.HoverItem;
                if (_navState.KeyboardNavItem != null) return _navState.KeyboardNavItem;
                if (_navState.FocusedItem != null) return _navState.FocusedItem;
                return Graph?.ActiveThought;
            }
        }

        /// <summary>
        /// A link resolves to its From thought, so this yields a Thought whenever any item or
        /// active thought exists.
        /// </summary>
        public Thought? ActionThought => ActionItem as Thought ?? (ActionItem is Link actionLink ? Graph?.GetThoughtById(actionLink.ThoughtIdA) : null) ?? Graph?.ActiveThought;

        // ContentItem: the "current subject" for rendering the ContentAreaV2 header. Same
        // HoverItem/KeyboardNavItem/FocusedItem cascade as ActionItem, but ALWAYS bottoms
        // out at Graph.ActiveThought — never null. This guarantees that every consumer
        // reading the header (IsAbleToConvertCurrentNode, ShouldShowHeader, Thought read-
        // only view, Plex columns) sees the same item the user clicked on. ActionItem and
        // ContentItem differ only in that one returns null when nothing else is set; for
        // the search fallback the null-ness is what we want, but for rendering we always need
        // something to bind to.
        public IAttachmentSource? ContentItem
        {
            get
            {
                if (_navState == null) return Graph?.ActiveThought;
                // Hover and keyboard highlights change the displayed content only when the
                // interaction manager enables it. Otherwise the focused item wins.
                if (VulcanInteractionManager.UpdateContentOnHoverOrKeyboardHighlight)
                {
                    if (_navState.HoverItem != null) return _navState.HoverItem;
                    if (_navState.KeyboardNavItem != null) return _navState.KeyboardNavItem;
                }
                if (_navState.FocusedItem != null) return _navState.FocusedItem;
                return Graph?.ActiveThought;
            }
        }

        /// <summary>
        /// As with ActionThought, a link in the content area resolves to its From thought.
        /// </summary>
        public Thought? ContentThought => ContentItem as Thought ?? (ContentItem is Link contentLink ? Graph?.GetThoughtById(contentLink.ThoughtIdA) : null) ?? Graph?.ActiveThought;
        public Link? ContentLink => ContentItem as Link;

        public ThoughtGraph FocusedThoughtGraph => _navState?.FocusedThoughtGraph ?? Graph;
        /// <summary>
        /// This reads ActionItem, so a hovered or keyboard-highlighted link counts as focused here
        /// too.
        /// </summary>
        private Link? FocusedLink => ActionItem as Link;
        public ContentEntityContext? ContentEntityContext => _contentEntityContext;

        public BrainContext? BrainContext => _brainContext;
        public bool IsActiveTab => TabState.IsActiveTab;
        public WelreLio.Client.ShadowPlex.NavState NavState => _navState;
        public bool IsEditing => true;
        private bool IsShowingHoverOrKeyboardNavPreview
        {
            get
            {
                // Guid.Empty means nothing is displayed, which is never treated as a preview.
                var displayedId = ContentItem?.Id ?? Guid.Empty;
                if (displayedId == Guid.Empty) return false;

                // This is a preview only when the displayed item is the hover or keyboard item and
                // that item is neither the focused item nor the active thought.
                return (_navState?.HoverItem != null && displayedId == _navState.HoverItem.Id && _navState.HoverItem.Id != (_navState.FocusedItem?.Id ?? Guid.Empty) && _navState.HoverItem.Id != (Graph?.ActiveThought?.Id ?? Guid.Empty)) ||
                       (_navState?.KeyboardNavItem != null && displayedId == _navState.KeyboardNavItem.Id && _navState.KeyboardNavItem.Id != (_navState.FocusedItem?.Id ?? Guid.Empty) && _navState.KeyboardNavItem.Id != (Graph?.ActiveThought?.Id ?? Guid.Empty));
            }
        }
        public ThoughtGraph? Graph => _navState?.Graph;
        public bool AllowPro => _brainContext.Brain.AccessContext.AllowPro;
        #endregion
        #region Data Management
        public event Func<object, DataChangedEventArgs, Task>? DataEvicted;
        #endregion
        #region INavContext
        #region Site Context

        // SelectionChanged lets a card update when its installed attachments change
        public event Func<object, EventArgs, Task>? SelectionChanged;
        public event Func<object, EventArgs, Task>? LinkSelectionChanged;
        #endregion

        /// <summary>
        /// A new array is built on every access, so callers cannot change a shared list.
        /// </summary>
        public string[] IconImageFileTypes => new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
        #endregion

        #region Template

        public bool IsTouring { get; private set; }
        public bool HasTourButtonBeenPressed { get; private set; }
        public bool IsTourPreviousAvailable { get; private set; }
        public bool IsTourNextAvailable { get; private set; }
        public string? TourName { get; private set; }
        public string? TourNextName { get; private set; }
        public string? TourCurrentName { get; private set; }
        public string? TourPreviousName { get; private set; }
        public bool IsTakingDetour { get; private set; }

        public async Task PreviewAttachmentInContentArea(Attachment attachment)
        {
            // The body runs on the thread pool. The view-mode and render calls inside are routed
            // through InvokeAsync.
            await Task.Run(async () =>
            {
                if (_contentEntityContext == null)
                {
                    return;
                }

                // An attachment of the displayed entity: the view widens and the attachment is
                // previewed in it.
                var displayedAttachment = _contentEntityContext.Attachments.FirstOrDefault(a => a.Id == attachment.Id);
                if (displayedAttachment != null)
                {
                    await UpdateContentViewModeAsync(ContentViewMode.Content);
                    await ViewAttachmentAsync(attachment);
                    return;
                }

                // Attachment should always have its SourceId loaded from database
                if (attachment.SourceId == Guid.Empty)
                {
                    logger.Warn(LogMessage.Create("Attachment clicked without a SourceId - cannot attach to thought"));
                    return;
                }

                // The attachment belongs to the displayed entity: widen the view and preview it.
                if (attachment.SourceId == _contentEntityContext.EntityId)
                {
                    await UpdateContentViewModeAsync(ContentViewMode.Content);
                    await ViewAttachmentAsync(attachment);
                }
                else
                {
                    // Attachment is in a thought that's not currently displayed
                    var thought = (await BrainContext.GetThoughtAsync(attachment.SourceId)).Thought;
                    if (thought == null)
                    {
                        logger.Warn(LogMessage.Create("Cannot display attachment - Thought not found"));
                        return;
                    }

                    // Activating the thought makes it the displayed content, with its attachments
                    await BrainContext.ActivateThoughtAsync(thought.Id);
                    await UpdateContentViewModeAsync(ContentViewMode.Content);
                    await InvokeAsync(StateHasChanged);
                }
            });
        }

        /// <summary>
        /// Checks if the current source thought's notes are empty or a useless multi-return example.
        /// If so, tries to auto-preview the first attachment in the content area.
        /// This allows users who disabled the file icon to still view attachments.
        /// </summary>
        private async Task TryAutoPreviewAttachmentAsync()
        {
            if (_contentEntityContext == null)
            {
                return;
            }

            // Don't auto-preview if something is already being previewed
            if (_isPreviewingAttachment)
            {
                return;
            }

            // Only auto-preview in wide mode - drawer mode shouldn't block thought navigation
            if (ViewMode == ContentViewMode.Plex)
            {
                return;
            }

            var attachments = _contentEntityContext.Attachments;
            var hasNotes = _contentEntityContext.HasNotes;
            // The metadata counts as synthetic when the previous source differs from the current
            // entity.
            var isSyntheticMetadata = _contentEntityContext.PreviousSourceId != _contentEntityContext.EntityId;

            int totalAttachments = attachments.Count;
            // A thought with events counts as one extra item, so one attachment plus events gives
            // a total of 2.
            if (_contentEntityContext.Source is Thought thoughtForCount && thoughtForCount.ThoughtIconInfo?.EventCount > 0)
            {
                totalAttachments++;
            }

            if (!AttachmentCapabilities.ShouldAutoPreviewAttachment(
                    ClientInfo.UserSettings,
                    attachments,
                    totalAttachments,
                    hasNotes,
                    isSyntheticMetadata,
                    VenusSession.IsMobileUser,
                    ClientInfo.UserId))
            {
                return;
            }

            // The first attachment in the list is the one that is auto-previewed.
            var attachment = attachments[0];

            // Set preview state directly to avoid triggering source context navigation
            _isPreviewingAttachment = true;
            _previewedAttachment = attachment;
            _previewedUrl = null;

            // For text attachments, read content directly to avoid binary/base64 issues
            if (attachment.Type == AttachmentType.InternalFile
                && AttachmentPreviewHelper.IsDisplayableAsText(
                    attachment.Location,
                    // The hasNotes check above used the entity's PlainTextNote, which is always the full
                    // note even after the JSON scaffold has been reformatted by LoadJSONAsync. So comparing
                    // the note's LineCount against attachment.JSONLineCount always said "inline" and skipped
                    // the editor.
                    false))
            {
                var (_, displayableContent) = await BrainContext.GetTextAttachmentContentAsync(attachment.Id);
                _previewedTextContent = displayableContent;
                _previewedTextName = attachment.Name;
                _previewedTextAttachmentId = attachment.Id;
                // Clearing the note ID makes saves go to the attachment and not to a note.
                _previewedTextNoteEntityId = Guid.Empty;
            }
        }

        /// <summary>
        /// Preview a URL in the content area with ViewMode management.
        /// Called from ClickItemId when user clicks a DESTINATION link (ThoughtLink.To with Url).
        /// </summary>
        public Task PreviewUrlInContentArea(string url)
        {
            // In drawer mode the view widens first, off the caller's thread. Faults are logged
            // through the continuation.
            if (ViewMode == ContentViewMode.Plex)
            {
                _ = Task.Run(async () =>
                {
                    await UpdateContentViewModeAsync(ContentViewMode.Content);
                    _isPreviewingAttachment = true;
                    _previewedAttachment = null;
                    _previewedUrl = url;
                    await InvokeAsync(StateHasChanged);
                }).ContinueWith(t => logger.Error(LogMessage.Create($"PreviewUrlInContentArea failed: {t.Exception}")),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                // Outside drawer mode, state is set synchronously and only the render is queued.
                _isPreviewingAttachment = true;
                _previewedAttachment = null;
                _previewedUrl = url;
                _ = InvokeAsync(StateHasChanged);
            }

            // The returned task completes before the drawer-path preview has been applied.
            return Task.CompletedTask;
        }

        public async Task PreviewNoteAsTextInContentArea()
        {
            var source = _contentEntityContext?.Source;
            var hasNotes = _contentEntityContext?.HasNotes ?? false;
            if (!hasNotes || source == null)
            {
                return;
            }
            var (noteText, _, _) = await BrainContext.GetMarkdownForNotesAsync(source.Id, source.SourceType);
            // This needs real note text. A flag saying there are notes, with empty text, does not
            // open a preview.
            if (string.IsNullOrEmpty(noteText))
            {
                return;
            }

            // An existing preview is never replaced by the note.
            if (_isPreviewingAttachment)
            {
                return;
            }

            if (ViewMode == ContentViewMode.Plex)
            {
                await UpdateContentViewModeAsync(ContentViewMode.Content);
            }

            _isPreviewingAttachment = true;
            _previewedAttachment = null;
            _previewedUrl = null;
            _previewedTextName = "Note";
            _previewedTextContent = noteText;
            _previewedTextNoteEntityId = source.Id;
            _previewedTextAttachmentId = Guid.Empty;
            // Links keep their ThoughtLink type. Every other source is recorded as a Thought.
            _previewedTextEntityType = source.SourceType == Attachment.EntityType.Link
                ? Attachment.EntityType.Link
                : Attachment.EntityType.Thought;

            await InvokeAsync(StateHasChanged);
        }

        private async Task SaveNoteFromTextEditor(string content)
        {
            if (_previewedTextAttachmentId != Guid.Empty)
            {
                await BrainContext.SaveTextAttachmentAsync(_previewedTextAttachmentId, content, true);
            }
            else
            {
                // Notes are saved as markdown of the previewed entity, the same arguments
                // SaveTextEditorIfDirtyAsync uses.
                await BrainContext.SaveNotesAsync(_previewedTextNoteEntityId, _previewedTextEntityType, content, false, NoteType.MarkdownText);
            }

            // The saved text becomes the new baseline for later dirty checks.
            _previewedTextContent = content;
        }
        public async Task CloseContentAreaAttachmentPreviewAsync()
        {
            // Record if we were previewing before clearing state, so that
            // InitializeAttachmentPreviewStateFromNavigationContext knows whether
            // to allow auto-previewing on the next navigation.
            var wasPreviewingAttachment = _isPreviewingAttachment;

            _isPreviewingAttachment = false;
            _previewedAttachment = null;
            _previewedUrl = null;

            if (_navState == null)
            {
                // Not in a thought context - go back to default view
                await DoneEditingAsync();
            }
            else
            {
                // The thought shown before the preview is still the content (NavState's).
                // Restore content: drawer for text/JSON/url, split view for images
                if (_previewedTextNoteEntityId != Guid.Empty || _previewedTextAttachmentId != Guid.Empty)
                {
                    // This assigns the property directly, unlike the wide branch, which goes
                    // through UpdateContentViewModeAsync.
                    ViewMode = ContentViewMode.Plex;
                }
                else if (wasPreviewingAttachment)
                {
                    await UpdateContentViewModeAsync(ContentViewMode.Content);
                }
            }

            // Text preview state is cleared on every path, including when no previous thought is
            // restored.
            _previewedTextContent = null;
            _previewedTextName = null;
            _previewedTextAttachmentId = Guid.Empty;
            _previewedTextNoteEntityId = Guid.Empty;

            await InvokeAsync(StateHasChanged);
        }

        #endregion

        #region Keyboard Authority

        private FocusedArea CurrentFocusedArea => FocusManager.FocusedArea;

        #endregion
        protected override async Task InitializeAsync()
        {   
            InstanceId = Guid.NewGuid();

            // The splash is shown first and is hidden later by MaybeAdjustPlexLayout once a width
            // is known.
            ShowSplashScreen();

            ClientInfo = InjectedClientInfo;

            // set PageContainer FIRST in OnInitialized
            MainLayout.SetPageContext(this);

            BrainPageLocator.Add(this, TabState.TabId, TabState.IsActiveTab);

            #region Setup event subscriptions
            VenusSession.WindowResizedAsync += WindowResizedHandlerAsync;
            // Reset the hysteresis baseline to "drawer mode currently active" so the
            // next non-boundary resize tick doesn't treat the existing drawer as a
            // user-dismissal. This Vulcan instance opens with the Tools Panel in drawer
            // mode (vulcan-tools_panel-slide in); without this seed the brosser
            // re-growth at exactly ToolsPanelDrawerThresholdPx on the first
            // resize tick fired before any WindowResizedHandlerAsync ever ran
            // was wrongly counted as the user clicking × / √ / ✓.
            _wasToolsPanelHiddenByWidth = VenusSession.Width < ToolsPanelDrawerThresholdPx;
            VenusSession.SetupComplete += OnVenusSessionSetupCompleteHandler;
            VenusSession.IsDarkChanged += OnDarkModeChanged;

            AppStateManager.IsBrainBoxDialogShowingFunc = () =>
                ActiveBrainDialogs?.IsBrainBoxDialogShowing ?? false;

            AppStateManager.ContainerActivated += HandleContainerActivated;
            AppStateManager.TabSwitched += HandleTabSwitched;

            FocusManager.OnFocusChanged += HandleFocusChanged;
            FocusManager.OnSearchUIShowingChanged += NotifyUndoRedoCommandsChanged;

            // On mobile narrow, force VIME ; this prevents the Plex fragment from
            // being rendered and triggering Keza's ScreenBreak + splitter overhead
            if (VenusSession.IsPhoneUser)
            {
                // Phones start in Drawer before any layout pass, so the first layout never builds
                // the split view.
                ViewMode = ContentViewMode.Plex;
            }
            #endregion

            // Subscribe to AccountChanged event to handle plan changes that may affect UI
            EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);

            // Set brain from client context or brain parameter
            if (Guid.TryParse(BrainIdString, out var brainId))
            {
                // A page already bound to the same brain is not reloaded.
                if (_brainContext == null || _brainContext.BrainId != brainId)
                {
                    _isInitialLoadOfBrain = true;

                    await SetBrainAsync(brainId);
                }
            }
            else if (!string.IsNullOrEmpty(BrainIdString))
            {
                // Text that does not parse as a GUID is only flagged. An empty string is treated
                // as no brain rather than as invalid.
                _invalidBrainId = true;
            }

            // The layout is computed once before IsInitialized is set and before the locator is
            // told that initialization is complete.
            MaybeAdjustPlexLayout();

            IsInitialized = true;

            // Once MaybeAdjustPlexLayout has reached IsInitialized, post-init work (urlparams drain, etc.) can proceed.
            BrainPageLocator.InitializationComplete(this);

            // If TabState was freshly populated from a remote source with a non-empty
            // SelectedThoughtIds (e.g. the cold-start handshake in TapestryView.HandleMsgAsync
            // or the same-brain pickup in HandleRetrieveTab), apply it once the BrainWindow is
            // live. TabState is a singleton that survives across (brain, tab) re-assignments,
            // so we gate on having no current selection to apply — without the gate, normal
            // tab switches would re-apply indices stored in the destination tab's
            // SelectedThoughtIds, where those indices don't describe the current Plex.
            if (TabState.SelectedThoughtIds?.Count > 0)
            {
                await SetSelectedThoughtIdsAsync(TabState.SelectedThoughtIds, true, false);
                // When PlexControl does not exist yet, the selection is marked as pending so it
                // can be applied to the plex once the control is available.
                if (PlexControl == null)
                {
                    // Set up for when we know PlexControl is available.
                    // PlexControl must own its selection list (see SelectionChanged handler) and
                    // requires state to travel in child columns; SetSelectionIndexesAsync
                    // reassigns childColumnPlexStates.
                    _isSelectionPlexUpdatePending = true;
                }
            }
        }
    }
}
