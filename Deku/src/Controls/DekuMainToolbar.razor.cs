/*
 * Renders the window's top toolbar, including the tab bar, brains list, main menu, AI script
 * buttons and right-side controls, and lays them out differently for Windows, mobile and macOS. It
 * registers itself as the BrainTabView of the cascaded WindowTabManager and of PageHistory, so
 * those objects call Update, GoBack and GoForward on it. UpdateTabs copies WindowTabManager.Tabs
 * into TabInfo items for TabBarWidget. The TabBarWidget callbacks then handle reordering, and
 * dragging or dropping a tab onto another window or empty screen. While a tab is dragged, the
 * target window's tab bar is highlighted by running a script in that window's web view. On Windows
 * it also starts JavaScript size monitoring of title-bar widgets, and DisposeAsync undoes the
 * event subscriptions and that monitoring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Deku.Model;
using Deku.Services;
using Deku.Services.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.JSInterop;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WebAppVulcan.Shared.Controls;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.AdvancedTabs;
using Venus.Controls.Toolbar;
using Venus.Helpers;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared;
using VulcanShared.Pages;
using VulcanShared.Services;
using static WelreLio.Sys.Extensions;

namespace Deku.Controls;

/// <summary>
/// Implements BrainTabView so WindowTabManager and PageHistory can push tab and history changes
/// back into this toolbar.
/// </summary>
public class DekuMainToolbar : VenusComponentBase, BrainTabView, IDekuMainToolbar, IAsyncDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Controls.DekuMainToolbar");

    [Inject] ICoreAppActions CoreAppActions { get; set; }
    [Inject] AiChatStateService AiChatStateService { get; set; }
    [Inject] TabState TabState { get; set; }
    [Inject] VenusJS VenusJS { get; set; }
    [Inject] BackendPlatformInfo BackendPlatformInfo { get; set; }
    [Inject] VenusSession VenusSession { get; set; }
    [Inject] INativeHandlers NativeHandlers { get; set; }
    [Inject] BrowserScreenUtilities BrowserScreenUtilities { get; set; }
    [Inject] BrainProvider BrainProvider { get; set; }
    [Inject] IWindowManager WindowManager { get; set; }
    [Inject] VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] VulcanInteractionManager InteractionManager { get; set; }
    [Inject] PageContainerLocator PageContainerLocator { get; set; }
    [Inject] Startup Startup { get; set; }
    [Inject] ILocalizer Localizer { get; set; }
    [Inject] PageHistory PageHistory { get; set; }
    [Inject] VulcanClientInfo ClientInfo { get; set; }
    
    [CascadingParameter] public MainPage MainPage { get; set; }
    [CascadingParameter] public WindowTabManager WindowTabManager { get; set; }
    [CascadingParameter] public IInteractionContext InteractionContext { get; set; }
    [CascadingParameter] public VulcanShared.Pages.IPageContext PageContext { get; set; }

    /// <summary>
    /// A new GUID per toolbar instance, passed both as the template Id and as DragAreaId to each
    /// TabBarWidget, so tab drags are tied to this toolbar's area.
    /// </summary>
    private string Id { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Holds the most recently rendered TabBarWidget from either the single-row or the macOS
    /// layout; it stays null until one renders, which Update tolerates with a null check.
    /// </summary>
    private TabBarWidget _tabBarWidget;
    /// <summary>
    /// Created only on Windows after the first render, and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<DekuMainToolbar> _objRef;
    /// <summary>
    /// Set first thing in DisposeAsync so a late OnAfterRenderAsync does not start JS monitoring on
    /// a disposed component.
    /// </summary>
    private bool _isDisposed;
    
    /// <summary>
    /// Renders nothing while the license is exceeded or in presentation mode;
    /// OnPresentationModeChanged forces a re-render so the toolbar comes back when presentation
    /// mode ends.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // PageContainer's DisposeAsync may have not called us yet, so check this early exit here as well.
        if (PageContainerLocator.Current?.IsExceedingLicense ?? false)
        {
            return;
        }
        
        if (InteractionContext?.IsPresentationMode ?? false)
        {
            return;
        }
        {
            {
                // Rendered ahead of the toolbar so its reference is captured into
                // _fragmentProvider, which GetDekuToolbarRenderFragment falls back to for ids it
                // does not handle itself.
                __builder.OpenComponent<VulcanShared.Controls.Toolbars.ToolbarRenderFragmentProvider>(0);
                __builder.AddComponentParameter(1, "ItemClass", "title-bar-widget");
                // The search input and its results popup are drawn inside this toolbar's items.
                __builder.AddComponentParameter(67, "OnSearchStateChanged", new Action(StateHasChanged));
                __builder.AddComponentReferenceCapture(2, __value => _fragmentProvider = (VulcanShared.Controls.Toolbars.ToolbarRenderFragmentProvider)__value);
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(3, "\n\n");
            __builder.OpenComponent<TopToolbarTemplate>(4);
            __builder.AddComponentParameter(5, "Id", (Id));
            // The brain-tab-bar class here is the element the drop-target highlight scripts look
            // up.
            __builder.AddComponentParameter(6, "ExtraClasses", "brain-tab-bar select-none");
            __builder.AddComponentParameter(7, "AdjustForSideBar", (false));
            __builder.AddComponentParameter(8, "PaddingClass", "");
            __builder.AddComponentParameter(9, "HeightClass", (HeightClass));
            __builder.AddComponentParameter(10, "BorderAttributes", "");
            __builder.AddComponentParameter(11, "BackgroundAttributes", "bg-vapp-surface-1");
            __builder.AddAttribute(12, "Center", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(13, "div");
                // On Windows this adds a bottom border and the title-bar height class; for
                // example, a tall title bar gives "… pl-1 border-b border-vapp-border h-[48px] "
                // and a short one "… h-[32px]". Other platforms get "px-1 py-1", and macOS also
                // gets "h-7 pt-1".
                __builder2.AddAttribute(14, "class", "flex flex-row place-items-center h-full gap-2 " + (IsDekuWindows ? "pl-1 border-b border-vapp-border " + WindowsToolbarHeightClass : "px-1 py-1") +
                " " + (IsDekuMacOs ? "h-7 pt-1" : ""));
                __builder2.OpenComponent<DekuToolbarContent>(15);
                // DekuToolbarContent asks for each custom item by id through this delegate.
                __builder2.AddComponentParameter(16, "GetCustomRenderFragmentFunc", new Func<string, RenderFragment>(GetDekuToolbarRenderFragment));
                __builder2.CloseComponent();
                // Windows and mobile use one row: tabs, brains list, a flex spacer, the right
                // controls, then the window-controls placeholder.
                if (IsDekuWindows || IsDekuMobile)
                {
                    // The tab bar and brains list appear only after a successful startup; the
                    // spacer and the placeholder are rendered either way.
                    if (Startup.IsStartedSuccessfully) {
                        __builder2.OpenComponent<TabBarWidget>(17);
                        __builder2.AddComponentParameter(18, "Class", "title-bar-widget brain-tabs shrink min-w-0 max-w-[75vw]");
                        __builder2.AddComponentParameter(19, "PaddingClass", "px-0");
                        __builder2.AddComponentParameter(20, "Tabs", (Tabs));
                        __builder2.AddComponentParameter(21, "DragAreaId", (Id));
                        __builder2.AddComponentParameter(22, "HeightClass", (TabHeightClass));
                        __builder2.AddComponentParameter(23, "OnTabReordered", EventCallback.Factory.Create<TabBarWidget.TabReorderInfo>(this, HandleTabReordered));
                        __builder2.AddComponentParameter(24, "OnTabDropped", EventCallback.Factory.Create<TabBarWidget.TabFloatInfo>(this, HandleTabDropped));
                        __builder2.AddComponentParameter(25, "OnTabDragged", EventCallback.Factory.Create<TabBarWidget.TabFloatInfo>(this, HandleTabDragged));
                        __builder2.AddComponentParameter(26, "EnableContextMenu", (true));
                        __builder2.AddComponentParameter(27, "GetContextMenuDataForTab", new Func<TabInfo, MenuData>(GetTabContextMenuData));
                        __builder2.AddComponentParameter(28, "OnContextMenuItemClicked", EventCallback.Factory.Create<string>(this, HandleTabContextMenuItemClicked));
                        __builder2.AddComponentParameter(29, "OnContextMenuOpening", EventCallback.Factory.Create<TabInfo>(this, HandleTabContextMenuOpening));
                        __builder2.AddComponentReferenceCapture(30, __value => _tabBarWidget = (TabBarWidget)__value);
                        __builder2.CloseComponent();
                        __builder2.OpenElement(31, "div");
                        __builder2.AddAttribute(32, "class", "title-bar-widget");
                        __builder2.OpenComponent<BrainsListMenuButton>(33);
                        __builder2.AddComponentParameter(34, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, HandleNavigateToBrainAsync));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.AddMarkupContent(35, "<div class=\"flex-grow\"></div>");
                    
                    if (Startup.IsStartedSuccessfully) {
                    __builder2.OpenComponent<DekuToolbarRightControls>(36);
                    // Evaluates to true on mobile and for a Windows tall title bar, and to false
                    // for a Windows short title bar and on macOS.
                    __builder2.AddComponentParameter(37, "IsLargeAccountMenu", !IsDekuMacOs && (!IsDekuWindows || IsWindowsTallTitleBar));
                    __builder2.CloseComponent();
                    }
                    // Rendered regardless of startup state, keeping the right-hand space in the
                    // row.
                    __builder2.OpenComponent<WindowControlsRightPlaceholder>(38);
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement();
            
            // The macOS second row is opened here, filled in the next block and closed in the
            // third; all three use the same condition, so the open and close calls always pair up.
            if (IsDekuMacOs && Startup.IsStartedSuccessfully)
            {
                __builder2.OpenElement(39, "div");
                __builder2.AddAttribute(40, "class", "h-8 flex flex-row items-center gap-2 px-1.5 border-b border-vapp-border");
            }
            if (IsDekuMacOs && Startup.IsStartedSuccessfully)
            {
                // With no tabs the tab bar is omitted, but the brains list and right controls
                // still appear in the row.
                if (WindowTabManager.Tabs.Count > 0)
                {
                    __builder2.OpenComponent<TabBarWidget>(41);
                    __builder2.AddComponentParameter(42, "PaddingClass", "px-0");
                    __builder2.AddComponentParameter(43, "Tabs", (Tabs));
                    __builder2.AddComponentParameter(44, "DragAreaId", (Id));
                    __builder2.AddComponentParameter(45, "HeightClass", (TabHeightClass));
                    __builder2.AddComponentParameter(46, "OnTabReordered", EventCallback.Factory.Create<TabBarWidget.TabReorderInfo>(this, HandleTabReordered));
                     __builder2.AddComponentParameter(47, "OnTabDropped", EventCallback.Factory.Create<TabBarWidget.TabFloatInfo>(this, HandleTabDropped));
                    __builder2.AddComponentParameter(48, "OnTabDragged", EventCallback.Factory.Create<TabBarWidget.TabFloatInfo>(this, HandleTabDragged));
                    __builder2.AddComponentParameter(49, "EnableContextMenu", (true));
                    __builder2.AddComponentParameter(50, "GetContextMenuDataForTab", new Func<TabInfo, MenuData>(GetTabContextMenuData));
                    __builder2.AddComponentParameter(51, "OnContextMenuItemClicked", EventCallback.Factory.Create<string>(this, HandleTabContextMenuItemClicked));
                    __builder2.AddComponentParameter(52, "OnContextMenuOpening", EventCallback.Factory.Create<TabInfo>(this, HandleTabContextMenuOpening));
                    __builder2.AddComponentReferenceCapture(53, __value => _tabBarWidget = (TabBarWidget)__value);
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<BrainsListMenuButton>(54);
                __builder2.AddComponentParameter(55, "OnNavigateToBrain", EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, HandleNavigateToBrainAsync));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(56, "\n\n                <div class=\"flex-grow\"></div>\n\n                ");
                __builder2.OpenComponent<DekuToolbarRightControls>(57);
                // Inside this macOS-only branch the expression is always false, so the small
                // account menu is used.
                __builder2.AddComponentParameter(58, "IsLargeAccountMenu", !IsDekuMacOs && (!IsDekuWindows || IsWindowsTallTitleBar));
                __builder2.CloseComponent();
            }
            if (IsDekuMacOs && Startup.IsStartedSuccessfully)
            {
                __builder2.CloseElement();
            }
}));
            __builder.CloseComponent();
            
        }
        
    }

    /// <summary>
    /// Both history checks delegate to PageHistory on every read, so they reflect the current page
    /// each time.
    /// </summary>
    public bool CanGoBack => PageHistory.CanGoBack();
    public bool CanGoForward => PageHistory.CanGoForward();
    private bool IsBackDisabled => !CanGoBack;
    private bool IsForwardDisabled => !CanGoForward;
    private bool IsDekuMacOs => BackendPlatformInfo.IsDekuMacOs;
    private bool IsDekuWindows => BackendPlatformInfo.IsDekuWindows;
    private bool IsDekuMobile => BackendPlatformInfo.IsDekuMobile;
    
    /// <summary>
    /// macOS needs no height class after startup because the second row sets its own height, but it
    /// uses 30px before startup; Windows takes 48px or 32px according to the title-bar setting.
    /// </summary>
    private string HeightClass => IsDekuMacOs ? (Startup.IsStartedSuccessfully ? "" : "h-[30px]") : IsDekuWindows ? WindowsToolbarHeightClass : "";
    private bool IsWindowsTallTitleBar => IsDekuWindows && ClientInfo.UserSettings.TallTitleBar;
    private bool IsWindowsShortTitleBar => IsDekuWindows && !ClientInfo.UserSettings.TallTitleBar;
    private string WindowsToolbarHeightClass => IsWindowsTallTitleBar ? "h-[48px]" : "h-[32px]";
    /// <summary>
    /// Short Windows title bars and macOS use smaller tabs (h-6); every other case uses h-8.
    /// </summary>
    private string TabHeightClass => IsWindowsShortTitleBar || IsDekuMacOs ? "h-6" : "h-8";
    /// <summary>
    /// Pixel limit used by FindBrainTabManagerAtPoint: a point counts as over a tab bar when its
    /// browser Y is at most this value. macOS gives 64 after startup, covering both rows, and 30
    /// before; Windows gives 48 or 32; other platforms give 40. The limit comes from this window's
    /// platform and settings, not from the hovered window's.
    /// </summary>
    private int TabBarHeight => IsDekuMacOs ? (Startup.IsStartedSuccessfully ? 64 : 30) : IsDekuWindows ? (IsWindowsTallTitleBar ? 48 : 32) : 40;
    /// <summary>
    /// Replaced as a whole by UpdateTabs rather than edited, and handed to TabBarWidget as its Tabs
    /// parameter.
    /// </summary>
    private List<TabInfo> Tabs = new();

    /// <summary>
    /// The three handlers subscribed here are the same three that DisposeAsync unsubscribes.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        InteractionManager.Initialize(PageContext);
        
        VenusSession.WindowResizedAsync += OnWindowResized;
        ClientInfo.PresentationModeChanged += OnPresentationModeChanged;
        ClientInfo.TallTitleBarChanged += OnTallTitleBarChanged;
    }

    /// <summary>
    /// Registration repeats on every parameter set, so a changed cascaded WindowTabManager gets
    /// this view again and the tab list is rebuilt from it.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        WindowTabManager.BrainTabView = this;
        PageHistory.BrainTabView = this;

        // CoreAppActions is injected and OnCloseTab is one assignable property, so each call
        // replaces the handler with one bound to this toolbar's WindowTabManager.
        CoreAppActions.OnCloseTab = async tabId =>
        {
            await WindowTabManager.RemoveTabAsync(tabId);
        };
        
        UpdateTabs();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }
        
        // Runs on Windows only and only on the first render; after the delay, JavaScript watches
        // every element with the title-bar-widget class and reports changes through
        // TitleBarWidgetRectsChanged.
        if (IsDekuWindows && firstRender)
        {
            await Task.Delay(250);
            _objRef = DotNetObjectReference.Create(this);
            // The callback name string must match the JSInvokable method below, or the reports are
            // never delivered.
            await VenusJS.VenusUtilsInvokeVoidAsync("startSizeMonitoringByClass", "title-bar-widget", "TitleBarWidgetRectsChanged", _objRef, 100);
        }
    }

    /// <summary>
    /// Starts at 1, so a resize event at zoom 1 does nothing.
    /// </summary>
    private double _lastZoomLevel = 1;
    
    /// <summary>
    /// Re-renders only when the zoom level has changed since the last event. For example, going
    /// from 1 to 1.25 stores 1.25 and re-renders on Windows; on other platforms the value is still
    /// stored, but nothing re-renders.
    /// </summary>
    private async Task OnWindowResized(object sender, EventArgs e)
    {
        if (_lastZoomLevel != VenusSession.ZoomLevel)
        {
            _lastZoomLevel = VenusSession.ZoomLevel;
            if (IsDekuWindows)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Called from JavaScript by the name given at startSizeMonitoringByClass; it forwards the
    /// rectangles together with this window's TabId to App.
    /// </summary>
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public void TitleBarWidgetRectsChanged(WidgetRectsData[] elements, double zoomFactor)
    {
        App.TitleBarWidgetRectsChanged(TabState.TabId, elements, zoomFactor);
    }

    private async Task HandleNavigateToBrainAsync(NavigateToBrainEventArgs args)
    {
        await InteractionManager.HandleNavigateToBrainAsync(args);
    }

    /// <summary>
    /// A new list is built each time and swapped in, rather than editing Tabs in place. BrainBox
    /// tabs are always labelled "BrainBox". With TabLabel set to Brain the label is welrelio name;
    /// otherwise it is the thought name, falling back to welrelio name.
    /// </summary>
    private void UpdateTabs()
    {
        var tabs = new List<TabInfo>();

        foreach (var tab in WindowTabManager.Tabs)
        {
            // The hover text includes the thought when there is one; for example, a brain "Work"
            // with thought "Plan" gives "Work: Plan", and an empty thought gives just "Work".
            var hintText = tab.BrainName;
            if (!string.IsNullOrEmpty(tab.TabState.ThoughtName))
            {
                hintText = tab.BrainName + ": " + tab.TabState.ThoughtName;
            }

            var tabInfo = new TabInfo()
            {
                Id = tab.Id.ToString(),
                Label = tab.IsBrainBox ? "BrainBox" : (ClientInfo.UserSettings.TabLabel == TabLabelType.BrainName ? tab.BrainName : (string.IsNullOrEmpty(tab.TabState.ThoughtName) ? tab.BrainName : tab.TabState.ThoughtName)),
                IconSource = tab.BrainIconSrc,
                IsActive = WindowTabManager.ActiveTabId == tab.Id,
                OnClickCallback = EventCallback.Factory.Create(this, async () =>
                {
                    await WindowTabManager.ActivateTabAsync(tab);
                }),
                OnCloseCallback = EventCallback.Factory.Create(this, async () =>
                {
                    await CoreAppActions.CloseTabAsync(tab.Id);
                }),
                Data = tab,
                ImageHeightClass = (IsWindowsShortTitleBar || IsDekuMacOs) ? "h-5" : "h-6",
                FixedWidth = ClientInfo.UserSettings.TabLabel == TabLabelType.NameMatchingCurrentSize,
                HintText = hintText,
            };
            
            tabs.Add(tabInfo);
        }
        
        Tabs = tabs;
    }
    
    public WindowTabManager GetWindowTabManager() => WindowTabManager;
    
    
    /// <summary>
    /// May be called from outside the renderer, so the work is queued with InvokeAsync and not
    /// awaited. The tab list is rebuilt before the re-render, and the widget is told to update
    /// afterwards.
    /// </summary>
    public void Update()
    {
        _ = InvokeAsync(() =>
        {
            UpdateTabs();
            StateHasChanged();
            _tabBarWidget?.Update();
        });
    }

    /// <summary>
    /// Both navigation methods do nothing when history cannot move in that direction.
    /// </summary>
    public void GoBack()
    {
        if (CanGoBack)
        {
            PageHistory.GoBack();
        }
    }

    public void GoForward()
    {
        if (CanGoForward)
        {
            PageHistory.GoForward();
        }
    }
    
    /// <summary>
    /// Moves the tab inside WindowTabManager.Tabs, with TargetIndex applied after the removal. For
    /// example, [A,B,C,D] with StartingIndex 0 and TargetIndex 2 becomes [B,C,D] and then
    /// [B,C,A,D]. Tabs is not rebuilt here.
    /// </summary>
    private void HandleTabReordered(TabBarWidget.TabReorderInfo info)
    {
        var tab = WindowTabManager.Tabs[info.StartingIndex];
        WindowTabManager.Tabs.RemoveAt(info.StartingIndex);
        WindowTabManager.Tabs.Insert(info.TargetIndex, tab);
        
        // Clearing the highlight runs without being awaited; failures are logged under this
        // method's name.
        _ = RemoveLastHighlightAsync().EnableExceptionLogging("DekuMainToolbar.HandleTabReordered");
    }

    /// <summary>
    /// The highlight is always cleared first, even when the drop carries no tab id or the tab is
    /// not found.
    /// </summary>
    private async Task HandleTabDropped(TabBarWidget.TabFloatInfo info)
    {
        await RemoveLastHighlightAsync();
        
        if (info.TabId == null)
        {
            return;
        }

        // Guid.Parse throws if TabId is not GUID text, and SingleOrDefault throws if two tabs
        // share the id.
        var tabId = Guid.Parse(info.TabId);
        var tab = WindowTabManager.Tabs.SingleOrDefault(t => t.Id == tabId);

        if (tab != null)
        {
            logger.Debug($"HandleTabDropped - Y: {info.CursorY}");
            var (hoveredBrainTabManager, hoveredWindow) = FindBrainTabManagerAtPoint(info.CursorX, info.CursorY, excludeWindowTabManager: WindowTabManager);
            // A drop over no other window's tab bar opens a new window at the cursor, sized like
            // the current window and routed to the tab's brain and active thought.
            if (hoveredBrainTabManager == WindowTabManager || hoveredBrainTabManager == null)
            {
                // Create new window showing the dropped tab
                var route = Utils.GetBrainRoute(tab.BrainId, tab.TabState.ActiveThoughtId, isBrainBox: tab.IsBrainBox);
                var currentWindow = this.MainPage?.Window;
                // Without a current window the method returns before the source tab is removed, so
                // the tab stays where it was.
                if (currentWindow == null)
                {
                    logger.Warn("HandleTabDropped - Could not find current window for floating tab.");
                    return;
                }
                WindowManager.CreateNewWindow(info.CursorX, info.CursorY, currentWindow.Width, currentWindow.Height, route);
            }
            else
            {
                // The hovered window is activated before the tab is recreated there.
                if (hoveredWindow != null)
                {
                    App.WindowActivatedHandler(hoveredWindow, EventArgs.Empty);
                }
                
                // Copy tab to other window
                var brainInfo = await BrainProvider.TryGetBrainAsync(tab.UserId, tab.BrainId);

                // The tab is recreated in the other window with its active thought and settings
                // overrides, and is made active there.
                await hoveredBrainTabManager.CreateTabAsync(brainInfo, tab.TabState.ActiveThoughtId, activateTab: true, false, tab.TabState.TabBrainSettingsOverrides);
            }

            // Whichever branch ran, the source tab leaves this window; when it was the only tab,
            // the whole window is closed instead of leaving it empty.
            if (this.WindowTabManager.Tabs.Count == 1)
            {
                await WindowManager.CloseWindowForBrainTabAsync(tabId);
            }
            else
            {
                await this.WindowTabManager.RemoveTabAsync(tabId);
            }
        }
    }
    /// <summary>
    /// Inside the tab bar's bounds a drag is only a reorder, so any drop-target highlight is
    /// removed.
    /// </summary>
    private async Task HandleTabDragged(TabBarWidget.TabFloatInfo info)
    {
        if (!info.IsOutOfBounds)
        {
            await RemoveLastHighlightAsync();
            return;
        }
        
        bool didHighlight = false;
        if (info.TabId != null)
        {
            var tabId = Guid.Parse(info.TabId);
            var tab = WindowTabManager.Tabs.SingleOrDefault(t => t.Id == tabId);
            if (tab != null)
            {
                var (hoveredBrainTabManager, hoveredWindow) = FindBrainTabManagerAtPoint(info.CursorX, info.CursorY, excludeWindowTabManager: WindowTabManager);
                // No other window's tab bar lies under the cursor, so any highlight is cleared.
                if (hoveredBrainTabManager == WindowTabManager || hoveredBrainTabManager == null)
                {
                    // Not pointing to one of welrelio tab views
                    await RemoveLastHighlightAsync();
                }
                else
                {
                    var webViewCursorIsOver = hoveredWindow != null ? MainPage.GetBlazorWebView(hoveredWindow) : null;
                    didHighlight = true;
                    // The script runs only when the cursor moves to a different web view, so
                    // repeated drag events over one window do not run it again. didHighlight is
                    // already true, so a null web view leaves any existing highlight in place.
                    if (webViewCursorIsOver != null && _webViewLastHighlighted != webViewCursorIsOver)
                    {
                        await RemoveLastHighlightAsync();
                        // Only an explicit true picks the dark script; null or false picks the
                        // other one.
                        if (VenusSession.IsDark == true)
                        {
                            await InvokeAsync(async () =>
                            {
                                await NativeHandlers.ExecuteJavascriptAsync(webViewCursorIsOver,
                                    AddHighlightDarkTabRowDropTargetScript);
                            });
                        }
                        else
                        {
                            await InvokeAsync(async () =>
                            {
                                await NativeHandlers.ExecuteJavascriptAsync(webViewCursorIsOver,
                                    AddHighlightTabRowDropTargetScript);
                            });
                        }

                        _webViewLastHighlighted = webViewCursorIsOver;
                    }
                }
            }
        }
        
        if (!didHighlight)
        {
            await RemoveLastHighlightAsync();
        }
    }

    /// <summary>
    /// These scripts act on the first element with welrelio-tab-bar class, which is set through
    /// ExtraClasses above. Renaming that class stops the highlight.
    /// </summary>
    private const string AddHighlightDarkTabRowDropTargetScript = "document.querySelector('.brain-tab-bar').style.backgroundColor = 'rgb(var(--vapp-accent-primary))';";
    private const string AddHighlightTabRowDropTargetScript = "document.querySelector('.brain-tab-bar').style.backgroundColor = 'rgb(var(--vapp-accent-primary))';";
    /// <summary>
    /// Setting the inline backgroundColor to an empty string removes the inline style, so the
    /// stylesheet colour applies again.
    /// </summary>
    private const string RemoveHighlightTabRowDropTargetScript = "document.querySelector('.brain-tab-bar').style.backgroundColor = '';";
    /// <summary>
    /// The single web view whose tab bar is currently highlighted, or null when none is.
    /// </summary>
    private BlazorWebView? _webViewLastHighlighted;
    
    /// <summary>
    /// Does nothing when no web view is highlighted; otherwise it runs the reset script there and
    /// forgets that web view.
    /// </summary>
    private async Task RemoveLastHighlightAsync()
    {
        if (_webViewLastHighlighted != null)
        {
            await InvokeAsync(async () =>
            {
                await NativeHandlers.ExecuteJavascriptAsync(_webViewLastHighlighted, RemoveHighlightTabRowDropTargetScript);
            });
            _webViewLastHighlighted = null;
        }
    }
    
    /// <summary>
    /// Walks windows in App.WindowsByApproximateZOrder and returns the first MainPage window whose
    /// TabManager is not the excluded one and whose converted browser point lies within bounds at
    /// or above TabBarHeight. Windows that are not MainPage are skipped, and (null, null) means no
    /// match.
    /// </summary>
    private (WindowTabManager hoveredBrainTabManager, Microsoft.Maui.Controls.Window? hoveredWindow) FindBrainTabManagerAtPoint(double cursorX, double cursorY, WindowTabManager excludeWindowTabManager)
    {
        foreach (var window in App.WindowsByApproximateZOrder)
        {
            if (window.Page is MainPage mainPage && mainPage.TabManager != excludeWindowTabManager)
            {
                // The screen point is converted into each candidate window's browser coordinates
                // before the Y value is compared.
                var (browserPoint, isOutOfBounds) = BrowserScreenUtilities.ConvertPointToBrowserCoordinates(new Microsoft.Maui.Graphics.Point(cursorX, cursorY), window);

                if (browserPoint != null && !isOutOfBounds)
                {
                    var point = browserPoint.Value;
                    if (point.Y <= TabBarHeight)
                    {
                        return (mainPage.TabManager, window);
                    }
                }
            }
        }

        return (null, null);
    }
    
    /// <summary>
    /// Both setting-change handlers queue a re-render with InvokeAsync because the events can be
    /// raised outside the renderer.
    /// </summary>
    private void OnPresentationModeChanged(object sender, bool b)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnTallTitleBarChanged(object sender, EventArgs b)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Converts a base width into CSS pixels using window scaling and zoom. For example, a base of
    /// 136 with scaling 150 and zoom 1.25 gives 136 × 1.5 / 1.25 = 163.2, which truncates to
    /// "width: 163px;".
    /// </summary>
    private string WindowsCloseMinMaxButtonsWidthStyle
    {
        get
        {
            var width = IsWindowsTallTitleBar ? 144 : 136;
            // Without a window the scaling stays 100, so the factor is 1.0 and only zoom affects
            // the result.
            double hDpi = 100;
            var window = this.MainPage?.Window;
            if (window != null)
            {
                hDpi = NativeHandlers.GetWindowScaling(window);
            }
            else
            {
                logger.Warn("WindowsCloseMinMaxButtonsWidthStyle - Could not find current window for toolbar.");
            }

            double hDpiFraction = hDpi / 100.0d;
            int widthInPixels = (int)(width * hDpiFraction / VenusSession.ZoomLevel);
            return "width: " + widthInPixels.ToCss() + "px;";
        }
    }

    /// <summary>
    /// Only tabs whose Data is a BrainTab get the TabContextMenu items; anything else gets an empty
    /// menu.
    /// </summary>
    private MenuData GetTabContextMenuData(TabInfo tabInfo)
    {
        if (tabInfo?.Data is BrainTab _)
        {
            return VulcanCommandManager.GetMenuData("TabContextMenu", InteractionManager);
        }

        return new MenuData();
    }
    
    /// <summary>
    /// Records which tab the menu was opened on in the interaction manager's TargetTab, for the
    /// context-menu commands that follow.
    /// </summary>
    private void HandleTabContextMenuOpening(TabInfo tabInfo)
    {
        if (tabInfo?.Data is BrainTab brainTab)
        {
            (InteractionManager as DekuInteractionManager).TargetTab = brainTab;
        }
    }

    private async Task HandleTabContextMenuItemClicked(string commandId)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Lookup order is the main menu id first, then AI script ids, then the captured fragment
    /// provider; null means no custom fragment exists for that id.
    /// </summary>
    private RenderFragment? GetDekuToolbarRenderFragment(string id)
    {
        // Check if this is an AI Script button - handle it directly since scripts can change at runtime
        if (id == "MainMenuButtonCustomRenderFragment")
        {
            return RenderMainMenuButton;
        }

        if (AiScript.IsScriptCommandId(id))
        {
            return RenderAiScriptButton(id);
        }

        var fragment = _fragmentProvider?.GetRenderFragment(id);
        if (fragment != null)
        {
            return fragment;
        }
        
        return null;
    }

    private RenderFragment RenderMainMenuButton => (RenderTreeBuilder __builder) =>
    {
        __builder.OpenComponent<MainMenuButton>(59);
        __builder.CloseComponent();
    };

    private BrainContext? BrainContext => InteractionContext?.BrainContext;

    /// <summary>
    /// Returns null when the id does not parse to a script id or the loaded config has no such
    /// script. The script found here is captured by the fragment's click handler.
    /// </summary>
    private RenderFragment? RenderAiScriptButton(string commandId)
    {
        var scriptId = AiScript.ParseScriptId(commandId);
        if (!scriptId.HasValue)
        {
            return null;
        }

        var config = ClientInfo.GetLoadedAiScriptsConfig();
        var script = config.GetScript(scriptId.Value);
        if (script == null)
        {
            return null;
        }

        return (RenderTreeBuilder __builder) =>
        {
            __builder.OpenComponent<CompactButton>(60);
            __builder.AddComponentParameter(61, "FAIcon", script.Icon);
            __builder.AddComponentParameter(62, "Label", script.Name);
            __builder.AddComponentParameter(63, "Tooltip", script.Name);
            __builder.AddComponentParameter(64, "OnClickCallback", EventCallback.Factory.Create(this, async () =>
            {
                await ExecuteAiScriptAsync(script);
            }));
            __builder.AddComponentParameter(65, "HighlightBackgroundHoverColors", "hover:bg-vapp-btn-hover");
            __builder.AddComponentParameter(66, "Class", "title-bar-widget");
            __builder.CloseComponent();
        };
    }

    /// <summary>
    /// Runs the script against the current interaction context's BrainContext, which can be null
    /// when there is no interaction context.
    /// </summary>
    private Task ExecuteAiScriptAsync(AiScript script)
    {
        return AiScriptHelper.ExecuteAsync(script, BrainContext, InteractionContext, AiChatStateService, ClientInfo);
    }


    /// <summary>
    /// Null until the first render captures the ToolbarRenderFragmentProvider.
    /// </summary>
    private VulcanShared.Controls.Toolbars.ToolbarRenderFragmentProvider _fragmentProvider;
    
    /// <summary>
    /// The disposed flag is set before anything else, then the three handlers are removed.
    /// JavaScript is told to dispose all size observers on every platform, and the object reference
    /// is released last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _isDisposed = true;
        
        ClientInfo.PresentationModeChanged -= OnPresentationModeChanged;
        ClientInfo.TallTitleBarChanged -= OnTallTitleBarChanged;
        VenusSession.WindowResizedAsync -= OnWindowResized;

        
        await VenusJS.VenusUtilsInvokeVoidAsync("disposeAllSizeMonitoringObservers");
        _objRef?.Dispose();
    }
}
