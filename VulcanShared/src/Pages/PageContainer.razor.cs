/*
 * Hosts one page inside the application shell. It renders the toolbar section and the page
 * fragment, then left, right and top drawers, a compact-mode search sheet and a set of overlay
 * dialogs, and exposes public Show* methods that other code calls to open those dialogs and
 * drawers. Initialize registers the container with PageContainerLocator and subscribes to
 * navigation, container-activation, window-resize, alert and (on IsDeku) account-status events,
 * and Dispose removes each of them again. The layout switches between desktop and compact modes by
 * viewport width. Resize handling and the render pass share _willRenderDesktopUI and
 * _renderedDesktopUI so that a mode change causes one re-render and one TabModeChanged
 * notification. Search and link requests store pending values that AfterTopDrawerShownHandler
 * applies to the search input once the drawer or sheet has opened, and the right drawer's slider
 * writes either the note editor's text scale or the brain's Plex font settings.
 */
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Diagnostics;
using System.Globalization;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Helpers;
using Venus.Services;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Controls.Dialogs.Settings;
using VulcanShared.Controls.Toolbars;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using Sys = WelreLio.Sys;

namespace VulcanShared.Pages;
/// <summary>
/// This is the main page of the app.
/// </summary>
public class PageContainer : VenusComponentBase, IDisposable
{
    #region injections
    /// <summary>
    /// Toolbar content cascaded from an ancestor. BuildRenderTree places it at the top of the
    /// toolbar section in both the desktop and the compact layout, ahead of ToolbarFragment or the
    /// default toolbar.
    /// </summary>
    [CascadingParameter]
    public RenderFragment DekuMainToolbar { get; set; }

    [CascadingParameter]
    public IInteractionContext InteractionContext { get; set; }

    /// <summary>
    /// Handed to InteractionManager.Initialize during Initialize. GetDrawerMenuData also tests
    /// whether it is a BrainsListPage to pick the left drawer menu when no brain is open.
    /// </summary>
    [CascadingParameter]
    public IPageContext PageContext { get; set; }
    [Parameter]
    public RenderFragment PageFragment { get; set; }
    /// <summary>
    /// When set, it replaces DefaultToolbar (desktop) or DefaultToolbarCompact (compact). When
    /// null, the matching default toolbar renders, which is also the condition IsShowingMainToolbar
    /// reports.
    /// </summary>
    [Parameter]
    public RenderFragment ToolbarFragment { get; set; }

    [Parameter]
    public RenderFragment LeftPanelFragment { get; set; }

    [Parameter]
    public RenderFragment RightPanelFragment { get; set; }

    /// <summary>
    /// True renders PageFragment directly inside the scrolling container. False wraps it in a
    /// centred, max-width, padded div whose classes come from divRootClass in BuildRenderTree.
    /// </summary>
    [Parameter]
    public bool MaximizePage { get; set; }

    /// <summary>
    /// When true, no PageTitle component is emitted, so this container leaves the document title to
    /// whatever else sets it.
    /// </summary>
    [Parameter]
    public bool DoNotSetPageTitle { get; set; }

    /// <summary>
    /// Forwarded to the BrainsListMenuButton in the left drawer, which only renders on IsDeku
    /// builds. On other builds nothing shown here invokes this callback.
    /// </summary>
    [Parameter]
    public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    /// <summary>
    /// Static, so it is shared by every container in the process. When it is true during
    /// Initialize, the container runs PerformLogin and clears it, so only the first container
    /// initialized afterwards acts on the request.
    /// </summary>
    public static bool IsLoginPending { get; set; }

    /// <summary>
    /// Set as the last step of Initialize. OnAfterRenderAsync waits for it before marking the
    /// container ready.
    /// </summary>
    private bool IsInitialized { get; set; }

    /// <summary>
    /// Flips to true on the first OnAfterRenderAsync after initialization. That same step calls
    /// PageContainerLocator.OnReady, so the locator is notified once per instance.
    /// </summary>
    public bool IsReady { get; set; }

    /// <summary>
    /// The layout mode is chosen from the session's viewport width alone. For example, a width of
    /// 1024 gives desktop, 480 gives compact, and 0 (not yet measured) gives desktop. The value is
    /// re-read on every access, so it can change between two reads inside the same render.
    /// </summary>
    public bool ShouldRenderDesktopUI
    {
        get
        {
            // If viewport hasn't been detected yet (0), default to desktop to avoid mobile flash
            // VenusProbe will update this shortly with the actual value
            var width = VenusSession.Width;
            return (width >= 640 || width == 0);
        }
    }

    /// <summary>
    /// Created lazily in Initialize with the injected IJSRuntime. Only UpdateCurrentWindowTheme
    /// uses it, to store or remove the window theme key.
    /// </summary>
    public LocalStorage LocalStorage { get; private set; }

    [Inject]
    private IUrlOpener UrlOpener { get; set; } = default!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private BrainTabEventBus BrainTabEventBus { get; set; } = default!;

    [Inject]
    private TabState TabState { get; set; } = default!;

    [Inject]
    private BrainProvider BrainProvider { get; set; } = default!;

    [Inject]
    private IClientLogic ClientLogic { get; set; } = default!;

    [Inject]
    private IAppStateManager AppStateManager { get; set; } = default!;

    [Inject]
    private IUserManager UserManager { get; set; } = default!;

    [Inject]
    private NotificationManager NotificationManager { get; set; } = default!;

    [Inject]
    private VulcanJS VulcanJS { get; set; } = default!;

    [Inject]
    private IAllowProProvider AllowProProvider { get; set; } = default!;

    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = default!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = default!;

    [Inject]
    private IDependencyResolver DependencyResolver { get; set; } = default!;

    [Inject]
    private VenusJS VenusJS { get; set; } = default!;

    [Inject]
    private BrainIconManager BrainIconManager { get; set; } = default!;
    [Inject]
    private BrainPageLocator BrainPageLocator { get; set; } = default!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = default!;

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Gets or sets the localizer.
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; } = default!;

    /// <summary>
    /// Identifies this container to NotificationManager for alert routing. Initialize keeps an id
    /// that is already set and generates a new Guid only when it is still empty.
    /// </summary>
    [Parameter]
    public Guid AlertClientId { get; set; }

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = default!;

    /// <summary>
    /// Cascaded by the name DekuContainerId. HandleContainerActivated compares activation events
    /// against it, so a container without that cascade keeps Guid.Empty and only reacts to an
    /// activation for Guid.Empty.
    /// </summary>
    [CascadingParameter(Name = "DekuContainerId")]
    public Guid ParentContainerId { get; set; } = Guid.Empty;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;


    [Inject]
    private VenusSession VenusSession { get; set; } = default!;

    /// <summary>
    /// This is set to true on mobile devices where we want to keep the page fragment container overflow
    /// as visible so the user can zoom in and see a native select input or other popup content.
    /// </summary>
    [Parameter]
    public bool AllowPageFragmentContainerOverflow { get; set; } = true;
    #endregion

    /// <summary>
    /// One logger shared by all instances. It records the release-notes decision and the
    /// pro-upgrade requests.
    /// </summary>
    private static readonly Sys.Logging.ILogger logger = Sys.Logging.LogManager.GetLogger("VulcanShared.Pages.PageContainer");

    /// <summary>
    /// Static, so the release notes dialog is scheduled at most once per process, even if several
    /// containers render or a container is recreated.
    /// </summary>
    private static bool _hasShownReleaseNotesThisSession;

    /// <summary>
    /// Created only when the release notes dialog is scheduled. Dispose cancels it so that a
    /// pending delayed show ends quietly instead of touching a disposed dialog.
    /// </summary>
    private CancellationTokenSource? _releaseNotesCts;

    /// <summary>
    /// Captured from the SearchOutputControl rendered inside BuildSearchOrCreateBody.
    /// CreateThoughtButtonClickedAsync calls into it, and it stays null until the search sheet
    /// content has rendered.
    /// </summary>
    private SearchOutputControl _topDrawerSearchOutputControl;

    /// <summary>
    /// Captured from the BrainSidebar in the left drawer, which only exists while a brain is open.
    /// Callers therefore check it for null before selecting or closing tabs.
    /// </summary>
    private BrainSidebar _brainSidebar;

    /// <summary>
    /// Replaced wholesale whenever pins are reloaded (opening the pins drawer or toggling a pin).
    /// It starts empty, so the pins list shows nothing until the first reload.
    /// </summary>
    private List<Thought> _pinsList = new List<Thought>();

    /// <summary>
    /// Bound to the pins filter input and reset to empty each time the top drawer is opened, so a
    /// previous filter never carries over.
    /// </summary>
    private string _filterPinsQueryText = "";

    /// <summary>
    /// Value shown on the right drawer's text-size slider. It holds either the note editor's text
    /// scale or the brain's Plex font scale, depending on _drawerTextSizeIsNoteMode.
    /// </summary>
    private int _drawerTextSizePercent;

    /// <summary>
    /// True when the slider drives the note editor, which is the case when the interaction context
    /// is not showing navigation. GetDrawerCustomRenderFragment recomputes it every time the
    /// fragment is requested.
    /// </summary>
    private bool _drawerTextSizeIsNoteMode;

    /// <summary>
    /// Created on the first Plex-mode slider input and disposed in Dispose. It spaces out
    /// brain-setting writes while the slider is dragged.
    /// </summary>
    private Debouncer<int>? _drawerPlexTextSizeDebouncer;

    /// <summary>
    /// Reads whatever control the locator currently holds, rather than a stored field. The value
    /// therefore follows the search input that was most recently registered with
    /// _searchInputLocator.
    /// </summary>
    private VulcanShared.Controls.SearchInputControl SearchInputControl => _searchInputLocator.Current;

    public VulcanShared.Controls.SearchOutputControl TopDrawerSearchOutputControl => _topDrawerSearchOutputControl;

    /// <summary>
    /// Case-insensitive substring filter over the pins. For example, the query "pro" keeps "Project
    /// plan" and "Improve", while an empty or null query returns the _pinsList instance itself
    /// without copying.
    /// </summary>
    private List<Thought> FilteredPinsList
    {
        get
        {
            if (!string.IsNullOrEmpty(_filterPinsQueryText))
            {
                 return _pinsList.Where(t => t.Name.Contains(_filterPinsQueryText, StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
            else
            {
                return _pinsList;
            }
        }
    }

    /// <summary>
    /// Shared with the drawer's search input through a fixed CascadingValue in
    /// SearchOrCreateContent. Actions queued through PerformActionAfterInitialization are handed to
    /// this locator to run against that input.
    /// </summary>
    private SearchInputLocator _searchInputLocator = new SearchInputLocator();


    /// <summary>
    /// Captured from the VenusProbe rendered first in BuildRenderTree. UpdateCurrentWindowTheme
    /// queries it after the theme changes.
    /// </summary>
    private Venus.Controls.VenusProbe _venusProbe = default!;

	/// <summary>
	/// When true, BuildRenderTree renders only the license-exceeded screen and returns early.
	/// AccountStatusChangedHandler sets it from account status events.
	/// </summary>
	public bool IsExceedingLicense { get; private set; }
	/// <summary>
	/// Starts at DateTime.MinValue, so the first license check after render always passes. After
	/// that it limits the license alert to one per second of UTC time.
	/// </summary>
	private DateTime _lastLicenseAlertTime = DateTime.MinValue;

	/// <summary>
	/// Resolved with GetService, which returns null when the service is not registered.
	/// UpdateCurrentWindowTheme therefore only publishes when the bus is present.
	/// </summary>
	private ICircuitMessageBus _circuitMessageBus;
	private ICircuitContext _circuitContext;

    // Brain sidebar contains the pins, find in brain, outline (etc.) panels
    private string? _initialBrainSidebarTab;

    // Needed to (generally) remove scrollbar arrows. Was showing too often on Android, so disabling
    private const string AndroidScrollbarCss = $@"
::-webkit-scrollbar {{
	width: 4px;
	height: 4px;
}}
::-webkit-scrollbar-track {{
	background: transparent;
}}
::-webkit-scrollbar-thumb {{
	background-color: rgb(var(--vapp-scrollbar-thumb));
	border-radius: 3px;
	min-height: 30px;
}}
::-webkit-scrollbar-thumb:active {{
	background-color: rgb(var(--vapp-scrollbar-thumb-hover));
}}
::-webkit-scrollbar-corner {{
	background: transparent;
}}
::-webkit-scrollbar-button {{
	display: none;
}}
";
    
    // Needed to (generally) remove scrollbar arrows. Keep the !important rules so that other settings do not override
    // In evening if using theme such as Nordic Night then a dark box strongly appears around the slightly darker scrollbar
    // as if scrollbar was outset... Good (could be understandable) reason for a flush / inset scrollbar appearance!
    private const string RegularScrollbarCss = $@"
::-webkit-scrollbar {{
    width: 21px;
}}

::-webkit-scrollbar-track {{
    box-shadow: inset 0 0 12px 12px transparent;
    border: solid 6px transparent;
}}

::-webkit-scrollbar-thumb {{
    box-shadow: inset 0 0 12px 12px rgb(var(--vapp-scrollbar-thumb));
    border: solid 6px transparent;
    border-radius: 12px;
    min-height: 30px;
}}

@@media (hover: hover) {{
    ::-webkit-scrollbar-thumb:hover {{
        box-shadow: inset 0 0 12px 12px rgb(var(--vapp-scrollbar-thumb-hover));
    }}
}}

::-webkit-scrollbar-corner {{
    border-left: 1px solid rgba(187,187,187,0);
    border-top: 1px solid rgba(187,187,187,0);
}}

.dark ::-webkit-scrollbar-corner {{
    border-left: 1px solid rgba(187,187,187,0);
    border-top: 1px solid rgba(187,187,187,0);
}}

::-webkit-scrollbar-button {{
    display: none;
}}
";

    // Inline SVG icons use width/height attributes (14/20) and are constrained by context (e.g., justify-around,
    // specific container sizes). In narrow columns like the hierarchy panel's Tags/Types tabs, icons can overflow
    // the column width because justify-around distributes space proportionally, not equally per column.
    // This CSS ensures icons can shrink with their containers when needed (accessible). Available to all pages.
    public const string ThtIconCss = @"
.tht-icon {
    width: var(--tht-icon-size, 14px);
    height: var(--tht-icon-size, 14px);
    object-fit: cover;
}
@media (min-width: 640px) {
    .tht-icon {
        width: var(--tht-icon-size-sm, 20px);
        height: var(--tht-icon-size-sm, 20px);
    }
}
";

    /// <summary>
    /// The _isLinking* flags record which link relation the search input is linking with.
    /// HandleIsLinkingItemClicked keeps at most one of them true, and ShowTopDrawerAsync clears all
    /// three.
    /// </summary>
    private ThoughtListMenuControl _pinsMenu;
    private ElementReference _filterPinsInput;
    private Venus.Controls.Drawer _leftDrawer;
    private Venus.Controls.Drawer _rightDrawer;
    private Venus.Controls.Drawer _topDrawer;
    private SearchSheet _searchSheet;
    private DrawerContents _drawerContents;
    private bool _isLinkingChild;
    private bool _isLinkingJump;
    private bool _isLinkingParent;

    #region speed tweaks
    /// <summary>
    /// Issue: FindInPageDialog, renderedUI, etc... causes blazor error when brain is not fully loaded
    ///		No idea why. So added demand vars. RenderedDesktopUI is inited during shouldRender
    ///		Set to null after shouldRender next render will call shouldRenderDesktopUI set vars back to bool? after render.
    ///
    /// Something in here means that page will not render twice after page load or zoom change (brain context is stale)
    /// </summary>
    bool? _willRenderDesktopUI = null;
    /// <summary>
    /// Null until the first render. Because of that, the first assignment through RenderedDesktopUI
    /// always counts as a change and always raises TabModeChanged once.
    /// </summary>
    bool? _renderedDesktopUI = null;
    #endregion

    #region Menu Data

    /// <summary>
    /// Menu data keyed by menu prefix id. Each menu is built once per container through
    /// VulcanCommandManager and reused on every render, and Dispose disposes every cached entry.
    /// </summary>
    private Dictionary<string, Venus.MenuData> _menuDataCache = new Dictionary<string, Venus.MenuData>();

    #endregion

    /// <summary>
    /// Selects what the top drawer shows. Pins renders the pins list in the top drawer itself,
    /// while SearchOrCreate is served by the search sheet in compact mode.
    /// </summary>
    public enum DrawerContents
    {
        Pins,
        SearchOrCreate,
    }

    /// <summary>
    /// Null whenever there is no interaction context or no brain context. Brain and the drawer
    /// menus use this to decide between brain and non-brain content.
    /// </summary>
    private BrainContext? BrainContext => InteractionContext?.BrainContext;

    private ExtendedBrainInfo? Brain => BrainContext?.Brain;

    /// <summary>
    /// Not null-guarded here, so only callers that run with an interaction context, such as the
    /// note link insertion methods, read it.
    /// </summary>
    private NoteEditControl NoteEditControl => InteractionContext.NoteEditControl;

    /// <summary>
    /// Reading it gives false until the first render. Setting it to a new value stores the value
    /// and tells BrainTabEventBus whether tab mode (the compact layout) is now active, passing the
    /// inverse of the desktop flag. Repeated equal assignments raise nothing.
    /// </summary>
    private bool RenderedDesktopUI
    {
        get => _renderedDesktopUI.GetValueOrDefault();
        set
        {
            if (_renderedDesktopUI != value)
            {
                _renderedDesktopUI = value;
                BrainTabEventBus.TabModeChanged(!value);
            }
        }
    }

    /// <summary>
    /// Strips the base URI and tests the relative path. For example, a relative path of embed/abc
    /// hides the account section of the right drawer, while brains/abc shows it.
    /// </summary>
    private bool ShowAccountMenu => !NavigationManager.Uri.Substring(NavigationManager.BaseUri.Length).StartsWith("embed/");

    private bool IsShowingMainToolbar => ToolbarFragment == null;

    /// <summary>
    /// Prefers the account carried by the interaction context's client info. It falls back to the
    /// injected ClientInfo when no interaction context is cascaded.
    /// </summary>
    private WelreLio.Client.Model.Account Account => InteractionContext != null ? InteractionContext.ClientInfo.Account : ClientInfo.Account;

    /// <summary>
    /// Localized labels of the three link relations. HandleIsLinkingItemClicked compares the
    /// clicked menu id against these strings, so the menu ids must be the same localized texts.
    /// </summary>
    private string ChildThoughtString => Localizer["Thought.Child"];

    private string JumpThoughtString => Localizer["Thought.Jump"];

    private string ParentThoughtString => Localizer["Thought.Parent"];

    /// <summary>
    /// Adds half of the platform's bottom safe-area inset to a 0.5rem base, so drawer content stays
    /// clear of the device's bottom edge. The inset defaults to 0px where the variable is
    /// undefined.
    /// </summary>
    private const string DrawerBottomPaddingStyle = "padding-bottom: calc(0.5rem + var(--safe-area-inset-bottom, 0px) / 2);";

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. Each position keeps its own number
    /// across renders, and both branches of every conditional use distinct numbers, so Blazor's
    /// diff matches elements correctly. A new element needs an unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Venus.Controls.VenusProbe>(0);
        builder.AddComponentReferenceCapture(1, value => _venusProbe = (Venus.Controls.VenusProbe)value);
        builder.CloseComponent();
        builder.OpenComponent<Venus.Controls.JSModuleHelperWidget>(2);
        builder.CloseComponent();

        // Injects the platform's scrollbar CSS on every render, so the Android or regular rules
        // follow the current session.
        builder.OpenElement(3, "style");
        builder.AddContent(4, GetScrollbarCss(VenusSession));
        builder.AddMarkupContent(5, ";");
        builder.CloseElement();

        if (!DoNotSetPageTitle)
        {
            builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(6);
            builder.AddComponentParameter(7, "ChildContent", new RenderFragment(titleBuilder => titleBuilder.AddContent(0, PageTitle)));
            builder.CloseComponent();
        }

        // Early return: while the license is exceeded, only the logo and message render. The page
        // fragment, the drawers, the search sheet and all dialogs are left out of the tree.
        if (IsExceedingLicense)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex flex-col items-center justify-center h-screen");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "text-center");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex justify-center");
            builder.OpenComponent<WelreLioLogo>(14);
            builder.AddComponentParameter(15, "ShowFullLogoOnNarrowScreens", true);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "mt-4");
            builder.AddContent(18, Localizer["UserAlert.LicenseExceeded"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Records the mode actually being rendered, which may raise TabModeChanged. It then clears
        // the pending target set by WindowResizedHandlerAsync so that the next resize is evaluated
        // fresh.
        RenderedDesktopUI = ShouldRenderDesktopUI;
        _willRenderDesktopUI = null;

        // Computed before the layout is built and only applied when MaximizePage is false. The sm
        // and lg classes widen the padding as the viewport grows.
        var divRootClass = MaximizePage ? "" : "mx-auto p-4 sm:max-w-7xl sm:px-6 sm:py-8 lg:px-8";

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "id", "page-container");
        builder.AddAttribute(21, "class", "flex flex-col h-[100dvh]");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "id", "toolbar-section");
        builder.AddAttribute(24, "class", "w-full flex flex-col");
        // Both branches render DekuMainToolbar and ToolbarFragment at different sequence numbers.
        // Switching modes therefore recreates those nodes instead of reusing them.
        if (ShouldRenderDesktopUI)
        {
            builder.AddContent(25, DekuMainToolbar);

            if (ToolbarFragment != null)
            {
                builder.AddContent(26, ToolbarFragment);
            }
            else
            {
                builder.OpenComponent<DefaultToolbar>(27);
                builder.CloseComponent();
            }
        }
        else
        {
            builder.AddContent(28, DekuMainToolbar);

            if (ToolbarFragment != null)
            {
                builder.AddContent(29, ToolbarFragment);
            }
            else
            {
                builder.OpenComponent<DefaultToolbarCompact>(30);
                builder.CloseComponent();
            }

            // The open-in-app banner only appears in the compact layout.
            builder.OpenComponent<OpenInAppBanner>(31);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "id", "page-fragment-container");
        // Overflow scrolling is added only when AllowPageFragmentContainerOverflow is true. With
        // it false, the container's class list ends with the background class and nothing else.
        builder.AddAttribute(34, "class", "flex-1 bg-vapp-surface-2 " + (AllowPageFragmentContainerOverflow ? "overflow-y-auto" : ""));
        // Pads the bottom by the on-screen keyboard height, which defaults to 0px, so content can
        // scroll above the keyboard.
        builder.AddAttribute(35, "style", "padding-bottom: var(--keyboard-height, 0px)");
        if (MaximizePage)
        {
            builder.AddContent(36, PageFragment);
        }
        else
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", divRootClass);
            builder.AddContent(39, PageFragment);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // Side-sheet / left drawer.
        builder.OpenComponent<Venus.Controls.Drawer>(40);
        builder.AddComponentParameter(41, "DrawerPosition", Venus.Controls.Drawer.Position.Left);
        // With a brain open, the left drawer widens to the larger of 75% of the viewport or 320px.
        // Without a brain it stays at 320px, which is enough for the logo and menu.
        builder.AddComponentParameter(42, "SideDrawerWidth", Brain != null ? "max(75vw, 320px)" : "320px");
        builder.AddComponentParameter(43, "ChildContent", new RenderFragment(BuildLeftDrawerContent));
        builder.AddComponentReferenceCapture(44, value => _leftDrawer = (Venus.Controls.Drawer)value);
        builder.CloseComponent();

        // Info sheet / right drawer.
        builder.OpenComponent<Venus.Controls.Drawer>(45);
        builder.AddComponentParameter(46, "DrawerPosition", Venus.Controls.Drawer.Position.Right);
        builder.AddComponentParameter(47, "SideDrawerWidth", "320px");
        builder.AddComponentParameter(48, "ChildContent", new RenderFragment(BuildRightDrawerContent));
        builder.AddComponentReferenceCapture(49, value => _rightDrawer = (Venus.Controls.Drawer)value);
        builder.CloseComponent();

        // Top drawer.
        builder.OpenComponent<Venus.Controls.Drawer>(50);
        builder.AddComponentParameter(51, "DrawerPosition", Venus.Controls.Drawer.Position.Top);
        // The same two handlers are also passed to the compact search sheet. Shown and dismissed
        // behaviour is therefore shared between the top drawer and the sheet.
        builder.AddComponentParameter(52, "OnAfterDrawerShown", new Action(AfterTopDrawerShownHandler));
        builder.AddComponentParameter(53, "OnBackgroundOverlayClicked", new Action(OnTopDrawerBackgroundOverlayClicked));
        builder.AddComponentParameter(54, "ChildContent", new RenderFragment(BuildTopDrawerContent));
        builder.AddComponentReferenceCapture(55, value => _topDrawer = (Venus.Controls.Drawer)value);
        builder.CloseComponent();

        // The search sheet exists only in compact mode. ShowTopDrawerAsync and HideTopDrawerAsync
        // both check the mode before they use the captured _searchSheet.
        if (!ShouldRenderDesktopUI)
        {
            builder.OpenComponent<SearchSheet>(56);
            builder.AddComponentParameter(57, "OnAfterShown", EventCallback.Factory.Create(this, AfterTopDrawerShownHandler));
            builder.AddComponentParameter(58, "OnHidden", EventCallback.Factory.Create(this, OnTopDrawerBackgroundOverlayClicked));
            builder.AddComponentParameter(59, "ChildContent", SearchOrCreateContent);
            builder.AddComponentReferenceCapture(60, value => _searchSheet = (SearchSheet)value);
            builder.CloseComponent();
        }

        // Overlay components
        builder.OpenComponent<Venus.Controls.Dialogs.AlertAndStatusDialog>(61);
        // The alert dialog reference is stored on the session, which is how
        // VenusSession.DisplayAlert calls elsewhere in this class reach a dialog.
        builder.AddComponentReferenceCapture(62, value => VenusSession.AlertAndStatusDialog = (Venus.Controls.Dialogs.AlertAndStatusDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<SettingsDialog>(63);
        // Passing StateHasChanged lets the settings dialog ask this container to re-render after a
        // setting changes.
        builder.AddComponentParameter(64, "RefreshPageCallback", new Action(StateHasChanged));
        builder.AddComponentReferenceCapture(65, value => _settingsDialog = (SettingsDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<AboutDialog>(66);
        builder.AddComponentReferenceCapture(67, value => _aboutDialog = (AboutDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<PurchaseDialog>(68);
        builder.AddComponentReferenceCapture(69, value => _purchaseDialog = (PurchaseDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<ColorThemesDialog>(70);
        builder.AddComponentReferenceCapture(71, value => _colorThemesDialog = (ColorThemesDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<SessionsDialog>(72);
        builder.AddComponentReferenceCapture(73, value => _sessionsDialog = (SessionsDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<ImportUsersDialog>(74);
        builder.AddComponentReferenceCapture(75, value => _importUsersDialog = (ImportUsersDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<BrainFindAndReplaceDialog>(76);
        builder.AddComponentReferenceCapture(77, value => _brainFindAndReplaceDialog = (BrainFindAndReplaceDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<NotificationsDialog>(78);
        builder.AddComponentReferenceCapture(79, value => _notificationsDialog = (NotificationsDialog)value);
        builder.CloseComponent();

        // Scoped to this tab through TabState.TabId, so notification popups are tied to the tab
        // that owns this container.
        builder.OpenComponent<NotificationsPopupControl>(80);
        builder.AddComponentParameter(81, "ClientInfo", ClientInfo);
        builder.AddComponentParameter(82, "OwnerId", TabState.TabId);
        builder.CloseComponent();

        builder.OpenComponent<ReleaseNotesDialog>(83);
        builder.AddComponentReferenceCapture(84, value => _releaseNotesDialog = (ReleaseNotesDialog)value);
        builder.CloseComponent();
    }

    private void BuildLeftDrawerContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // On IsDekuMacOs the top padding is larger (pt-6 instead of pt-2).
        builder.AddAttribute(1, "class", "flex flex-col h-full gap-2 " + (BackendPlatformInfo.IsDekuMacOs ? "pt-6" : "pt-2") + " pb-2");
        builder.AddAttribute(2, "style", DrawerBottomPaddingStyle);

        // With a brain open, the drawer shows the brain header and the BrainSidebar. Otherwise it
        // shows the logo and a menu from GetDrawerMenuData, which picks the brains-list or default
        // menu.
        if (Brain != null)
        {
            // Brain is open
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex-shrink-0 p-1");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex flex-row place-items-center gap-1");

            builder.OpenComponent<Venus.Controls.CompactButton>(7);
            builder.AddComponentParameter(8, "Label", Localizer["Button.Close"]);
            builder.AddComponentParameter(9, "ShowLabel", false);
            builder.AddComponentParameter(10, "FAIcon", "angle-left");
            builder.AddComponentParameter(11, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            builder.AddComponentParameter(12, "OnClickCallback", EventCallback.Factory.Create(this, GoToBrainsList));
            builder.CloseComponent();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "w-full truncate");
            // Only the desktop build gets a brains-list menu on welrelio icon. Other builds show
            // the icon and name without a menu.
            if (BackendPlatformInfo.IsDeku)
            {
                builder.OpenComponent<BrainsListMenuButton>(15);
                builder.AddComponentParameter(16, "CustomButtonRenderFragment", BrainIconCustomRenderFragment);
                builder.AddComponentParameter(17, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, OnNavigateToBrain));
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(18, BrainIconCustomRenderFragment);
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<BrainSidebar>(19);
            // Receives the tab chosen by ShowLeftDrawer or SelectSidebarTab. Storing it before the
            // drawer renders lets a newly created sidebar start on that tab.
            builder.AddComponentParameter(20, "InitialSelectedTab", _initialBrainSidebarTab);
            builder.AddComponentReferenceCapture(21, value => _brainSidebar = (BrainSidebar)value);
            builder.CloseComponent();
        }
        else
        {
            // No brain open (eg. Brains List)
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "mx-auto");
            builder.OpenComponent<WelreLioLogo>(24);
            builder.AddComponentParameter(25, "ShowFullLogoOnNarrowScreens", true);
            builder.AddComponentParameter(26, "ExtraClasses", "h-9");
            builder.CloseComponent();
            builder.CloseElement();

            // Clicks in this menu go to DrawerMenuItemClickedHandler, which closes the drawers for
            // every item except View.NavLocation.
            AddMenuList(builder, 27, GetDrawerMenuData(Venus.Controls.Drawer.Position.Left), DrawerMenuItemClickedHandler);
        }

        builder.CloseElement();
    }

    private void BuildRightDrawerContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The top padding depends on platform and title bar height (see
        // RightDrawerTopPaddingClass).
        builder.AddAttribute(1, "class", "flex flex-col h-full gap-2 " + RightDrawerTopPaddingClass + " pb-2");
        builder.AddAttribute(2, "style", DrawerBottomPaddingStyle);

        // Only this upper menu gets GetDrawerCustomRenderFragment, which is how the text-size
        // slider is inserted into the right drawer.
        AddMenuList(builder, 3, GetDrawerMenuData(Venus.Controls.Drawer.Position.Right), DrawerMenuItemClickedHandler, GetDrawerCustomRenderFragment);

        builder.AddMarkupContent(4, "<div class=\"flex-1\"></div>");

        // The account row is hidden for embed routes (see ShowAccountMenu). The account menu below
        // it still renders in both cases.
        if (ShowAccountMenu)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex flex-row place-items-center gap-2 px-2");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "flex-shrink-0");
            builder.OpenComponent<AccountMenu>(9);
            builder.AddComponentParameter(10, "IgnoreClick", true);
            builder.AddComponentParameter(11, "HideNotfications", true);
            builder.AddComponentParameter(12, "IsLarge", true);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "flex-grow");
            builder.AddContent(15, AccountInfoCustomRenderFragment);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The bottomMenu flag selects the account menu, which is only defined for the right
        // drawer.
        AddMenuList(builder, 16, GetDrawerMenuData(Venus.Controls.Drawer.Position.Right, true), DrawerMenuItemClickedHandler);

        builder.CloseElement();
    }

    private void BuildTopDrawerContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Only DrawerContents.Pins adds content here. For SearchOrCreate the top drawer shows just
        // the drag pill, because search is served by the sheet.
        builder.AddAttribute(1, "class", "flex flex-col h-full p-2 " + TopDrawerMarginTopClass);

        // top drawer shows pins
        if (_drawerContents == DrawerContents.Pins)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex flex-row");

            builder.OpenComponent<Venus.Controls.CompactButton>(4);
            builder.AddComponentParameter(5, "FAIcon", "close");
            builder.AddComponentParameter(6, "OnClickCallback", EventCallback.Factory.Create(this, HideTopDrawerAsync));
            builder.CloseComponent();

            builder.AddMarkupContent(7, "<div class=\"flex-1\"></div>");

            // Built the way @bind on an input compiles: value is formatted from the field, oninput
            // writes the field back through a binder, and SetUpdatesAttributeName keeps the
            // rendered value in sync. FilteredPinsList therefore refilters on every keystroke.
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
            builder.AddAttribute(10, "class", "opacity-100 max-w-40 text-input flex-shrink-0 w-40 transition-all duration-300 ease-out");
            builder.AddAttribute(11, "type", "text");
            builder.AddAttribute(12, "autocomplete", "off");
            builder.AddAttribute(13, "placeholder", Localizer["BrainToolbar.FilterPins"]);
            builder.AddAttribute(14, "value", BindConverter.FormatValue(_filterPinsQueryText));
            builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _filterPinsQueryText = value, _filterPinsQueryText));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(16, value => _filterPinsInput = value);
            builder.CloseElement();

            builder.AddMarkupContent(17, "<div class=\"flex-1\"></div><div class=\"px-4\"></div>");

            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "mt-4 overflow-y-auto");
            // The list and its extra menu render when the brain is writable or pins already exist.
            // A read-only brain with no pins shows an empty area.
            if (BrainContext.Brain.AccessContext.CanWrite || _pinsList.Count > 0)
            {
                builder.OpenComponent<ThoughtListMenu>(20);
                builder.AddComponentParameter(21, "ThoughtList", FilteredPinsList);
                builder.AddComponentParameter(22, "OnThoughtClickedAsync", new Func<Guid, Task>(HandleThoughtClickedAsync));
                builder.CloseComponent();

                // Clicks on the extra menu go to HandlePinsMenuItemClickedAsync, which reloads the
                // pins for a pin toggle and hides the drawers for anything else.
                AddMenuList(builder, 23, GetMenuData("PinsExtraMenu"), HandlePinsMenuItemClickedAsync);
            }
            builder.CloseElement();
        }

        // thin horizontal pill inside top drawer to indicate draggable/closeable
        builder.AddMarkupContent(24, "<div class=\"flex items-center justify-center\"><div class=\"w-16 h-1 mt-2 rounded-full bg-vapp-btn-active\"></div></div>");

        builder.CloseElement();
    }

    /// <summary>
    /// Shared helper for every drawer menu. The optional function lets a menu item be replaced by a
    /// custom fragment, as the right drawer's text-size slider is.
    /// </summary>
    private static void AddMenuList(RenderTreeBuilder builder, int sequence, Venus.MenuData menuData, Func<string, Task> onMenuItemClickedAsync, Func<string, RenderFragment?>? getCustomRenderFragmentFunc = null)
    {
        // Opening a region scopes the inner sequence numbers 0–6, so they never clash with the
        // caller's numbering. That is why one helper can be emitted at sequence 3, 16, 23 or 27.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Venus.Controls.Menu.MenuListControl>(0);
        builder.AddComponentParameter(1, "MenuData", menuData);
        builder.AddComponentParameter(2, "IsPopup", false);
        builder.AddComponentParameter(3, "MaxWidth", "100%");
        builder.AddComponentParameter(4, "UseAccordionStyle", true);
        builder.AddComponentParameter(5, "OnMenuItemClickedAsync", onMenuItemClickedAsync);
        if (getCustomRenderFragmentFunc != null)
        {
            builder.AddComponentParameter(6, "GetCustomRenderFragmentFunc", getCustomRenderFragmentFunc);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Built as the search sheet's child content. Cascading the locator lets the search input
    /// inside register with _searchInputLocator so this container can reach it.
    /// </summary>
    private RenderFragment SearchOrCreateContent => builder =>
    {
        builder.OpenComponent<CascadingValue<SearchInputLocator>>(0);
        builder.AddComponentParameter(1, "Value", _searchInputLocator);
        // IsFixed tells Blazor the cascaded value never changes, so descendants get it once and
        // are not re-rendered for cascade updates. The locator object itself must therefore not be
        // replaced.
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", new RenderFragment(BuildSearchOrCreateBody));
        builder.CloseComponent();
    };

    private void BuildSearchOrCreateBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-row");
        builder.AddMarkupContent(2, "<div class=\"flex-1\"></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex flex-col place-items-center w-full");
        builder.OpenComponent<SearchInputControl>(5);
        builder.AddComponentParameter(6, "InputMode", SearchInputMode.Drawer);
        builder.AddComponentParameter(7, "SearchInputId", "mobileSearchInputControl");
        builder.AddComponentParameter(8, "InsertThoughtLinkInNoteCallback", EventCallback.Factory.Create<Guid>(this, InsertThoughtLinkInNoteAsync));
        builder.AddComponentParameter(9, "UpdateThoughtLinkInNoteCallback", EventCallback.Factory.Create<Guid>(this, UpdateThoughtLinkInNoteAsync));
        builder.AddComponentParameter(10, "InsertUrlInNoteCallback", EventCallback.Factory.Create<string>(this, InsertUrlInNoteAsync));
        builder.AddComponentParameter(11, "UpdateUrlInNoteCallback", EventCallback.Factory.Create<string>(this, UpdateUrlInNoteAsync));
        // Choosing a result or pressing Escape closes the sheet or drawer. The returned task is
        // not awaited and its exceptions are logged.
        builder.AddComponentParameter(12, "OnSearchResultClicked", new Action(() => HideTopDrawerAsync().EnableExceptionLogging(nameof(PageContainer))));
        builder.AddComponentParameter(13, "OnEscapeKeyPressed", new Action(() => HideTopDrawerAsync().EnableExceptionLogging(nameof(PageContainer))));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(14, "<div class=\"flex-1\"></div>");
        builder.CloseElement();

        builder.OpenComponent<SearchOutputControl>(15);
        builder.AddComponentParameter(16, "IsInsideDrawer", true);
        // Captures the output control so CreateThoughtButtonClickedAsync can create the thought
        // through it.
        builder.AddComponentReferenceCapture(17, value => _topDrawerSearchOutputControl = (SearchOutputControl)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Registration order matters here. The locator and alert handling come first, then event
    /// subscriptions that Dispose mirrors, then InteractionManager.Initialize, which has to run
    /// before any pending login. IsInitialized is set last so OnAfterRenderAsync only reports ready
    /// for a fully set up container.
    /// </summary>
    protected override void Initialize()
	{
		// id may already be set by server prerender pass if yes this might no longer be Guid.Empty
		if (AlertClientId == Guid.Empty)
			AlertClientId = Guid.NewGuid();

        // Registers under the tab id together with the current active-tab state. Dispose removes
        // this same instance.
        PageContainerLocator.Add(this, TabState.TabId, TabState.IsActiveTab);
        NotificationManager.StartHandlingAlerts(AlertClientId, HandleAlert);

		// Keeps an existing LocalStorage instead of replacing it when Initialize runs with one
		// already set.
		LocalStorage ??= new LocalStorage(JS);

		// Both services are optional. They are null when not registered, and
		// UpdateCurrentWindowTheme checks them before publishing.
		_circuitMessageBus = ServiceProvider.GetService<ICircuitMessageBus>();
		_circuitContext = ServiceProvider.GetService<ICircuitContext>();

        // Seeds the current route before LocationChanged is subscribed. The app state starts
        // correct, and every later navigation updates it through HandleLocationChanged.
        AppStateManager.SetCurrentRoute(NavigationManager.Uri);
		NavigationManager.LocationChanged += HandleLocationChanged;
        AppStateManager.ContainerActivated += HandleContainerActivated;
        VenusSession.WindowResizedAsync += WindowResizedHandlerAsync;

        var clientUser = UserManager.GetUserById(ClientInfo.UserId);

        // Only the page context, this container and the client user are supplied. The remaining
        // arguments are passed as null.
        InteractionManager.Initialize(PageContext, null, null, this, null, null, null, null, clientUser);

        // React to account status changes (eg. license exceeded)
        if (BackendPlatformInfo.IsDeku)
        {
            // Subscribed only on IsDeku, and Dispose unsubscribes under the same condition so the
            // handler never stays attached.
            DependencyResolver.Resolve<AccountStatusUpdater>().AccountStatusChanged += AccountStatusChangedHandler;
        }

		// it has been requested to perform login but the containers were not ready (eg. offline activation)
		if (IsLoginPending)
		{
			// DO NOT CHANGE THIS
			// This is needed for offline activation to work beacuse InteractionManager.Initialize only enables HandleBrainChanged =>  BrainChanged.
			PerformLogin();

			IsLoginPending = false;
		}

		// Queues the window theme update for the next render, because the JS window setup is only
		// available after rendering.
		UpdateCurrentWindowTheme();

        IsInitialized = true;
	}

    protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// The iOS click interceptor is installed once, on first render, for IsVulcan builds with
		// an iOS user. JS interop is only possible after render, which is why this happens here
		// and not in Initialize.
		if (firstRender && BackendPlatformInfo.IsVulcan && VenusSession.IsIosUser)
		{
            await VenusJS.VenusUtilsInvokeVoidAsync("installIosSafariClickInterceptor");
		}

		if (firstRender && BackendPlatformInfo.IsDeku)
		{
			await VulcanJS.VulcanUtilsInvokeVoidAsync("startWindowScrollResetGuard", 500);
		}

		// only for vulcan can i set marketing campaign (we have a js module so we need rendering and all prerequisites are available post render)
		if (BackendPlatformInfo.IsVulcan)
		{
			// Processes the marketing campaign once per signed-in account. When the account is
			// gone, the flag is cleared so that the next sign-in processes it again.
			if (ClientInfo.Account is not null && !ClientInfo.IsMarketingCampaignProcessed)
			{
				await VulcanJS.SalesApiInvokeVoidAsync("setMarketingCampaignForUser", ClientInfo.Account.EmailAddress);
				ClientInfo.IsMarketingCampaignProcessed = true;
			}
			else if (ClientInfo.Account is null && ClientInfo.IsMarketingCampaignProcessed)
			{
				ClientInfo.IsMarketingCampaignProcessed = false;
			}
		}

		// check is exceeding license
		if (ClientInfo.IsExceedingLicense && (_lastLicenseAlertTime.AddSeconds(1) < DateTime.UtcNow))
		{
			// Runs after every render while the license is exceeded, but the one-second check on
			// _lastLicenseAlertTime allows at most one alert per second however often the page
			// re-renders.
			VenusSession.DisplayAlert(Localizer["UserAlert.LicenseExceeded"]);

            _lastLicenseAlertTime = DateTime.UtcNow;
		}

        // check whether to show whats new dialog after big features
        if (BackendPlatformInfo.IsDeku && ClientInfo.Account is not null && BackendPlatformInfo.ApplicationVersion > ClientInfo.LastVersionSeen && !_hasShownReleaseNotesThisSession)
        {
            // The previous value is kept only for the log line. LastVersionSeen is advanced before
            // the dialog is shown, so a later session does not show the same release notes again
            // even if this one ends early.
            var previousLastVersionSeen = ClientInfo.LastVersionSeen;
            // Set before the delay begins, so renders that happen during the wait cannot schedule
            // a second dialog.
            _hasShownReleaseNotesThisSession = true;
            ClientInfo.LastVersionSeen = BackendPlatformInfo.ApplicationVersion;

            logger.Info(Sys.Logging.LogMessage.Create($"Release notes: will show. ApplicationVersion={BackendPlatformInfo.ApplicationVersion}, previous LastVersionSeen={previousLastVersionSeen?.ToString() ?? "null"}, LastVersionSeen now set to={ClientInfo.LastVersionSeen}"));

            // Wait for the UI to calm down from initial sync before showing the dialog (once per app session).
            _releaseNotesCts = new CancellationTokenSource();
            var token = _releaseNotesCts.Token;

            // Runs off the renderer and waits 2.5 seconds, then switches back through InvokeAsync
            // to show the dialog. Cancellation from Dispose ends in OperationCanceledException,
            // and a CancellationTokenSource disposed in the meantime ends in
            // ObjectDisposedException. Both are swallowed, and any other exception is logged.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2500, token);
                    await InvokeAsync(ShowReleaseNotesDialog);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }).EnableExceptionLogging("PageContainer.OnAfterRenderAsync show what's new dialog");
        }

        // Happens on the first render after Initialize has finished. Later renders skip it, so
        // OnReady is raised once per instance.
        if (IsInitialized && !IsReady)
        {
            IsReady = true;
            PageContainerLocator.OnReady(this);
        }
    }

    public void ShowReleaseNotesDialog()
    {
        // Uses the dialog captured during BuildRenderTree, so it needs at least one render that
        // included the dialogs.
        _releaseNotesDialog.Show();
    }

    private void AccountStatusChangedHandler(object? sender, AccountStatusEventArgs e)
	{
		// Account status events are applied through InvokeAsync so the re-render runs on the
		// renderer's dispatcher. That re-render switches BuildRenderTree to or from the
		// license-exceeded screen.
		IsExceedingLicense = e.IsExceedingLicense;

		InvokeAsync(StateHasChanged);
	}

	public async Task CreateThoughtButtonClickedAsync(Guid sourceThoughtId, LinkRelation linkRelation)
	{
		// Creation is awaited before the drawer is hidden. Hiding is not awaited and its
		// exceptions are logged, so the caller returns as soon as the thought exists.
		await _topDrawerSearchOutputControl.CreateThoughtAsync(sourceThoughtId, linkRelation);

        HideTopDrawerAsync().EnableExceptionLogging("PageContainer.CreateThoughtButtonClickedAsync");
	}

    /// <summary>
    /// Handles the container activated event by setting the current container to this one if the event is for this one's ID.
    /// </summary>
    private void HandleContainerActivated(object? sender, Guid containerId)
    {
        // Only the container whose cascaded id matches becomes current. Every other container
        // ignores the event.
        if (containerId == ParentContainerId)
        {
            PageContainerLocator.SetCurrent(this);
        }
    }

    private async Task WindowResizedHandlerAsync(object? sender, EventArgs e)
    {
        // Acts only when the required mode differs from the one last rendered and is not already
        // the pending target. For example, after rendering desktop, a width of 500 sets the target
        // to compact; a second event at 480 before the re-render sees that target and skips.
        if (ShouldRenderDesktopUI != RenderedDesktopUI
        && (!_willRenderDesktopUI.HasValue || ShouldRenderDesktopUI != _willRenderDesktopUI.Value))
        {
            _willRenderDesktopUI = ShouldRenderDesktopUI;
            if (ShouldRenderDesktopUI)
            {
                // Entering desktop closes every drawer and the sheet. Leaving desktop instead
                // resets the toolbar's search input, when there is one, with its reset flag set to
                // true.
                HideDrawers();
            }
            else if (InteractionContext?.BrainToolbar?.SearchInputControl != null)
            {
                await InteractionContext.BrainToolbar.SearchInputControl.ResetAsync(true);
            }

            // The resize event is raised through VenusSession, so the re-render is marshalled onto
            // the renderer's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }

    private Task<string?> HandleAlert(WelreLio.Core.Alert alert)
    {
        // Turns an alert into a task that completes with the text of the button the user clicks.
        // Each action text gets a handler that stores it on the alert and completes the task.
        var buttonHandlers = new List<Func<Task>>();
        var alertTaskCompletionSource = new TaskCompletionSource<string>();

        foreach (var buttonText in alert.Actions)
        {
            buttonHandlers.Add(async () =>
            {
                alert.Result = buttonText;
                alertTaskCompletionSource.SetResult(buttonText);
            });
        }

        // Fire the alert and return the task. The alert will set the result when a button is clicked or the alert has no action buttons.
        VenusSession.DisplayAlert(alert.Message, alert.Title, alert.Actions.ToArray(), buttonHandlers.ToArray());

        // An alert without actions has no button to complete the task, so it completes immediately
        // with an empty string once the alert is displayed.
        if (alert.Actions.Count == 0)
        {
            alertTaskCompletionSource.SetResult("");
        }

        return alertTaskCompletionSource.Task;
    }

    #region Dialogs

    // Settings Dialog

    private VulcanShared.Controls.Dialogs.Settings.SettingsDialog _settingsDialog;

    /// <summary>
    /// Each of these Show methods opens the single settings dialog on a different tab. The
    /// brain-specific ones also pass the brain whose settings the tab edits.
    /// </summary>
    public void ShowSettingsDialog()
    {
        _settingsDialog.Show(VulcanShared.Controls.Dialogs.Settings.SettingsDialog.TabType.LastOpen);
    }

    public void ShowUserSettingsDialog()
    {
        _settingsDialog.Show(VulcanShared.Controls.Dialogs.Settings.SettingsDialog.TabType.User);
    }

    public void ShowBrainThemeDialog()
    {
        _settingsDialog.Show(SettingsDialog.TabType.BrainTheme);
    }

    public void ShowBrainThemeContentDialog(ExtendedBrainInfo brain)
    {
        _settingsDialog.Show(SettingsDialog.TabType.BrainThemeContent, brain);
    }

    public void ShowBrainSettingsDialog(ExtendedBrainInfo brain)
    {
        _settingsDialog.Show(SettingsDialog.TabType.Brain, brain);
    }

    public void ShowSharedLinksSettingsDialog()
    {
        _settingsDialog.Show(SettingsDialog.TabType.BrainSharedLinks);
    }

    public void ShowAiToolPermissionsDialog()
    {
        _settingsDialog.Show(SettingsDialog.TabType.AiToolPermissions);
    }

    public void ShowAiScriptsDialog()
    {
        _settingsDialog.Show(SettingsDialog.TabType.AiScripts);
    }

    /// <summary>
    /// Checks that welrelio owner's server is reachable before opening the access tab. If it is
    /// not, an alert is shown and the dialog stays closed.
    /// </summary>
    public async Task ShowBrainAccessDialogAsync(ExtendedBrainInfo brain)
    {
        // A failed check shows an alert naming the default frontend address and returns before the
        // dialog opens.
        if (!await ClientLogic.IsServerAvailableAsync(brain.UserId))
        {
            VenusSession.DisplayAlert(
                Localizer.Format("UserAlert.UnableToConnectToServer", Endpoint.DEFAULT_FRONTEND_BASE_URL),
                Localizer["UserAlert.ServerRequestFailed"]
            );

            return;
        }

        // The server check may end off the renderer's thread.
        await InvokeAsync(() => _settingsDialog.Show(SettingsDialog.TabType.BrainAccess, brain));
    }

    public void ShowBrainStatisticsDialog(ExtendedBrainInfo brain)
    {
        _settingsDialog.Show(SettingsDialog.TabType.BrainStatistics, brain);
    }
    public void ShowAccountDialog()
    {
        _settingsDialog.Show(SettingsDialog.TabType.UserAccount);
    }

	public void ShowDeviceEndpointsSettingsDialog()
	{
		_settingsDialog.Show(SettingsDialog.TabType.DeviceEndpoints);
	}

	/// <summary>
	/// The theme editor belongs to the current brain page, so the settings dialog is hidden first.
	/// When no brain page or dialog host exists, the settings dialog is closed and no editor opens.
	/// </summary>
	public void ShowThemeEditorForNewTheme()
    {
		_settingsDialog.Hide();
		BrainPageLocator.Current?.ActiveBrainDialogs?.ShowThemeEditorForNewTheme();
    }

	public void ShowThemeEditorForCustomizeTheme(Ixlerio.View.Theme theme)
    {
		_settingsDialog.Hide();
		BrainPageLocator.Current?.ActiveBrainDialogs?.ShowThemeEditorForCustomizeTheme(theme);
	}

	public void ShowThemeEditorForEditTheme(Ixlerio.View.Theme theme)
	{
		_settingsDialog.Hide();
        BrainPageLocator.Current?.ActiveBrainDialogs?.ShowThemeEditorForEditTheme(theme);
    }

	/// <summary>
	/// Reopens settings on the brain theme content tab without a brain argument, returning the user
	/// to where the theme editor was started.
	/// </summary>
	public void OnThemeEditorClosed()
    {
        _settingsDialog.Show(SettingsDialog.TabType.BrainThemeContent);
    }

	// About Dialog

	private VulcanShared.Controls.Dialogs.AboutDialog _aboutDialog;

    public void ShowAboutDialog()
    {
        _aboutDialog.Show();
    }

    // ColorThemes Dialog

    private VulcanShared.Controls.Dialogs.ColorThemesDialog _colorThemesDialog;

    public void ShowColorThemesDialog()
    {
        _colorThemesDialog.Show();
    }

    // Purchase Dialog


    private VulcanShared.Controls.Dialogs.PurchaseDialog _purchaseDialog;

    public void ShowPurchaseDialog()
    {
        _purchaseDialog.Show();
    }

    public void ShowVideoTutorials()
    {
        // Both actions are routed through the command manager by command id, so the command's own
        // logic decides what runs.
        VulcanCommandManager.ExecuteCommandById(InteractionManager, "Account.VideoTutorials");
    }

    /// <summary>
    /// Executes the Account.LogOut command. Initialize calls this when IsLoginPending is set.
    /// </summary>
    public void PerformLogin()
    {
        VulcanCommandManager.ExecuteCommandById(InteractionManager, "Account.LogOut");
    }

    public async Task ShowApiKeysDialogAsync()
    {
		_settingsDialog.Show(SettingsDialog.TabType.UserApiKeys);
	}

    private SessionsDialog _sessionsDialog;

    /// <summary>
    /// The sessions dialog and the import users dialog show through their own async methods,
    /// awaited here, instead of through the settings dialog.
    /// </summary>
    public async Task ShowSesssionsDialogAsync()
    {
        await _sessionsDialog.ShowAsync();
    }

    private ImportUsersDialog _importUsersDialog;

    public async Task ShowImportUsersDialogAsync()
    {
        await _importUsersDialog.ShowAsync();
    }

    // Find & Replace Dialog

    private BrainFindAndReplaceDialog _brainFindAndReplaceDialog;

    public async void ShowBrainFindAndReplaceDialog(ExtendedBrainInfo brain)
    {
        await _brainFindAndReplaceDialog.Show(brain);
    }

    private NotificationsDialog _notificationsDialog;

    public void ShowNotificationsDialog()
    {
        _notificationsDialog.Show();
    }

    private ReleaseNotesDialog _releaseNotesDialog;

    public async Task ShowBrainActivityDialogAsync(Guid brainId)
    {
        // When the lookup returns null, no dialog opens and nothing is reported to the user.
        var brainInfo = await BrainProvider.TryGetBrainAsync(ClientInfo.UserId, brainId);

        if (brainInfo != null)
		{
			// The brain was looked up off the renderer's thread; the dialog shows on it.
			await InvokeAsync(() => _settingsDialog.Show(SettingsDialog.TabType.BrainActivity, brainInfo));
        }
    }

    /// <summary>
    /// Each of these opens the account tab first and then calls one method on the account widget,
    /// because the widget only exists after that tab has rendered.
    /// </summary>
    public void ShowOfflineActivationDialog(string offlineActivationKey) =>
		ShowAccountDialogThen(widget => widget.ShowOfflineActivationDialog(offlineActivationKey));

    public void ShowTwoFactorAuthInfoDialog() => ShowAccountDialogThen(widget => widget.ShowTwoFactorAuthInfo());

    public void ShowChangeEmailDialog() => ShowAccountDialogThen(widget => widget.ShowChangeEmailAddressDialog());

    public void ShowSubscriptionManagementDialog() => ShowAccountDialogThen(widget => widget.ShowSubscriptionManagementDialog());

    /// <summary>
    /// Opens the account page, then runs the action on its widget. The settings dialog sets the
    /// widget when it renders that page, so the action waits until the render queued by
    /// ShowAccountDialog has run.
    /// </summary>
    private void ShowAccountDialogThen(Action<UserAccountSettingsWidget> action)
    {
		ShowAccountDialog();
		_ = InvokeAsync(async () =>
		{
			// Yielding inside InvokeAsync lets the render queued by ShowAccountDialog run first.
			// If the widget is still missing after that, the action is skipped without error.
			await Task.Yield();
			if (_settingsDialog.UserAccountSettingsWidget is { } widget)
				action(widget);
		});
    }

    public void ShowProRequiredMessage(ProUpgradeReason reason)
    {
        // Captured with file information at the moment the message is requested.
        // SendProUpgradeEmailAsync writes it to the log to show which code asked for pro services.
        StackTrace stackTrace = new StackTrace(fNeedFileInfo: true);
        VenusSession.DisplayAlert(
            $"{Localizer[$"ProServicesRequired.{reason}"]} {Localizer["ProServicesRequired.AreNotAvailable"]}",
            Localizer["ProServicesRequired.Title"],
            [
                Localizer["ProServicesRequired.Upgrade"],
                Localizer["Button.OK"]
            ],
            [
                async () =>
                {
                    // The two buttons pair with two handlers: Upgrade runs this handler, and OK
                    // has a null handler, so it only closes the alert. When an account exists, its
                    // email is appended to the store URL as an escaped query parameter.
                    var extra = "";

                    if (ClientInfo.Account != null)
                    {
                        extra = $"?email={Uri.EscapeDataString(ClientInfo.Account.EmailAddress ?? "")}";
                    }

                    // On IsDeku, in-app purchasing opens the purchase dialog. If purchase links
                    // are hidden, an upgrade email is composed instead, and otherwise the store
                    // URL opens. Every other build opens the store URL.
                    if (BackendPlatformInfo.IsDeku)
                    {
                        if (BackendPlatformInfo.EnableInAppPurchasing)
                        {
                            ShowPurchaseDialog();
                        }
                        else if(BackendPlatformInfo.HideLinksForPurchasing)
                        {
                            await SendProUpgradeEmailAsync(ClientInfo.Account?.EmailAddress ?? "unknown", reason, stackTrace);
                        }
                        else
                        {
                            await UrlOpener.OpenUrlAsync($"https://vendor.example/store{extra}", false);
                        }
                    }
                    else
                    {
                        await UrlOpener.OpenUrlAsync($"https://vendor.example/store{extra}", false);
                    }
                },
                null!
            ]);
    }

    public async Task SendProUpgradeEmailAsync(string accountEmail, ProUpgradeReason reason, StackTrace stackTrace)
    {
        // we track infos to see if some users are not allowed to upgrade but are asking for upgrading.
        // we need to cover the case where the AllowProTag is still active after services expiry.
        if (BackendPlatformInfo.IsDeku)
        {
            // With no account the id is Guid.Empty, and the expiry and pro status are looked up
            // for that id.
            Guid clientId = ClientInfo.Account?.UserId ?? Guid.Empty;
            DateTime servicesExpiry = AllowProProvider.GetServicesExpiry(clientId);

            // i don't think date check vs expiry is neccessary since already handled by the intercepting services.
            if (AllowProProvider.GetAllowPro(clientId) && reason != ProUpgradeReason.SendInvitations)
            {
                // A user who already has pro, asking for any reason except SendInvitations, is
                // only logged and gets no email. SendInvitations always goes on to compose the
                // email.
                logger.Info(Sys.Logging.LogMessage.Create($"Pro services required message requested. USER IS ALREADY PRO. Request reason: {reason}. Account email: {accountEmail}. Expiry: {servicesExpiry}. Stack: {stackTrace}"));
                return;
            }
            else
            {
                logger.Info(Sys.Logging.LogMessage.Create($"Pro services required message showing for reason: {reason}. Account email: {accountEmail}. Expiry: {servicesExpiry}. Stack: {stackTrace}"));
            }
        }

        string TO_EMAIL_ADDRESS = Model.VulcanConstants.WELRELIO_SALES_EMAIL;
        string SUBJECT = $"WelreLio Pro Upgrade";
        string MESSAGE = $"Please send me more information about upgrading to the Pro version of WelreLio. The email address associated with my vendor.example account is: {accountEmail}.";

        // The message is built from constants plus the account email passed in, which is "unknown"
        // when ShowProRequiredMessage has no account.
        var message = new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
        {
            Subject = SUBJECT,
            Body = MESSAGE,
            To = new List<string> { TO_EMAIL_ADDRESS },
        };

        try
        {
            // Platforms without email support raise FeatureNotSupportedException. That case and
            // any other exception are logged and never reach the caller.
            await Microsoft.Maui.ApplicationModel.Communication.Email.ComposeAsync(message);
        }
        catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException)
        {
            logger.Error(Sys.Logging.LogMessage.Create($"Email is not supported on this device."));

        }
        catch (Exception ex)
        {
            logger.Error(Sys.Logging.LogMessage.Create($"Exception attempting to compose email: {ex}"));
        }
    }
	#endregion

	public void UpdateCurrentWindowTheme()
	{
		// Without user settings nothing is queued. This is also the only null check on
		// UserSettings here, and the queued action relies on it.
		if (ClientInfo.UserSettings is not null)
		{
			// NOTE. Making UpdateTheme be called after a render so that the window is inited when the function is called!
			VenusJS.QueueActionOnNextRender(async () =>
			{
                string? brainTheme = null;
                // The storage key name comes from JS, so this code and the page script share one
                // key without hard-coding it.
                var windowStorageKey = await JS.InvokeAsync<string>("window.getThemeStorageKey");

				// Default theme removes the stored key. Brain theme stores Dark or Light based on
				// welrelio background. Any other value stores the enum name.
				if (ClientInfo.UserSettings.DekuWindowTheme == WindowTheme.FollowOS)
				{
					await LocalStorage.RemoveAsync(windowStorageKey);
				}
				else if (ClientInfo.UserSettings.DekuWindowTheme == WindowTheme.FollowBrainTheme)
				{
					// With no interaction context, welrelio-theme branch returns before updating
					// the window or publishing.
					if (InteractionContext == null) return;

					// Derived from the content area's background colour, so a dark background
					// stores Dark and a light one stores Light.
					brainTheme = Venus.Utilities.ColorUtils.IsDark(InteractionContext.ContentAreaTheme.BackgroundColor) ? "Dark" : "Light";

					await LocalStorage.SetAsync(windowStorageKey, brainTheme);
				}
				else
				{
                    await LocalStorage.SetAsync(windowStorageKey, ClientInfo.UserSettings.DekuWindowTheme.ToString());
                }

                // Applies the stored value to the window first, and then asks the probe to re-read
                // dark mode so session state follows the new theme.
                await JS.InvokeVoidAsync("window.updateTheme");

                await _venusProbe.GetIsDarkAsync();

				// Multi-circuit builds publish to other circuits. The payload is the brain-derived
				// theme, which is null unless the setting is FollowBrainTheme, and the window id
				// falls back to 0 when there is no circuit context.
				if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
				{
					_circuitMessageBus?.Publish("update-window-theme", brainTheme, _circuitContext?.WindowId ?? 0, CircuitMessageSource.ContentView);
				}
			});
		}
	}

	/// <summary>
	/// Includes the username once an account is signed in and falls back to the bare app name
	/// otherwise.
	/// </summary>
	private string PageTitle => ClientInfo.Account is not null ? $"WelreLio | {ClientInfo.Account.Username}" : "WelreLio";

    /// <summary>
    /// Opens welrelio with the specified brain ID in this container.
    /// </summary>
    public async Task OpenBrainAsync(Guid brainId)
    {
        // Both brain navigations go through InteractionManager rather than NavigationManager,
        // passing whether this is the IsVulcan build.
        string route = Sys.Utils.GetBrainRoute(brainId);

        await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs(route, BackendPlatformInfo.IsVulcan));
    }

    /// <summary>
    /// Navigates to the list of brains
    /// </summary>
    public async Task GoToBrainsList()
    {
        await InteractionManager.HandleNavigateToBrainAsync(new NavigateToBrainEventArgs("/brains", BackendPlatformInfo.IsVulcan));
    }

    /// <summary>
    /// Performs logic for handling the click of our thought which will navigate to the thought.
    /// </summary>
    private async Task HandleThoughtClickedAsync(Guid thoughtId)
    {
        // Activation only happens with a brain open, but the drawers are hidden in either case.
        if (BrainContext != null)
        {
            await BrainContext.ActivateThoughtAsync(thoughtId);
        }

        HideDrawers();
    }

    private void CloseBrainSidebarTabs()
    {
        // Wired to the brain icon's click in the left drawer header. Clicking the icon therefore
        // collapses any open sidebar tab.
        if (_brainSidebar != null)
        {
            _brainSidebar.CloseTabs();
        }
    }

    private void SelectSidebarTab(string tab)
    {
        if (_brainSidebar != null)
        {
            _brainSidebar.SelectTab(tab);
        }

        // Also stores the tab as the initial tab, so it still applies when the sidebar is created
        // by opening the drawer.
        ShowLeftDrawer(tab);
    }

    public void ShowTypes()
    {
        // Desktop shows the types menu from the interaction context. Compact mode opens the left
        // drawer on the sidebar tab whose localized name matches.
        if (ShouldRenderDesktopUI)
        {
            InteractionManager.InteractionContext.ShowTypesMenu();
        }
        else
        {
            SelectSidebarTab(Localizer["BrainSidebar.Types"]);
        }
    }

    public void ShowTags()
    {
        if (ShouldRenderDesktopUI)
        {
            InteractionManager.InteractionContext.ShowTagsMenu();
        }
        else
        {
            SelectSidebarTab(Localizer["BrainSidebar.Tags"]);
        }
    }

    public void ShowSelection()
    {
        if (ShouldRenderDesktopUI)
        {
            InteractionManager.InteractionContext.ShowSelectionMenu();
        }
        else
        {
            _brainSidebar.SelectTab(Localizer["BrainSidebar.Selection"]);
        }
    }

    private RenderFragment BrainIconCustomRenderFragment => builder =>
    {
        builder.OpenElement(0, "div");
        // The hover and pointer classes are only added on IsDeku, where the header is wrapped in a
        // brains-list menu button.
        builder.AddAttribute(1, "class", "w-fit p-1 flex place-items-center rounded-lg border border-transparent transition ease-out duration-300 " + (BackendPlatformInfo.IsDeku ? "cursor-pointer hover:bg-vapp-btn-hover" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBrainSidebarTabs));
        builder.OpenElement(3, "img");
        builder.AddAttribute(4, "class", "w-10 rounded-md mr-1 sm:mr-0");
        // This fragment is only rendered inside the Brain != null branch of the left drawer, which
        // is why Brain is used here without a check.
        builder.AddAttribute(5, "src", BrainIconManager.GetBrainThumbnailPath(Brain));
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "pl-1 truncate");
        builder.AddContent(8, Brain.Name);
        builder.CloseElement();
        builder.CloseElement();
    };

    public RenderFragment AccountInfoCustomRenderFragment => builder =>
    {
        builder.OpenComponent<AccountInfoWidget>(0);
        builder.AddComponentParameter(1, "Account", Account);
        builder.AddComponentParameter(2, "OnClick", new Action(HideDrawers));
        builder.CloseComponent();
    };

    private string? TopDrawerMarginTopClass
    {
        get
        {
            // Windows and macOS builds offset the pins drawer from the top by different amounts,
            // and every other platform adds no margin.
            if (BackendPlatformInfo.IsDekuWindows)
            {
                // Module title bar height + drawer title bar height (if shown)... originally 120
                return "mt-8";
            }
            else if (BackendPlatformInfo.IsDekuMacOs)
            {
                // no visible use of top space on mac... originally 72
                return "mt-4";
            }
            else
            {
                return "";
            }
        }
    }

    private string RightDrawerTopPaddingClass
    {
        get
        {
            // Non-Windows platforms use pt-2. On IsDekuWindows the padding follows the title bar
            // setting: 40px normally and 56px when TallTitleBar is on.
            if (!BackendPlatformInfo.IsDekuWindows)
            {
                return "pt-2";
            }
            else if (!ClientInfo.UserSettings.TallTitleBar)
            {
                return "pt-[40px]";
            }
            else
            {
                return "pt-[56px]";
            }
        }
    }

    private async Task HandlePinsMenuItemClickedAsync(string menuItem)
    {
        // Toggling a pin reloads the list so it reflects the change, and the drawer stays open.
        // Any other pins menu item closes the drawers.
        if (menuItem == "Thought.TogglePinVerbose")
        {
            if (BrainContext != null)
            {
                _pinsList = await BrainContext.GetPinsAsync();
            }
            
            // Called through InvokeAsync because the awaited pins load may finish off the
            // renderer's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
        else
        {
            HideDrawers();
        }
    }

    private void HandleIsLinkingItemClicked(string menuItem)
    {
        // Without a brain there is no active thought to link from, so every item is ignored.
        if (BrainContext == null)
        {
            return;
		}

        // The three relations behave like a toggle group. Picking the active one again stops
        // linking, and picking another switches to it. For example, clicking Child twice starts
        // and then stops child linking, while Child then Jump ends with only jump linking active.
        if (menuItem == ChildThoughtString)
        {
            _isLinkingChild = !_isLinkingChild;
            _isLinkingJump = false;
            _isLinkingParent = false;

            if (_isLinkingChild)
            {
                SearchInputControl.StartLinking(BrainContext.ActiveThought.Id, LinkRelation.Child);
            }
            else
            {
                SearchInputControl.StopLinking();
            }
        }
        else if (menuItem == JumpThoughtString)
        {
            _isLinkingJump = !_isLinkingJump;
            _isLinkingChild = false;
            _isLinkingParent = false;

            if (_isLinkingJump)
            {
                SearchInputControl.StartLinking(BrainContext.ActiveThought.Id, LinkRelation.Jump);
            }
            else
            {
                SearchInputControl.StopLinking();
            }
        }
        else if (menuItem == ParentThoughtString)
        {
            _isLinkingParent = !_isLinkingParent;
            _isLinkingChild = false;
            _isLinkingJump = false;

            if (_isLinkingParent)
            {
                SearchInputControl.StartLinking(BrainContext.ActiveThought.Id, LinkRelation.Parent);
            }
            else
            {
                SearchInputControl.StopLinking();
            }
        }

        StateHasChanged();
    }

    #region Brain Dialogs

    /// <summary>
    /// Inserts a link to the thought with the given ID into the note being edited.
    /// </summary>
    public async Task InsertThoughtLinkInNoteAsync(Guid thoughtId)
    {
        // A failed thought lookup inserts nothing and leaves the search input as it was.
        var rt = await BrainContext.GetThoughtAsync(thoughtId);

        if (rt.IsSuccess())
        {
            var thought = rt.Thought;

            var thoughtName = await BrainContext.GetCleanedUpNameAsync(thoughtId, WelreLio.Core.Model.Attachment.EntityType.Thought);
            var remoteHost = await ClientInfo.GetBrainThoughtLinkRemoteHostAsync();
            var url = BrainContext.MakeBrainThoughtLinkURL(thought, remoteHost, true);

			// The link is inserted into the note while the toolbar search input is reset, and the
			// two run concurrently. Both use the interaction context, so this must run while one
			// is present.
			await Task.WhenAll([
				NoteEditControl.InsertThoughtLinkInNoteAsync(thoughtName, url),
				InteractionContext.BrainToolbar.SearchInputControl.ResetAsync(true)
			]);
        }
    }

    /// <summary>
    /// Performs the edit on the notes editor with the thought ID.
    /// </summary>
    public async Task UpdateThoughtLinkInNoteAsync(Guid thoughtId)
    {
        // Same steps as InsertThoughtLinkInNoteAsync, except the note editor updates the existing
        // link instead of inserting a new one.
        var rt = await BrainContext.GetThoughtAsync(thoughtId);

        if (rt.IsSuccess())
        {
            var thought = rt.Thought;

            var thoughtName = await BrainContext.GetCleanedUpNameAsync(thoughtId, WelreLio.Core.Model.Attachment.EntityType.Thought);
            var remoteHost = await ClientInfo.GetBrainThoughtLinkRemoteHostAsync();
            var url = BrainContext.MakeBrainThoughtLinkURL(thought, remoteHost, true);

            await Task.WhenAll([
                NoteEditControl.UpdateThoughtLinkInNoteAsync(thoughtName, url),
				InteractionContext.BrainToolbar.SearchInputControl.ResetAsync(true)
            ]);
        }
    }

    public async Task InsertUrlInNoteAsync(string url)
    {
       // The URL goes into the note as given, and the toolbar search input is reset at the same
       // time.
       await Task.WhenAll([
          NoteEditControl.InsertUrlInNoteAsync(url),
		  InteractionContext.BrainToolbar.SearchInputControl.ResetAsync(true)
       ]);
    }

    public async Task UpdateUrlInNoteAsync(string url)
    {
        await Task.WhenAll([
           NoteEditControl.UpdateUrlInNoteAsync(url),
		   InteractionContext.BrainToolbar.SearchInputControl.ResetAsync(true)
        ]);
    }

    #endregion

    private async Task HideTopDrawerAsync()
    {
        // The sheet is dismissed only in compact mode and only while it is showing, because the
        // captured sheet reference can outlive a switch to desktop.
        if (!ShouldRenderDesktopUI && _searchSheet != null && _searchSheet.IsShowing)
        {
            await _searchSheet.DismissAsync();
        }
        // The top drawer is hidden in every mode, which also covers the pins drawer.
        // StateHasChanged then re-renders the drawer area.
        _topDrawer.Hide();
        StateHasChanged();
    }
    
    public void ShowLeftDrawer(string? tabId)
    {
        // When no tab is requested and thoughts are selected on the current brain page, the drawer
        // opens on the Selection tab.
        if (tabId == null && BrainPageLocator.Current?.GetSelectedThoughts().Count > 0)
        {
            tabId = Localizer["BrainSidebar.Selection"];
        }
        _initialBrainSidebarTab = tabId;
        _leftDrawer.Show();
    }

    public void ShowRightDrawer()
    {
        _rightDrawer.Show();
    }

    public async Task ShowTopDrawerAsync(DrawerContents drawerContents)
    {
        // Opening the drawer always clears linking state and the pins filter, so nothing from an
        // earlier opening carries over.
        _isLinkingChild = false;
        _isLinkingJump = false;
        _isLinkingParent = false;
        _filterPinsQueryText = "";

        _drawerContents = drawerContents;

        // Tricky part. Need to also ensure that PinsCount is updated corrrectly
        if (_drawerContents == DrawerContents.Pins && BrainContext != null)
        {
            // Pins are reloaded on every open so that the list and its count match welrelio.
            _pinsList = await BrainContext.GetPinsAsync();
        }

        // Android/iOS: show bottom sheet instead of top drawer for search/create
        if (!ShouldRenderDesktopUI && drawerContents == DrawerContents.SearchOrCreate && _searchSheet != null)
        {
            // Compact mode serves search through the bottom sheet and returns here. On desktop the
            // SearchOrCreate case opens no drawer.
            await _searchSheet.ShowAsync();
            return;
        }

        if (_drawerContents == DrawerContents.Pins)
        {
			// The height is set just before Show so it is in place when the drawer opens.
			_topDrawer.TopBottomDrawerHeight = GetTopDrawerHeight();
            _topDrawer.Show();
        }
    }

    /// <summary>
    /// This method is called by the note editor control to show the top drawer for inserting or updating a link in a note along with initial text.
    /// </summary>
    /// <param name="inputText"></param>
    /// <param name="isUpdatingLink"></param>
    public async Task ShowTopDrawerForInsertLinkInNoteAsync(string inputText, bool isUpdatingLink)
    {
        // The values are stored until AfterTopDrawerShownHandler runs once the sheet or drawer is
        // visible, and that handler copies them and then resets them.
        _pendingSearchInputText = inputText;
        _pendingIsForLinkInNote = true;
        _pendingIsUpdatingLink = isUpdatingLink;

        await ShowTopDrawerAsync(DrawerContents.SearchOrCreate);
    }

    public async Task ShowTopDrawerForLinkingThoughtAsync(Guid sourceThoughtId, LinkRelation linkRelation)
    {
        // The linking request is stored the same way and applied after the drawer has been shown.
        _pendingIsForLinkingThought = true;
        _pendingLinkingThoughtSourceThoughtId = sourceThoughtId;
        _pendingLinkingThoughtLinkRelation = linkRelation;

        await ShowTopDrawerAsync(DrawerContents.SearchOrCreate);
    }

    /// <summary>
    /// Pending values wait between a Show request and the shown callback. They hold the search
    /// text, the linking source and relation, and whether the request is for a note link or an
    /// update of one.
    /// </summary>
    private string _pendingSearchInputText = string.Empty;

    private Guid _pendingLinkingThoughtSourceThoughtId = Guid.Empty;

    private bool _pendingIsForLinkInNote;

    private bool _pendingIsUpdatingLink;

    private bool _pendingIsForLinkingThought;

    private LinkRelation _pendingLinkingThoughtLinkRelation;

    private void AfterTopDrawerShownHandler()
    {
        // Runs after the top drawer or the search sheet reports it is visible. Focusing the input
        // and preparing the search only work once the elements exist.
        switch (_drawerContents)
        {
            case DrawerContents.Pins:
                // On mobile, focus the filter input to show keyboard (must be direct user interaction)
                _ = _filterPinsInput.FocusAsync();
                break;

            case DrawerContents.SearchOrCreate:
                // The pending values are copied into locals because the locator may run the action
                // later, after the fields below have been reset.
                var pendingSearchInputText = _pendingSearchInputText;
                var pendingIsForLinkInNote = _pendingIsForLinkInNote;
                var pendingIsUpdatingLink = _pendingIsUpdatingLink;
                _searchInputLocator.PerformActionAfterInitialization(searchInputControl =>
                {
                    searchInputControl.SetIsSearching(true, pendingIsForLinkInNote, pendingIsUpdatingLink, true);

                    searchInputControl.DisplayQueryText = pendingSearchInputText;
                });

                _pendingSearchInputText = null;
                _pendingIsForLinkInNote = false;
                _pendingIsUpdatingLink = false;

                // Linking is queued as a separate action after the search setup, and its pending
                // fields are cleared here as well.
                if (_pendingIsForLinkingThought)
                {
                    var pendingSourceThoughtId = _pendingLinkingThoughtSourceThoughtId;
                    var pendingLinkRelation = _pendingLinkingThoughtLinkRelation;
                    _searchInputLocator.PerformActionAfterInitialization(searchInputControl =>
                    {
                        // DO NOT ADD SetIsSearching here. It will mess up the X menu button and break
                        // windows logo + q being able to be pressed to hide the drawer from the keyboard.

                        searchInputControl.StartLinking(pendingSourceThoughtId, pendingLinkRelation);
                    });

                    _pendingLinkingThoughtSourceThoughtId = Guid.Empty;
                    _pendingLinkingThoughtLinkRelation = default;
                    _pendingIsForLinkingThought = false;
                }
                break;

            default:
                break;
        }
    }

    private string GetTopDrawerHeight()
    {
		// The pins drawer is fixed at 70% of the viewport height.
		return "70vh";
    }

    private Venus.MenuData GetMenuData(string menuPrefixId)
    {
        // On the first request for a prefix, the menu is built and cached. Later requests return
        // that same MenuData instance.
        if (!_menuDataCache.TryGetValue(menuPrefixId, out Venus.MenuData menuData))
        {
            menuData = VulcanCommandManager.GetMenuData(menuPrefixId, InteractionManager);
            _menuDataCache[menuPrefixId] = menuData;
        }

        return menuData;
    }

    private Venus.MenuData GetDrawerMenuData(Venus.Controls.Drawer.Position drawerPosition, bool bottomMenu = false)
    {
        if (!bottomMenu)
        {
            // Left drawer priority is open brain first, then the brains list page, then the
            // default menu.
            if (drawerPosition == Venus.Controls.Drawer.Position.Left)
            {
                if (BrainContext != null)
                {
                    return GetMenuData("LeftDrawerBrainMenu");
                }
                else if (PageContext is BrainsListPage)
                {
                    return GetMenuData("LeftDrawerBrainsListMenu");
                }
                else
                {
                    return GetMenuData("LeftDrawerDefaultMenu");
                }
            }
            else if (drawerPosition == Venus.Controls.Drawer.Position.Right)
            {
                return GetMenuData("RightDrawerMenu");
            }
            else
            {
                // Only left and right drawers have top menus. Any other position throws.
                throw new Exception("Invalid drawer position.");
            }
        }
        else
        {
            // Bottom menus exist only for the right drawer, where the account menu sits. Any other
            // position throws.
            if (drawerPosition == Venus.Controls.Drawer.Position.Right)
            {
                return GetMenuData("RightDrawerAccountMenu");
            }
            else
            {
                throw new Exception("Invalid drawer position.");
            }
        }
    }

    private RenderFragment? GetDrawerCustomRenderFragment(string id)
    {
        // Only the Plex text-size item is replaced, and only when brain settings exist. Returning
        // null leaves every other item to the menu's default rendering.
        if (id == "PlexTextSizeCustomRenderFragment" && InteractionContext?.BrainSettings != null)
        {
            // The mode and the starting value are re-read each time the menu asks for the
            // fragment, so the slider opens on the current scale.
            _drawerTextSizeIsNoteMode = !InteractionContext.ShowNav;

            if (_drawerTextSizeIsNoteMode)
            {
                var eventBus = InteractionContext.NoteEditControl?.NotesEditor?.GetEventBus();
                // A note editor without an event bus shows 100%. A fractional scale is rounded, so
                // 112.5 shows as 112 under Math.Round's default to-even rounding.
                _drawerTextSizePercent = eventBus != null ? (int)Math.Round(eventBus.CurrentTextScale) : 100;
            }
            else
            {
                _drawerTextSizePercent = InteractionContext.BrainSettings.PlexFontScalePercent;
            }

            return DrawerTextSizeFragment;
        }

        return null;
    }

    private RenderFragment DrawerTextSizeFragment => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pl-6 pr-4 py-2");
        // Stops clicks on the slider from bubbling to the enclosing menu item.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex flex-col gap-3");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex items-center justify-between");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "text-vapp-text-primary text-sm");
        builder.AddContent(9, Localizer[_drawerTextSizeIsNoteMode ? "Commands.View.NoteTextSize" : "Commands.View.PlexTextSize"]);
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "text-vapp-text-primary text-sm font-semibold");
        builder.AddContent(12, _drawerTextSizePercent);
        builder.AddContent(13, "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-center gap-2");
        builder.AddMarkupContent(16, "<i class=\"fa-solid fa-a text-xs text-vapp-text-secondary\"></i>");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "relative flex-1 flex items-center");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "w-full relative z-10");
        builder.AddAttribute(21, "type", "range");
        builder.AddAttribute(22, "min", 50);
        // The range is 50–200 in note mode and 50–150 in Plex mode, in steps of 5. The input and
        // change handlers clamp or normalize values themselves.
        builder.AddAttribute(23, "max", _drawerTextSizeIsNoteMode ? 200 : 150);
        builder.AddAttribute(24, "step", "5");
        builder.AddAttribute(25, "value", _drawerTextSizePercent);
        builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDrawerTextSizeSliderInput));
        builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDrawerTextSizeSliderChange));
        builder.CloseElement();

        if (!_drawerTextSizeIsNoteMode)
        {
            // marks the default plex text size on the slider
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "pointer-events-none absolute inset-0 z-0");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "absolute -translate-x-1/2");
            // Only the Plex slider gets the tick mark, positioned by
            // GetDrawerPlexTextSizeTickStyle for the Plex range.
            builder.AddAttribute(32, "style", GetDrawerPlexTextSizeTickStyle());
            builder.AddMarkupContent(33, "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(34, "<i class=\"fa-solid fa-a text-xl text-vapp-text-secondary\"></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    private string GetDrawerPlexTextSizeTickStyle()
    {
        const double defaultPercent = 100;
        const double minPercent = 50;
        const double maxPercent = 150;
        const int thumbOffset = 10;

        // Places the tick at the 100% value on the 50–150 range, with a correction for the slider
        // thumb. fraction is (100−50)/(150−50) = 0.5, so left is 0.5 × (100 − 20/3) + 10/3 = 46.67
        // + 3.33 = 50%. The constants here must match the slider's min and max.
        double fraction = (defaultPercent - minPercent) / (maxPercent - minPercent);
        double left = fraction * (100 - thumbOffset * 2d / 3d) + thumbOffset / 3d;

        return $"left: {left.ToCss()}%; top: -14px;";
    }

    private async Task OnDrawerTextSizeSliderInput(ChangeEventArgs args)
    {
        // Missing or non-integer slider values are ignored, and the current scale stays as it was.
        if (args?.Value == null)
        {
            return;
        }

        if (!int.TryParse(args.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent))
        {
            return;
        }

        if (_drawerTextSizeIsNoteMode)
        {
            // Note mode clamps to 50–200 and skips values equal to the current one. Otherwise the
            // editor's scale changes live while the slider is dragged.
            percent = Math.Clamp(percent, 50, 200);

            if (percent == _drawerTextSizePercent)
            {
                return;
            }

            _drawerTextSizePercent = percent;

            var eventBus = InteractionContext.NoteEditControl?.NotesEditor?.GetEventBus();
            if (eventBus != null)
            {
                await eventBus.ChangeTextScaleAsync(_drawerTextSizePercent);
            }
        }
        else
        {
            // Plex values go through the normalizer, and a value equal to the current one after
            // normalizing does nothing.
            percent = WelreLio.Core.BrainSettings.NormalizePlexFontScalePercent(percent);

            if (percent == _drawerTextSizePercent)
            {
                return;
            }

            _drawerTextSizePercent = percent;

            // The in-memory brain settings and the layout are updated at once for live feedback.
            // Saving them is left to the debouncer.
            var brainSettings = InteractionContext.BrainSettings;
            brainSettings.PlexFontScalePercent = percent;
            brainSettings.PlexFontSize = WelreLio.Core.BrainSettings.GetPresetForPlexFontScalePercent(percent);
            InteractionContext.MaybeAdjustPlexLayout();

            // The debounced save is marshalled onto the renderer through InvokeAsync before
            // SetDrawerPlexFontScaleAsync runs.
            _drawerPlexTextSizeDebouncer ??= new Debouncer<int>(150, scalePercent => InvokeAsync(() => SetDrawerPlexFontScaleAsync(scalePercent)), true);

            // Every input is queued under the same key, plexTextSize.
            _drawerPlexTextSizeDebouncer.AddWork("plexTextSize", percent);
        }
    }

    private async Task OnDrawerTextSizeSliderChange(ChangeEventArgs args)
    {
        if (args?.Value == null)
        {
            return;
        }

        if (!int.TryParse(args.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent))
        {
            return;
        }

        if (_drawerTextSizeIsNoteMode)
        {
            // On release, note mode applies the final scale and then finalizes it on the editor's
            // event bus.
            percent = Math.Clamp(percent, 50, 200);
            _drawerTextSizePercent = percent;

            var eventBus = InteractionContext.NoteEditControl?.NotesEditor?.GetEventBus();
            if (eventBus != null)
            {
                await eventBus.ChangeTextScaleAsync(_drawerTextSizePercent);
                await eventBus.FinalizeTextScaleAsync(_drawerTextSizePercent);
            }
        }
        else
        {
            // Plex mode saves the released value straight away instead of through the debouncer.
            percent = WelreLio.Core.BrainSettings.NormalizePlexFontScalePercent(percent);
            _drawerTextSizePercent = percent;

            await SetDrawerPlexFontScaleAsync(percent);
        }
    }

    private async Task SetDrawerPlexFontScaleAsync(int scalePercent)
    {
        // The scale and its matching preset are saved together. Formatting the scale with the
        // invariant culture keeps the stored value independent of the user's culture.
        var preset = WelreLio.Core.BrainSettings.GetPresetForPlexFontScalePercent(scalePercent);

        var settings = new Dictionary<BrainSettingKey, string>
        {
            { BrainSettingKey.Plex_Font_Scale, scalePercent.ToString(CultureInfo.InvariantCulture) },
            { BrainSettingKey.Plex_Font_Size, preset.ToString() },
        };

        // The second argument is false. The layout adjustment afterwards uses the saved values.
        await InteractionManager.SetBrainSettingsAsync(settings, false);

        InteractionContext.MaybeAdjustPlexLayout();
    }

    public void HideDrawers()
    {
        // Null-conditional calls allow this to run before the drawers have been captured, such as
        // during a resize before the first render.
        _leftDrawer?.Hide();
        _rightDrawer?.Hide();
        _topDrawer?.Hide();

        // The sheet is dismissed only while it is showing. Its dismissal is not awaited, and
        // exceptions from it are logged.
        if (_searchSheet != null && _searchSheet.IsShowing)
        {
            _searchSheet.DismissAsync().EnableExceptionLogging("PageContainer.HideDrawers");
        }
    }

    /// <summary>
    /// Registers native touch/pointer handlers on the PlexController iframe so that a downward pull gesture
    /// on the bezel or the Plex content opens the mobile search bottom sheet. Must be called after the iframe
    /// exists (e.g. after MainPageJSContainer renders) so the iframe's contentDocument is accessible.
    /// Only does anything on phones.
    /// </summary>
    public async Task SetupPhoneSearchPullDownHandlerAsync(string plexHostId, bool removeHandlers = false)
    {
        // Only phone users have the pull-down gesture, and it needs the sheet. The sheet exists
        // only in compact mode.
        if (!VenusSession.IsPhoneUser || _searchSheet == null)
        {
            return;
        }

        // The sheet's .NET object reference is passed to the JS handler together with the Plex
        // host and sheet container ids. A missing reference skips registration.
        var dotNetRef = _searchSheet.GetObjectReference();

        if (dotNetRef == null)
        {
            return;
        }

        await VenusJS.VenusUtilsInvokeVoidAsync("setupSearchPullDownHandler", [plexHostId, "search-sheet-container", dotNetRef, removeHandlers]);
    }

    void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Keeps the app state's current route in step with every navigation after the one seeded
        // in Initialize.
        AppStateManager.SetCurrentRoute(e.Location);
    }

    public void Dispose()
    {
        // Cancelling first ends any pending release-notes delay before the token source is
        // disposed.
        _releaseNotesCts?.Cancel();
        _releaseNotesCts?.Dispose();

        // Each subscription made in Initialize is removed here, including the IsDeku-only account
        // status handler.
        NavigationManager.LocationChanged -= HandleLocationChanged;
        PageContainerLocator.Remove(this);
        NotificationManager.StopHandlingAlerts(AlertClientId, HandleAlert);
        VenusSession.WindowResizedAsync -= WindowResizedHandlerAsync;
        AppStateManager.ContainerActivated -= HandleContainerActivated;

        if (BackendPlatformInfo.IsDeku)
        {
            DependencyResolver.Resolve<AccountStatusUpdater>().AccountStatusChanged -= AccountStatusChangedHandler;
        }

        // The debouncer exists only if the Plex slider was used.
        _drawerPlexTextSizeDebouncer?.Dispose();

        // Release cached menu data
        foreach (var menuData in _menuDataCache.Values)
        {
            // Cached menus are disposed and the cache is cleared, so later menu requests would
            // rebuild them.
            menuData?.Dispose();
        }
        _menuDataCache.Clear();
    }

    private Task DrawerMenuItemClickedHandler(string id)
    {
        // View.NavLocation is special. It is a panel that we do not want to dismiss
        // when it is shown.
        if (id != "View.NavLocation")
        {
            HideDrawers();
        }

        return Task.CompletedTask;
    }

    private void OnTopDrawerBackgroundOverlayClicked()
    {
        // Used when the top drawer's overlay is clicked and when the sheet is hidden. In both
        // cases the search input leaves searching mode with all flags false.
        _searchInputLocator.PerformActionAfterInitialization(s => s.SetIsSearching(false, false, false, false));
    }

    /// <summary>
    /// Gets scrollbar CSS - for regular scrollbars on desktop, for scrollbar-gutter on Android
    /// </summary>
    public static string GetScrollbarCss(VenusSession venusSession = null)
    {
        // Android devices use scrollbar-gutter approach, regular browsers use the older approach for better support
        return venusSession?.IsAndroidUser == true ? AndroidScrollbarCss : RegularScrollbarCss;
    }

    /// <summary>
    /// Unlike OpenBrainAsync, this navigates straight through NavigationManager to the route built
    /// for the brain and thought, without going through InteractionManager.
    /// </summary>
    public void NavigateToThought(Guid brainId, Guid thoughtId)
    {
        var route = Sys.Utils.GetBrainRoute(brainId, thoughtId);

        NavigationManager.NavigateTo(route);
    }
}
