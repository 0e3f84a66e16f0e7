/*
 * Renders a compact top toolbar for the brains list page. It holds a drawer button, a filter input
 * two-way bound to the page's query text, a new-brain button, and right-side buttons. The page
 * comes from the cascading page context, and the toolbar height depends on platform and user
 * settings. Initialize subscribes to client notification and language events, which trigger
 * re-renders, and Dispose unsubscribes them. On first render, under Deku on Windows, JavaScript
 * starts watching elements with class title-bar-widget and reports their rects back through
 * TitleBarWidgetRectsChanged to the bridge for this tab; the filter input is then focused.
 */
using WebAppVulcan.Shared.Controls;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WelreLio.Client;
using Venus;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace VulcanShared.Controls.Toolbars
{
    public class BrainsListToolbarCompact : VenusComponentBase, IDisposable
    {
        [Inject] TabState TabState { get; set; }
        [Inject] IDekuBridge DekuBridge { get; set; }
        [Inject] VenusJS VenusJS { get; set; }
        [Inject] WelreLio.Core.BackendPlatformInfo BackendPlatformInfo { get; set; }
        [Inject] Control.PageContainerLocator PageContainerLocator { get; set; }
        [Inject] WelreLio.Sys.ILocalizer Localizer { get; set; }
        [Inject] VulcanClientInfo ClientInfo { get; set; }
        [Inject] NavigationManager NavigationManager { get; set; }
        
        [CascadingParameter] public IPageContext PageContext { get; set; }
        
        /// <summary>
        /// Uses an `as` cast, so this is null whenever the cascaded context is some other page
        /// type.
        /// </summary>
        public BrainsListPage BrainsListPage => PageContext as BrainsListPage;
        
        private bool IsDekuWindows => BackendPlatformInfo.IsDeku && BackendPlatformInfo.OsType == WelreLio.Core.Model.OsType.Windows;
        private bool IsWindowsTallTitleBar => IsDekuWindows && ClientInfo.UserSettings.TallTitleBar;
        private string WindowsToolbarHeightClass => IsWindowsTallTitleBar ? "h-[48px]" : "h-[32px]";
        /// <summary>
        /// Deku on Windows with the tall title bar setting gives h-[48px], and without it h-[32px];
        /// every other platform gets the responsive portrait/landscape height classes.
        /// </summary>
        private string HeightClass => IsDekuWindows ? WindowsToolbarHeightClass : $"portrait:h-12 landscape:h-10";
        
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Venus.Controls.Toolbar.TopToolbarTemplate>(0);
            builder.AddComponentParameter(1, "AdjustForSideBar", false);
            builder.AddComponentParameter(2, "PaddingClass", "px-1 md:px-3");
            builder.AddComponentParameter(3, "HeightClass", HeightClass);
            // Passed as a delegate, so BuildCenter runs each time TopToolbarTemplate renders its
            // center slot and reads the current page and setting values then.
            builder.AddAttribute(4, "Center", (RenderFragment)BuildCenter);
            builder.CloseComponent();
        }
        
        private void BuildCenter(RenderTreeBuilder builder)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex place-items-center h-full");
            
            builder.OpenComponent<Venus.Controls.CompactButton>(7);
            // The title-bar-widget class is the selector handed to the size monitor in
            // OnAfterRenderAsync, so this button's rect is reported to the bridge on Deku Windows.
            builder.AddComponentParameter(8, "Class", "title-bar-widget");
            builder.AddComponentParameter(9, "FAIcon", "bars");
            builder.AddComponentParameter(10, "Label", Localizer["BrainToolbar.ShowDrawer", 0]);
            builder.AddComponentParameter(11, "TextSize", "xl");
            builder.AddComponentParameter(12, "ShowOutline", false);
            builder.AddComponentParameter(13, "OnClickCallback", EventCallback.Factory.Create(this, () =>
            {
                // If no page container is current, the click does nothing.
                PageContainerLocator.Current?.ShowLeftDrawer(null);
            }));
            builder.CloseComponent();
            
            builder.AddMarkupContent(14, "<div class=\"h-6 w-px bg-vapp-border mx-2\"></div>");
            
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "flex place-items-center gap-2");
            
            builder.OpenComponent<Venus.Controls.VenusInput>(17);
            // This id must match the one focused by id in OnAfterRenderAsync.
            builder.AddComponentParameter(18, "Id", "filter-brains-input-compact");
            builder.AddComponentParameter(19, "Placeholder", Localizer["BrainsListPage.FilterList", 0]);
            builder.AddComponentParameter(20, "Spellcheck", ClientInfo.UserSettings.EnableSpellcheck);
            builder.AddComponentParameter(21, "FAIcon", "magnifying-glass");
            builder.AddComponentParameter(22, "ContainerClass", "title-bar-widget max-w-24 w-24 flex-shrink-0 transition-all duration-300 ease-out");
            builder.AddComponentParameter(23, "InputClass", "text-input");
            // Value is read from the page's QueryText and ValueChanged writes edits back, so the
            // page owns the filter text.
            builder.AddComponentParameter(24, "Value", BrainsListPage.QueryText);
            builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                BrainsListPage.QueryText = value;
            }));
            // The captured reference backs FocusFilterInput and ClearFilterInput and stays null
            // until this input has rendered.
            builder.AddComponentReferenceCapture(26, value => _filterBrainsInputCompact = (Venus.Controls.VenusInput)value);
            builder.CloseComponent();
            
            builder.AddMarkupContent(27, "\n                ");
            
            builder.OpenComponent<Venus.Controls.CompactButton>(28);
            builder.AddComponentParameter(29, "Class", "title-bar-widget");
            builder.AddComponentParameter(30, "FAIcon", "add");
            builder.AddComponentParameter(31, "Label", Localizer["BrainsListPage.NewBrain", 0]);
            builder.AddComponentParameter(32, "TextSize", "xl");
            builder.AddComponentParameter(33, "ShowOutline", false);
            // The handler delegate is bound to the page's GeneralBrainDialogs instance at build
            // time.
            builder.AddComponentParameter(34, "OnClickCallback", EventCallback.Factory.Create(this, new Func<Task>(BrainsListPage.GeneralBrainDialogs.ShowNewBrainDialog)));
            builder.CloseComponent();
            
            builder.CloseElement();
            
            builder.AddMarkupContent(35, "<div class=\"flex-1\"></div>");
            
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "flex place-items-center gap-2");
            builder.OpenComponent<BrainBoxButton>(38);
            builder.CloseComponent();
            builder.AddMarkupContent(39, "\n                ");
            builder.OpenComponent<RightDrawerButton>(40);
            builder.CloseComponent();
            builder.CloseElement();
            
            builder.AddMarkupContent(41, "\n            ");
            builder.OpenComponent<WindowControlsRightPlaceholder>(42);
            builder.CloseComponent();
            
            builder.CloseElement();
        }
        
        protected override void Initialize()
        {
            // Both subscriptions must be removed in Dispose, or the client info object keeps this
            // component alive and re-rendering.
            ClientInfo.NotificationsChanged += NotificationsChangedHandler;
            ClientInfo.LanguageChanged += OnLanguageChanged;
        }
        
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // InvokeAsync runs StateHasChanged on the component's dispatcher whatever thread
            // raises the event.
            InvokeAsync(StateHasChanged);
        }
        
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                if (IsDekuWindows)
                {
                    // The object reference lets JavaScript call TitleBarWidgetRectsChanged on this
                    // instance by name.
                    var SelfReference = DotNetObjectReference.Create(this);
                    await VenusJS.VenusUtilsInvokeVoidAsync("startSizeMonitoringByClass", "title-bar-widget", "TitleBarWidgetRectsChanged", SelfReference, 100);
                }
                // Runs on every platform on first render, after the monitoring call (if any) has
                // completed.
                await VenusJS.DomUtilsInvokeVoidAsync("focusElementByIdWithRetry", "filter-brains-input-compact");
            }
        }
        
        [JSInvokable]
        [System.Reflection.Obfuscation(Exclude = true)]
        public async Task TitleBarWidgetRectsChanged(WidgetRectsData[] elements, double zoomFactor)
        {
            // Tags the rects and zoom factor with this tab's id before handing them to the bridge.
            DekuBridge.TitleBarWidgetRectsChanged(TabState.TabId, elements, zoomFactor);
        }
        
        private Venus.Controls.VenusInput _filterBrainsInputCompact;
        
        public async Task FocusFilterInput()
        {
            // Does nothing if the input has not been captured yet.
            if (_filterBrainsInputCompact != null)
            {
                await _filterBrainsInputCompact.FocusAsync();
            }
        }
        
        public async Task ClearFilterInput()
        {
            // Does nothing if the input has not been captured yet.
            if (_filterBrainsInputCompact != null)
            {
                await _filterBrainsInputCompact.ClearAsync();
            }
        }
        
        private void NotificationsChangedHandler(object sender, EventArgs e)
        {
            // Same dispatcher hop as OnLanguageChanged, re-rendering so notification-driven state
            // shows.
            InvokeAsync(StateHasChanged);
        }
        
        public void Dispose()
        {
            ClientInfo.NotificationsChanged -= NotificationsChangedHandler;
            ClientInfo.LanguageChanged -= OnLanguageChanged;
            
            // Dispose is synchronous, so the JS call that removes all size-monitoring observers is
            // queued for the next render instead of being awaited here.
            VenusJS.QueueActionOnNextRender(async () =>
            {
                await VenusJS.VenusUtilsInvokeVoidAsync("disposeAllSizeMonitoringObservers");
            });
        }
    }
}
