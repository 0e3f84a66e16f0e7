/*
 * Holds the page's layout state (plex/content split, nav location, flip, tools panel size and
 * visibility, view mode, navigation type and card display options) and keeps it in step with
 * BrainSettings. Until InitializePanelState sets _isUiStateInitialized, the getters read
 * BrainSettings directly. After that they read local fields, which the splitter handlers update
 * while dragging and save when a drag ends or through "persist" work queued on
 * _panelStateDebouncer. Each NavigationType keeps its own view mode, plex size, nav location and
 * flip, both in an in-memory cache swapped by SetNavigationType and under the setting keys chosen
 * by GetNavigationTypeSettingKeys. State changes notify the command status hub by command name and
 * request a re-render through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Sys.Logging;
using VulcanShared.Controls;
using VulcanShared.Model;
using Venus.Controls;
using static Venus.Controls.Splitter;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : Venus.VenusComponentBase, System.IAsyncDisposable, IInteractionContext, IPageContext
{
    /// <summary>
    /// Cascaded by name from an enclosing component; stays Guid.Empty when no ancestor supplies a
    /// value with that name.
    /// </summary>
    [CascadingParameter(Name = "DekuContainerId")]
    public Guid ParentContainerId { get; set; } = Guid.Empty;

    public VulcanShared.Model.VulcanClientInfo ClientInfo { get; private set; }

    private List<Attachment> _attachments = new();
    /// <summary>
    /// Cancellation sources keyed by Guid, held in concurrent dictionaries so adding and removing
    /// entries needs no outside lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _renderCancellationTokens = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _fetchDataCancellationTokens = new();

    public Dictionary<Guid, DateTime> RecentlyLinkedMentionSourceThoughtIds { get; } = new();
    private Guid _thoughtIdToSkip = Guid.Empty;
    private List<Thought> _pastThoughts = new List<Thought>();
    private List<Thought> _pinnedThoughts = new List<Thought>();
    private List<Thought> _tagThoughts = new List<Thought>();
    private List<Thought> _selectionList = new List<Thought>();
    private List<Link> _selectedLinksList = new List<Link>();
    private Guid _pendingPlexLinkSelectionId = Guid.Empty;
    /// <summary>
    /// A fresh Guid for each page instance, fixed for the instance's lifetime.
    /// </summary>
    private readonly Guid _alertClientId = Guid.NewGuid();
    private object _cascadingStateChangeLock = new object();

    // Global motd messages
    private List<MotdMessageInfo> _globalMotdMessages = new List<MotdMessageInfo>();

    // Track plex size to detect when splitter position changes and PlexControl needs resizing
    private double _lastPlexSize = -1;
    // Track whether we last rendered desktop UI to detect phone<->desktop transitions
    private bool _lastShouldRenderDesktopUI = true;
    private bool _showSplashScreen = true;
    private string _pageFragmentStyle = "";
    private string _navLocationStyle = "";
    private string _contentAreaContainerStyle = "";
    private string _phoneSlideClass = "";
    private string _contentAreaLocationStyle = "";
    /// <summary>
    /// Only read by the plex getters once _isUiStateInitialized is true; before that
    /// BrainSettings.PlexSize is used.
    /// </summary>
    private double _plexPositionPercent = 50.0; // Default to 50-50 split

    private double _toolsPanelPositionPercent = DEFAULT_TOOLS_PANEL_POSITION_PERCENT;

    // Nav location setting (Left or Right)
    private NavLocation _navLocationSetting = NavLocation.Right;

    // Content view mode (Maximized, Split, Minimized)
    private ContentViewMode _viewMode = ContentViewMode.Split;

    // Plex-mode NavigationType type (NavigationType.Plex, NavigationType.Cards, NavigationType.Tree)
    private NavigationType _navigationType = NavigationType.Plex;

    //Cards detail level
    private CardsDetailLevel _cardsDetailLevel = CardsDetailLevel.Basic;

    // Per-NavigationType layout state (view mode, plex size, nav location, flip)
    private readonly Dictionary<NavigationType, (ContentViewMode, double, NavLocation, bool)> _navigationTypeSettingsCache = new();

    // Layout for a NavigationType that InitializePanelState loads no settings for (Lens): the
    // BrainSettings defaults of the other types (split view, plex at 50%, undefined nav location, no flip).
    private static readonly Dictionary<NavigationType, (ContentViewMode, double, NavLocation, bool)> _navigationTypeDefaults = new()
    {
        [NavigationType.Lens] = (ContentViewMode.Split, 50, NavLocation.Undefined, false),
    };

/// <summary>
/// Derives the row height from the plex font scale through the static BrainSettings mapping, so it
/// follows any change to PlexFontScalePercent.
/// </summary>
public int GetRowHeightPixels()
    {
        return WelreLio.Core.BrainSettings.GetRowHeightForPlexFontScalePercent(BrainSettings.PlexFontScalePercent);
    }

    /// <summary>
    /// Phone users always get 100 so the plex fills the screen; on desktop the value is
    /// BrainSettings.PlexSize before initialization and the local field after it, e.g. a stored 60
    /// and a dragged 35 give 60 before and 35 after.
    /// </summary>
    private double PlexSize => 
        VenusSession.IsPhoneUser 
            ? 100.0 
            : (_isUiStateInitialized ? _plexPositionPercent : BrainSettings.PlexSize);
    
    private NavLocation StoredNavLocation =>
        _isUiStateInitialized
            ? _navLocationSetting
            : BrainSettings.NavLocation;
    
    /// <summary>
    /// A stored Auto hands orientation choice to the splitter; otherwise the effective NavLocation
    /// decides, so Bottom (which includes any screen narrower than Width_md) stacks the panes
    /// vertically and every other location lays them side by side.
    /// </summary>
    private SplitterOrientation PlexOrientation =>
        StoredNavLocation == NavLocation.Auto
            ? SplitterOrientation.Auto
            : (NavLocation == NavLocation.Bottom
                ? SplitterOrientation.Vertical
                : SplitterOrientation.Horizontal);

    /// <summary>
    /// Phone users never get drawer mode, whatever the width; desktop drops into it below
    /// ToolsPanelDrawerThresholdPx.
    /// </summary>
    private bool IsToolsPanelInDrawerMode => !VenusSession.IsPhoneUser && VenusSession.Width < ToolsPanelDrawerThresholdPx;

    /// <summary>
    /// Phones always maximize the first pane; on desktop Plex view maximizes the first, Content the
    /// second, and any other mode maximizes neither.
    /// </summary>
    private MaximizedPane SplitterMaximizedPane => VenusSession.IsPhoneUser 
        ? MaximizedPane.First : ViewMode == ContentViewMode.Plex 
            ? MaximizedPane.First 
            : ViewMode == ContentViewMode.Content 
                ? MaximizedPane.Second 
                : MaximizedPane.None;
    
    private double PlexPosition
    {
        get => PlexSize;
        set
        {
            // Phone positions are fixed at 100 by the getter, so writes are ignored rather than
            // stored.
            if (VenusSession.IsPhoneUser) return;
            // Moves smaller than 0.01 percent are dropped so splitter jitter does not rewrite the
            // field.
            if (Math.Abs(_plexPositionPercent - value) < 0.01) return;
            _plexPositionPercent = value;
            // Don't update BrainSettings during drag operations
            // This will be handled in HandleSplitterDragEnd
        }
    }

    private async Task HandleSplitterOrientationChanged(SplitterOrientation orientation)
    {
        if (BrainSettings == null)
            return;
        // With Auto stored, the reported orientation only sets _effectiveNavOrientation, which the
        // NavLocation getter turns into Right or Bottom.
        if (StoredNavLocation == NavLocation.Auto)
        {
            _effectiveNavOrientation = orientation;
            // Do NOT persist NavLocation; vertical is temporary presentation state
            MaybeAdjustPlexLayout();
            return;
        }

        // An explicit location is saved under the current navigation type's location key (Item2):
        // Vertical becomes Bottom, anything else becomes Right.
        NavLocation newLocation = orientation == SplitterOrientation.Vertical ? NavLocation.Bottom : NavLocation.Right;
        var keys = GetNavigationTypeSettingKeys(_navigationType);
        await SetBrainSettingAsync(keys.Item2, newLocation.ToString(), false);
    }

    /// <summary>
    /// Same split as PlexSize: BrainSettings before initialization, the local flag after.
    /// </summary>
    private bool PlexFlip => _isUiStateInitialized ? _plexFlip : BrainSettings.ReversePlexContent;

    private async Task HandleSplitterFlipChanged(bool flip)
    {
        if (_brainContext == null) 
            return;
        
        _plexFlip = flip;
        _plexFlipDirty = true;
        
        var keys = GetNavigationTypeSettingKeys(_navigationType);
        // Saved under the navigation type's flip key as lowercase "true" or "false", the same form
        // PersistPanelStatesAsync writes.
        await SetBrainSettingAsync(keys.Item4, flip.ToString().ToLower(), false);
    }

    private void HandleSplitterPositionChanged(double position)
    {
        // Goes through the PlexPosition setter, so phone and sub-0.01 changes are filtered, but
        // the dirty flag is set either way.
        PlexPosition = position;
        // Track position changes for persistence when drag ends
        _plexPositionDirty = true;
    }

    private async Task HandleSplitterDragEnd()
    {
        if (_brainContext == null)
            return;
        
        // Persist the final position after drag ends, the splitter has already
        // applied the new split visually, so just persist the current value.
        var keys = GetNavigationTypeSettingKeys(_navigationType);
        // Invariant culture keeps the decimal point fixed, so 62.5 is stored as "62.5" in every
        // locale and reads back the same.
        await SetBrainSettingAsync(keys.Item3, _plexPositionPercent.ToString(CultureInfo.InvariantCulture), false);
    }

    private double ToolsPanelPosition
    {
        // Falls back to DEFAULT_TOOLS_PANEL_POSITION_PERCENT when BrainSettings is null before
        // initialization; phones get 100 as with the plex.
        get => VenusSession.IsPhoneUser 
            ? 100.0 
            : (_isUiStateInitialized 
                ? _toolsPanelPositionPercent 
                : (BrainSettings?.ToolsPanelPosition ?? DEFAULT_TOOLS_PANEL_POSITION_PERCENT));
        set
        {
            if (VenusSession.IsPhoneUser) return;
            if (Math.Abs(_toolsPanelPositionPercent - value) < 0.01) return;
            _toolsPanelPositionPercent = value;
            
            // Update BrainSettings immediately for panel state
            if (_isUiStateInitialized && _brainContext != null)
            {
                // Unlike PlexPosition, the tools panel position is written into BrainSettings on
                // every accepted change, but only once state is initialized and a brain context
                // exists.
                BrainSettings.ToolsPanelPosition = value;
            }
        }
    }

    private void HandleToolsPanelPositionChanged(double position)
    {
        // The setter filters phone and tiny changes; the dirty flag is set regardless and cleared
        // again by HandleToolsPanelDragEnd.
        ToolsPanelPosition = position;
        _toolsPanelPositionDirty = true;
    }

    private async Task HandleToolsPanelDragEnd()
    {
        if (_brainContext == null)
            return;
        // Saves the local field, not BrainSettings, with invariant formatting, then clears the
        // dirty flag only after the await returns.
        await SetBrainSettingAsync(BrainSettingKey.ToolsPanel_Position, _toolsPanelPositionPercent.ToString(CultureInfo.InvariantCulture), false);
        _toolsPanelPositionDirty = false;
    }

    /// <summary>
    /// The tools pane collapses when the user hid it, when it was hidden for lack of width, or in
    /// presentation mode; any one of the three is enough.
    /// </summary>
    private MaximizedPane ToolsSplitterMaximizedPane =>
        (_toolsPanelHidden || _wasToolsPanelHiddenByWidth || _isPresentationMode)
            ? MaximizedPane.First
            : MaximizedPane.None;

    private async Task HandleToolsSplitterMaximizedChanged(MaximizedPane maximized)
    {
        // Maximizing the first pane means hiding the tools panel; any other value, including None,
        // shows it again.
        SetToolsPanelHidden(maximized == MaximizedPane.First);
        await Task.CompletedTask;
    }

    private void HandleMainSplitterMaximizedChanged(MaximizedPane maximized)
    {
        // Inverse of SplitterMaximizedPane: First maps to Plex, Second to Content, anything else
        // to Split.
        var desiredMode = maximized switch
        {
            MaximizedPane.First  => ContentViewMode.Plex,
            MaximizedPane.Second => ContentViewMode.Content,
            _                    => ContentViewMode.Split,
        };
        UpdateContentViewModeAsync(desiredMode);
    }

    private bool IsPlexMaximized => ViewMode == ContentViewMode.Plex;


    private ContentViewMode ViewMode
    {
        get
        {
            // Shared pages always report Content, whatever _viewMode holds; the setter still
            // stores the value.
            if (ClientInfo.IsSharedPage)
                return ContentViewMode.Content;

            return _viewMode;
        }
        set
        {
            // Assigning the current value does nothing, so no event fires and no save is queued.
            if (_viewMode == value) return;

            _viewMode = value;
            _viewModeDirty = true;

            // Subscribers get true only for Content; the event fires for phone users too, before
            // the phone early return.
            OnPhoneContentViewChanged?.Invoke(value == ContentViewMode.Content);

            // On phones the mode is kept only locally: BrainSettings is not updated and no save is
            // queued.
            if (VenusSession.IsPhoneUser)
                return;

            if (_brainContext is not null)
                BrainSettings.ContentViewMode = value;

            // Null-conditional, so a change made before the debouncer exists is not queued.
            _panelStateDebouncer?.AddWork("persist", true);
        }
    }

    public NavLocation NavLocation
    {
        get
        {
            // Narrow screens below Width_md always place navigation at the bottom, overriding any
            // stored choice.
            if (VenusSession.Width < Venus.Model.VenusConstants.Width_md)
                return NavLocation.Bottom;

            if (StoredNavLocation == NavLocation.Auto)
            {
                // Auto resolves through the splitter's last reported orientation: Horizontal gives
                // Right, anything else gives Bottom.
                return _effectiveNavOrientation == SplitterOrientation.Horizontal ? NavLocation.Right : NavLocation.Bottom;
            }

            return StoredNavLocation;
        }
    }
    
    public NavLocation LastNavLocation
    {
        get
        {
            if (VenusSession.Width < Venus.Model.VenusConstants.Width_md)
                return NavLocation.Bottom;

            // Same rules as NavLocation, applied to the settings snapshot from the last tab
            // instead of the current ones.
            if (_lastTabBrainSettings.NavLocation == NavLocation.Auto)
            {
                return _effectiveNavOrientation == SplitterOrientation.Horizontal ? NavLocation.Right : NavLocation.Bottom;
            }

            return _lastTabBrainSettings.NavLocation;
        }
    }
    
    /// <summary>
    /// True when the effective location differs from the last tab's or the stored plex sizes
    /// differ; it compares BrainSettings.PlexSize, not the local drag value.
    /// </summary>
    private bool HasNavLocationOrSizeChanged => NavLocation != LastNavLocation 
                                                || BrainSettings.PlexSize != _lastTabBrainSettings.PlexSize;
    
    /// <summary>
    /// Phones and Plex-only view clip overflow; every other case allows vertical scrolling.
    /// </summary>
    private string PlexAndContentAreaOverflowClasses => VenusSession.IsPhoneUser || ViewMode == ContentViewMode.Plex
        ? "overflow-hidden" : "overflow-y-auto";

    /// <summary>
    /// Tuple order is view mode, location, size, flip. Types with no case of their own, such as
    /// Lens, share the Plex keys, so their saved layout and the Plex layout share storage.
    /// </summary>
    private static (BrainSettingKey ViewMode, BrainSettingKey NavLocation, BrainSettingKey PlexPositionPercent, BrainSettingKey PlexFlip) GetNavigationTypeSettingKeys(NavigationType navType)
    {
        switch (navType)
        {
            case NavigationType.Tree:
                return (BrainSettingKey.Navigation_Tree_ContentViewMode, BrainSettingKey.Navigation_Tree_PlexLocation, BrainSettingKey.Navigation_Tree_PlexSize, BrainSettingKey.Navigation_Tree_ReversePlexContent);
            case NavigationType.Canvas:
                return (BrainSettingKey.Navigation_Canvas_ContentViewMode, BrainSettingKey.Navigation_Canvas_PlexLocation, BrainSettingKey.Navigation_Canvas_PlexSize, BrainSettingKey.Navigation_Canvas_ReversePlexContent);
            case NavigationType.Plex:
                return (BrainSettingKey.Navigation_Plex_ContentViewMode, BrainSettingKey.Navigation_Plex_PlexLocation, BrainSettingKey.Navigation_Plex_PlexSize, BrainSettingKey.Navigation_Plex_ReversePlexContent);
            case NavigationType.Cards:
                return (BrainSettingKey.Navigation_Cards_ContentViewMode, BrainSettingKey.Navigation_Cards_PlexLocation, BrainSettingKey.Navigation_Cards_PlexSize, BrainSettingKey.Navigation_Cards_ReversePlexContent);
            default:
                return (BrainSettingKey.Navigation_Plex_ContentViewMode, BrainSettingKey.Navigation_Plex_PlexLocation, BrainSettingKey.Navigation_Plex_PlexSize, BrainSettingKey.Navigation_Plex_ReversePlexContent);
        }
    }

    /// <summary>
    /// Returns a copy with the four generic layout keys renamed to the current navigation type's
    /// keys and leaves the input untouched; null comes back as null. For example, Plex_Size "40"
    /// under Tree becomes Navigation_Tree_PlexSize "40", overwriting any Tree entry already in the
    /// copy.
    /// </summary>
    private Dictionary<BrainSettingKey, string>? MapToNavigationTypeSettingKeys(Dictionary<BrainSettingKey, string>? settings)
    {
        if (settings == null) return settings;

        var keys = GetNavigationTypeSettingKeys(_navigationType);
        var mapped = new Dictionary<BrainSettingKey, string>(settings);

        if (mapped.TryGetValue(BrainSettingKey.Content_View_Mode, out string? m))
        {
            mapped.Remove(BrainSettingKey.Content_View_Mode);
            mapped[keys.Item1] = m;
        }
        if (mapped.TryGetValue(BrainSettingKey.Plex_Location, out string? s))
        {
            mapped.Remove(BrainSettingKey.Plex_Location);
            mapped[keys.Item2] = s;
        }
        if (mapped.TryGetValue(BrainSettingKey.Plex_Size, out string? p))
        {
            mapped.Remove(BrainSettingKey.Plex_Size);
            mapped[keys.Item3] = p;
        }
        if (mapped.TryGetValue(BrainSettingKey.Reverse_Plex_Content, out string? f))
        {
            mapped.Remove(BrainSettingKey.Reverse_Plex_Content);
            mapped[keys.Item4] = f;
        }
        return mapped;
    }

    private async Task PersistPanelStatesAsync(bool value)
    {
        try
        {
            // Persist panel states using NavigationType-specific setting keys to ensure each NavigationType
            // remembers its own layout preferences independently.
            (BrainSettingKey viewModeKey, BrainSettingKey navLocationKey, BrainSettingKey plexPosKey, BrainSettingKey reverseFlipKey) = GetNavigationTypeSettingKeys(_navigationType);

            // Sends all seven values in one batch; booleans go lowercase and the plex position
            // uses invariant formatting, matching the single-key writers above.
            Dictionary<BrainSettingKey, string> settingUpdates = new()
            {
                { BrainSettingKey.ToolsPanel_Type,  _toolsPanelType.ToString() },
                { BrainSettingKey.Navigation_Type,  _navigationType.ToString() },
                { BrainSettingKey.ToolsPanel_Hidden,  _toolsPanelHidden.ToString().ToLower() },
                {  viewModeKey, _viewMode.ToString() },
                {  navLocationKey, _navLocationSetting.ToString() },
                {  plexPosKey, _plexPositionPercent.ToString(CultureInfo.InvariantCulture) },
                 {  reverseFlipKey, _plexFlip.ToString().ToLower() }
            };

            await SetBrainSettingsAsync(settingUpdates, false);
            // Only the view-mode dirty flag is cleared here, and only after the save succeeds.
            _viewModeDirty = false;
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, so callers never see an exception and
            // _viewModeDirty stays set.
            logger.Error(LogMessage.Create($"Failed to persist panel states: {e.Message}"));
        }
    }

    /// <summary>
    /// Public read-only views over the private fields; changes go through SetToolsPanel,
    /// SetNavigationType and the other setters so commands and saving stay in step.
    /// </summary>
    public WelreLio.Core.Model.ToolsPanelType ToolsPanelType
    {
        get => _toolsPanelType;
        private set => _toolsPanelType = value;
    }

    public NavigationType NavigationType
    {
        get => _navigationType;
        private set => _navigationType = value;
    }

    public bool ToolsPanelHidden
    {
        get => _toolsPanelHidden;
        private set => _toolsPanelHidden = value;
    }

    public WelreLio.Core.Model.AiChatDisplayMode AiChatDisplayMode
    {
        get => _aiChatDisplayMode;
        private set => _aiChatDisplayMode = value;
    }

    // Cards detail level
    public CardsDetailLevel CardsDetailLevel
    {
        get => _cardsDetailLevel;
        private set => _cardsDetailLevel = value;
    }

    public VulcanShared.Model.CardsViewMode CardsViewMode
    {
        get => _cardsViewMode;
        private set => _cardsViewMode = value;
    }

    /// <summary>
    /// Notifies panel-toggle and right-panel commands that their state may have changed.
    /// All tools panel visibility and type changes go through this single entry point.
    /// </summary>
    private void NotifyPanelCommandsChanged()
    {
        // Status is signalled by command name, so each name must match the one its command
        // registers with the hub.
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowAiChat");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowToDoList");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowReport");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowTimeline");
    }

    /// <summary>
    /// Notifies undo and redo that their state may have changed: after each change of the brain's
    /// data and when the search UI shows or hides (they are off while it shows).
    /// </summary>
    private Task NotifyUndoRedoCommandsChanged(bool isSearchUIShowing)
    {
        // Completes synchronously; the Task return type only lets callers await it like other
        // handlers.
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("MainMenu.Edit.Undo");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("MainMenu.Edit.Redo");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Notifies navigation-type commands that their state may have changed.
    /// All navigation type changes go through this single entry point.
    /// </summary>
    private void NotifyNavigationCommandsChanged()
    {
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowPlexNavigation");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowCards");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowCanvas");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ShowTree");
    }

    /// <summary>
    /// Notifies detail-level commands that their state may have changed.
    /// All card detail level changes go through this single entry point.
    /// </summary>
    private void NotifyCardsDetailLevelCommandsChanged()
    {
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsMinimal");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsBasic");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsStandard");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsFull");
    }

    /// <summary>
    /// Notifies view-mode commands that their state may have changed.
    /// </summary>
    private void NotifyCardsViewModeCommandsChanged()
    {
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsShowModified");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsShowAccessed");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsShowCreated");
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.CardsShowSelection");
    }

    /// <summary>
    /// Scoped filter waiting for the report page to consume.
    /// </summary>
    public SearchFilterPrefix? PendingReportExclusiveFilter { get; set; }

    /// <summary>
    /// Asks for the report tools panel to be shown and the given prefix to be applied on display.
    /// </summary>
    public event System.Action<SearchFilterPrefix>? ReportExclusiveFilterRequested;

    public void RequestReportExclusiveFilter(SearchFilterPrefix filter)
    {
        // The filter is stored before the panel switch and the event, so anything reacting to
        // either can already read PendingReportExclusiveFilter.
        PendingReportExclusiveFilter = filter;
        SetToolsPanel(ToolsPanelType.Report);
        ReportExclusiveFilterRequested?.Invoke(filter);
    }

    /// <summary>
    /// Single unified method to set any tools panel
    /// Shows the panel and sets its type
    /// </summary>
    public void SetToolsPanel(ToolsPanelType panel)
    {
        // Showing the panel first runs SetToolsPanelHidden's own notification and save, then the
        // type change notifies and queues "persist" again.
        SetToolsPanelHidden(false);
        _toolsPanelType = panel;
        NotifyPanelCommandsChanged();
        _panelStateDebouncer.AddWork("persist", true);
        // InvokeAsync runs StateHasChanged on the component's renderer context, so this method can
        // be called from any thread.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Single unified method to set NavigationType
    /// Handles all the switching logic for both desktop and mobile
    /// </summary>
    public void SetNavigationType(NavigationType navigationType)
    {
        // Leaving Content-only view happens even when the type is unchanged, so picking the
        // current navigation type still reveals the navigation pane.
        if (ViewMode == ContentViewMode.Content)
        {
            UpdateContentViewModeAsync(ContentViewMode.Plex);
        }

        if (_navigationType == navigationType)
        {
            return;
        }
        
        // Store current per-NavigationType state before switching
        _navigationTypeSettingsCache[_navigationType] = (_viewMode, _plexPositionPercent, _navLocationSetting, _plexFlip);

        // Update NavigationType
        _navigationType = navigationType;
        if (navigationType != NavigationType.Plex)
        {
            // References to the components of inactive views are dropped so later code cannot
            // reach a view that is no longer shown.
            PlexControl = null;
            PlexControlHelper = null;
            PlexContextMenuControl = null;
        }
        
        if (navigationType != NavigationType.Cards)
        {
            CardsView = null;
        }

        if (navigationType != NavigationType.Tree)
        {
            TreeView = null;
        }

        // Restore cached settings for this NavigationType, or set defaults
        if (_navigationTypeSettingsCache.TryGetValue(navigationType, out var cachedSettings))
        {
            // Restores the layout the type had when last left, or the one loaded by
            // InitializePanelState; a type found in neither the cache nor the defaults keeps the
            // outgoing type's values.
            _viewMode = cachedSettings.Item1;
            _plexPositionPercent = cachedSettings.Item2;
            _navLocationSetting = cachedSettings.Item3;
            _plexFlip = cachedSettings.Item4;
        }
        else if (_navigationTypeDefaults.TryGetValue(navigationType, out var defaults))
        {
            // Lens on first use gets Split view, plex at 50, Undefined location and no flip.
            _viewMode = defaults.Item1;
            _plexPositionPercent = defaults.Item2;
            _navLocationSetting = defaults.Item3;
            _plexFlip = defaults.Item4;
        }

        // The restored values are mirrored into BrainSettings and all four flags marked dirty, so
        // the plex splitter repositions and the new type's keys are saved.
        _forceNextPlexPosition = true;
        BrainSettings.ContentViewMode = _viewMode;
        BrainSettings.PlexSize = _plexPositionPercent;
        BrainSettings.NavLocation = _navLocationSetting;
        BrainSettings.ReversePlexContent = _plexFlip;
        _viewModeDirty = true;
        _plexPositionDirty = true;
        _navLocationDirty = true;
        _plexFlipDirty = true;
        NotifyNavigationCommandsChanged();

        _panelStateDebouncer.AddWork("persist", true);
        MaybeAdjustPlexLayout();
        InitPlexSplitter();
        
        InvokeAsync(StateHasChanged);
    }
    

    /// <summary>
    /// Sets the tools panel visibility and triggers state updates.
    /// </summary>
    public void SetToolsPanelHidden(bool hidden)
    {
        if (_toolsPanelHidden == hidden) return;

        _toolsPanelHidden = hidden;
        // Showing the panel clears the width-based hide flag, so ToolsSplitterMaximizedPane stops
        // treating it as collapsed.
        if (!hidden) _wasToolsPanelHiddenByWidth = false;
        VulcanInteractionManager.CommandStatusHub.NotifyStatusChanged("View.ToggleSidebar");
        // The event fires only on a real change, after the field and the command status are
        // updated.
        ToolsPanelHiddenChanged?.Invoke(this, hidden);
        _panelStateDebouncer.AddWork("persist", true);
        InvokeAsync(StateHasChanged);
    }

    public void SetAiChatDisplayMode(WelreLio.Core.Model.AiChatDisplayMode mode)
    {
        if (_aiChatDisplayMode == mode) return;
        _aiChatDisplayMode = mode;
        // Sidebar mode opens the tools panel on AI chat; any other mode hides the tools panel.
        if (mode == WelreLio.Core.Model.AiChatDisplayMode.Sidebar)
            SetToolsPanel(WelreLio.Core.Model.ToolsPanelType.AiChat);
        else
            SetToolsPanelHidden(true);
        InvokeAsync(StateHasChanged);
    }


    /// <summary>
    /// Raised by SetToolsPanelHidden with the new hidden value.
    /// </summary>
    public event EventHandler<bool> ToolsPanelHiddenChanged;
    public event EventHandler AiChatHideRequested;

    /// <summary>
    /// Requests the AI chat panel to hide by raising the AiChatHideRequested event.
    /// </summary>
    public void RequestHideAiChat()
    {
        AiChatHideRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Sets the cards detail level.
    /// Triggers cascading state change and re-renders.
    /// </summary>
    public void SetCardsDetailLevel(CardsDetailLevel level)
    {
        // Unlike panel changes, card detail level is not queued for saving; it only updates
        // commands and raises CascadingStateChange for dependent components.
        if (_cardsDetailLevel == level) return;
        _cardsDetailLevel = level;
        NotifyCardsDetailLevelCommandsChanged();
        CascadingStateChange?.Invoke(this, EventArgs.Empty);
        InvokeAsync(StateHasChanged);
    }

    public void SetCardsViewMode(VulcanShared.Model.CardsViewMode mode)
    {
        // Same pattern as SetCardsDetailLevel: equal values return early, and no save is queued.
        if (_cardsViewMode == mode) return;
        _cardsViewMode = mode;
        NotifyCardsViewModeCommandsChanged();
        CascadingStateChange?.Invoke(this, EventArgs.Empty);
        InvokeAsync(StateHasChanged);
    }

    private void InitializePanelState()
    {
        var settings = BrainSettings;
        
        // Init local panel state from BrainSettings
        _toolsPanelType = settings.ToolsPanelType;
        // The navigation type is read before the cache is filled, since it selects which cached
        // entry becomes the live layout.
        _navigationType = settings.NavigationType;
        _toolsPanelHidden = settings.ToolsPanelHidden;
        // Set here from the general setting, then replaced below when the current type's cache or
        // default entry is found.
        _plexFlip = settings.ReversePlexContent;
        _toolsPanelPositionPercent = settings.ToolsPanelPosition;

        // Initialize per-NavigationType state cache from current settings
        _navigationTypeSettingsCache[NavigationType.Tree] = (
            settings.TreeContentViewMode,
            settings.TreePlexSize,
            settings.TreeNavLocation,
            settings.TreeReversePlexContent
        );
        // Only Tree, Canvas, Plex and Cards are loaded from settings; Lens relies on
        // _navigationTypeDefaults.
        _navigationTypeSettingsCache[NavigationType.Canvas] = (
            settings.CanvasContentViewMode,
            settings.CanvasPlexSize,
            settings.CanvasNavLocation,
            settings.CanvasReversePlexContent
        );
        _navigationTypeSettingsCache[NavigationType.Plex] = (
            settings.PlexContentViewMode,
            settings.PlexPlexSize,
            settings.PlexNavLocation,
            settings.PlexReversePlexContent
        );
        _navigationTypeSettingsCache[NavigationType.Cards] = (
            settings.CardsContentViewMode,
            settings.CardsPlexSize,
            settings.CardsNavLocation,
            settings.CardsReversePlexContent
        );

        // Load current NavigationType-specific settings from cache or defaults
        if (_navigationTypeSettingsCache.TryGetValue(_navigationType, out var cachedSettings))
        {
            _viewMode = cachedSettings.Item1;
            _plexPositionPercent = cachedSettings.Item2;
            _navLocationSetting = cachedSettings.Item3;
            _plexFlip = cachedSettings.Item4;
        }
        else if (_navigationTypeDefaults.TryGetValue(_navigationType, out var defaults))
        {
            _viewMode = defaults.Item1;
            _plexPositionPercent = defaults.Item2;
            _navLocationSetting = defaults.Item3;
            _plexFlip = defaults.Item4;
        }

        // From here the getters switch from BrainSettings to the local fields, so every field must
        // already be loaded.
        _isUiStateInitialized = true;

        // Reset dirty flags and update tracking since we just loaded from settings
        _plexPositionDirty = false;
        _plexFlipDirty = false;
        _toolsPanelPositionDirty = false;
        _viewModeDirty = false;
        _navLocationDirty = false;
    }
}
