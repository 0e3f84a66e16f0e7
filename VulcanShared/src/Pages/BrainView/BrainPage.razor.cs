using WelreLio.Core.Model;
using Keza.View;
using Microsoft.AspNetCore.Components;
using VulcanShared.Controls.Dialogs;
using Keza;
using VulcanShared.Model;
using WelreLio.Core;
using WelreLio;
using VulcanShared.Models;
using VulcanShared.Services;
using WelreLio.Client;
using Newtonsoft.Json;
using WelreLio.Client.Model;
using WelreLio.Client.ShadowPlex;
using WelreLio.Client.Attachments;
using WelreLio.Client.Attachments.BrainTour;
using System.Diagnostics;
using System.Runtime;
using VulcanShared.Controls;
using Venus;
using WelreLio.Sys;
using Keza.Model;
using System.Runtime.InteropServices;
using System.Text.Json;
using HtmlAgilityPack;
using System.Net.Http;
using Microsoft.AspNetCore.Components.Forms;
using System.Security.Cryptography;
using Venus.Controls;
using Microsoft.JSInterop;
using static Venus.Controls.Splitter;
using IWindowStateService = VulcanShared.Services.IWindowStateService;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
{
    ContentArea? contentArea;
    /// <summary>
    /// The error flag and the shown flag are kept apart so a load error can be recorded before it
    /// is displayed, and displayed once.
    /// </summary>
    bool _loadErrorEncountered = false;
    bool _loadErrorShown = false;
    /// <summary>
    /// Set on dispose so late timer ticks or async callbacks can see the page is gone.
    /// </summary>
    bool _isDisposed = false;
    PageContainer _pageContainer;

    System.Threading.Timer? _motdRefreshTimer;

    ToolbarSection _toolbarSection = default!;

    BrainSettings? _activeBrainSettings;
    BrainSettings? _lastTabBrainSettings;
    

    ThoughtListMenuControl _tagsMenu = default!;

    BrainToolsPanel _brainToolsPanel = default!;

    // Optional services, looked up on the first render (no registration here has them).
    private ICircuitMessageBus? _circuitMessageBus { get; set; }

    private ICircuitContext? _circuitContext { get; set; }

    ElementReference _plexContainerReference;

    private DotNetObjectReference<BrainPage>? _objRef;
    private NavLocation? _lastNavLocation = null;
    private bool _lastIsEditing = false;

    int topToolbarHeight = 0;

    bool _isNewNotePage = false;
    bool _isBrainBoxPage = false;

    private BrainPageSplashScreen _brainsListSplashScreen = default!;

    /// <summary>
    /// The tab-loading and toggling flags guard against a new load or edit-mode switch starting
    /// while one is already in progress.
    /// </summary>
    bool _isTabLoading = false;
    /// <summary>
    /// Starts true and marks the first load of a brain, which can be handled differently from later
    /// tab changes.
    /// </summary>
    bool _isInitialLoadOfBrain = true;
    bool _isTogglingEditMode = false;
    private bool _plexFlip = false;
    /// <summary>Set before AdjustPlex in SelectAndOpenHomeIfNone so the plex animates to center even when preserve-scroll is on.</summary>
    private bool _forceNextPlexPosition = false;

    /// <summary>Default utility panel height percentage.</summary>
    private const double DEFAULT_TOOLS_PANEL_POSITION_PERCENT = 80.0;
    /// <summary>
    /// Each dirty flag below records a change to one part of the page UI state, so only that part
    /// needs saving.
    /// </summary>
    private bool _isUiStateInitialized = false;
    private bool _plexPositionDirty = false;
    private bool _plexFlipDirty = false;
    private bool _toolsPanelPositionDirty = false;
    private bool _viewModeDirty = false;
    private bool _navLocationDirty = false;

    private SplitterOrientation _effectiveNavOrientation = SplitterOrientation.Horizontal;
    /// <summary>
    /// PLEX region width for horizontal Tools|PLEX split: tools floating panel is 530px, PLEX is 640px.
    /// </summary>
    private const int ToolsSplitterPlexMinPx = 640;
    /// <summary>
    /// Minimum width of the tools panel in a horizontal Tools|PLEX split; with
    /// ToolsSplitterPlexMinPx it makes up the drawer threshold.
    /// </summary>
    private const int ToolsSplitterPanelMinPx = 530;
    /// <summary>Width at which tools panel switches from floating (inline) to drawer.</summary>
    private const int ToolsPanelDrawerThresholdPx = 1170; // 640 + 530
    /// <summary>
    /// Begins with no panel; whether an open panel floats inline or shows as a drawer depends on
    /// ToolsPanelDrawerThresholdPx.
    /// </summary>
    private ToolsPanelType _toolsPanelType = ToolsPanelType.None;
    /// <summary>
    /// The tools panel starts out hidden until page state says otherwise.
    /// </summary>
    private bool _toolsPanelHidden = true;
    private AiChatDisplayMode _aiChatDisplayMode = AiChatDisplayMode.Sidebar;
    private CardsViewMode _cardsViewMode = CardsViewMode.Modified;

    private Debouncer<bool>? _panelStateDebouncer;

    /// <summary>
    /// Caches phrase recognition results keyed by phrase text, so the same phrase is not sent
    /// through recognition again.
    /// </summary>
    private SimpleCache<string, Tuple<Keza.TextRecognizer.PhraseStatus, object?>>? _phraseCache; // created by GetPhraseCache

    // _isPresentationMode is declared in BrainPage.Layout.razor.cs (one copy is built)

    /// <summary>When navigation becomes ready and Plex was not ready, set to true and focus in OnAfterRenderAsync.</summary>
    private bool _pendingFocusPlexContainer = false;

    /// <summary>Batch reminders refresh for multi-select; flushed once after pointer/key up.</summary>
    private bool _pendingRemindersCheck = false;

    private IWindowStateService? _windowStateService;

    // State for presentation mode search popover (same as normal BrainToolsPanel)
    private Venus.Controls.Popover? _presentationSearchPopover;
    private VulcanShared.Controls.Dialogs.ThoughtSelector? _presentationSearchSelector;

    /// <summary>
    /// Lets a pending content area refresh be cancelled when a newer one replaces it.
    /// </summary>
    CancellationTokenSource? _refreshContentAreaCts;

    private bool _isPreviewingAttachment = false;
    /// <summary>
    /// The preview fields hold only the current preview; which ones are filled depends on the kind
    /// of item being previewed.
    /// </summary>
    private Attachment? _previewedAttachment = null; // for pdf
    private string? _previewedUrl = null; // for svg
    private string? _previewedTextContent = null;
    private string _previewedTextName = "note";
    /// <summary>
    /// Guid.Empty marks that no text note preview is open.
    /// </summary>
    private Guid _previewedTextNoteEntityId = Guid.Empty;
    /// <summary>Whether the previewed note belongs to a thought or a link.</summary>
    private Attachment.EntityType _previewedTextEntityType = Attachment.EntityType.Thought;
    private Guid _previewedTextAttachmentId = Guid.Empty;

    private Thought? _typeThought;
    /// <summary>
    /// Guid.Empty marks that no thought is selected.
    /// </summary>
    Guid _thoughtId = Guid.Empty;

    ContentEntityContext? _contentEntityContext;

    private BrainContext? _brainContext = null;
    /// <summary>
    /// Each of these four flags marks a different reason welrelio could not be opened, so the page
    /// can show a specific message.
    /// </summary>
    private bool _accessDenied = false;
    private bool _invalidBrainId = false;
    private bool _brainUnavailable = false;
    private bool _sharedThoughtNotSynced = false;

    long _totalObjectsToIndex = 0;

    private NavState? _navState;

    private VulcanWanderer? _vulcanWanderer;

    private Stopwatch loadStopwatch = new Stopwatch();

    /// <summary>
    /// Null until an edit mode has been seen.
    /// </summary>
    private EditorMode? _latestEditMode = null;

    /// <summary>
    /// These pending flags fold repeated resize or selection requests into a single update.
    /// </summary>
    private bool _isEnsureResizePending = false;
    private bool _isSelectionPlexUpdatePending = false;

    private BrainTourAttachment? _tour;
    /// <summary>
    /// Holds the touring state from the last check so starting and ending a tour can be detected.
    /// </summary>
    private bool _lastIsTouring = false;

    /// <summary>
    /// Folds several cascading state changes into a single notification.
    /// </summary>
    private bool _isCascadingStateChangedPending = false;

    /// <summary>
    /// Tracks whether the tools panel is currently hidden due to width constraints.
    /// Prevents re-showing when user explicitly closes the panel.
    /// </summary>
    private bool _wasToolsPanelHiddenByWidth = false;
}
