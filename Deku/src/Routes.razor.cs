/*
 * Builds the app's root routing tree. The current MainPage and its tab manager are cascaded to
 * every routed component, and a Router resolves pages from the app assembly and the ErrorPage
 * assembly. Unmatched addresses get a localized not-found view inside a DekuContainer. On
 * initialization the component publishes the tab manager to an accessor, copies the active tab's
 * state into the shared TabState, and seeds page history with the starting path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Deku.Services;
using System;
using System.Reflection;
using WelreLio.Client;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Deku
{
    public class Routes : ComponentBase
    {
        /// <summary>
        /// Static, so one logger is shared by every Routes instance.
        /// </summary>
        static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("Deku.Routes");

        [Inject]
        MainPageLocator MainPageLocator { get; set; }

        [Inject]
        NavigationManager NavigationManager { get; set; }

        [Inject]
        PageHistory PageHistory { get; set; }

        [Inject]
        IWindowTabManagerAccessor WindowTabManagerAccessor { get; set; }

        [Inject]
        TabState TabState { get; set; }

        [Inject]
        ILocalizer Localizer { get; set; }

        /// <summary>
        /// Read on each use, so it reflects whichever MainPage the locator holds at that moment;
        /// both this and WindowTabManager can be null.
        /// </summary>
        private MainPage MainPage => MainPageLocator.Current;
        private WindowTabManager WindowTabManager => MainPage?.TabManager;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<CascadingValue<MainPage>>(0);
            __builder.AddComponentParameter(1, "Value", (object)MainPage);
            // IsFixed tells Blazor the value will not change, so descendants are not notified or
            // re-rendered if the locator later returns a different page.
            __builder.AddComponentParameter(2, "IsFixed", (object)true);
            __builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<CascadingValue<WindowTabManager>>(4);
                __builder2.AddComponentParameter(5, "Value", (object)WindowTabManager);
                __builder2.AddComponentParameter(6, "IsFixed", (object)true);
                __builder2.AddComponentParameter(7, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.OpenComponent<Router>(8);
                    __builder3.AddComponentParameter(9, "AppAssembly", (object)typeof(MauiProgram).Assembly);
                    // Pages in the ErrorPage assembly are routable too; without this entry their
                    // routes would fall through to NotFound.
                    __builder3.AddComponentParameter(10, "AdditionalAssemblies", (object)new Assembly[] { typeof(Deku.Services.Controls.ErrorPage).Assembly });
                    __builder3.AddAttribute(11, "Found", (RenderFragment<RouteData>)(routeData => __builder4 => {
                        __builder4.OpenComponent<RouteView>(12);
                        __builder4.AddComponentParameter(13, "RouteData", (object)routeData);
                        __builder4.AddComponentParameter(14, "DefaultLayout", (object)typeof(VulcanShared.MainLayout));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(15, "\n            ");
                        // After the matched page renders, FocusOnNavigate moves focus to the first
                        // h1 element it finds.
                        __builder4.OpenComponent<FocusOnNavigate>(16);
                        __builder4.AddComponentParameter(17, "RouteData", (object)routeData);
                        __builder4.AddComponentParameter(18, "Selector", (object)"h1");
                        __builder4.CloseComponent();
                    }));
                    // Unmatched addresses still render inside a DekuContainer, so the not-found
                    // message gets the same container as routed pages.
                    __builder3.AddAttribute(19, "NotFound", (RenderFragment)(__builder4 => {
                        __builder4.OpenComponent<Deku.Pages.DekuContainer>(20);
                        __builder4.AddAttribute(21, "PageFragment", (RenderFragment)(__builder5 => {
                            __builder5.OpenComponent<PageTitle>(22);
                            __builder5.AddAttribute(23, "ChildContent", (RenderFragment)(__builder6 => {
                                // The title and body text are looked up by localization key, and
                                // the OK link returns to the root route.
                                __builder6.AddContent(24, Localizer["UserAlert.NotFound", 0]);
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(25, "\n                    ");
                            __builder5.OpenElement(26, "div");
                            __builder5.AddAttribute(27, "class", "p-8");
                            __builder5.OpenElement(28, "div");
                            __builder5.AddAttribute(29, "class", "h3 pr-1");
                            __builder5.AddContent(30, Localizer["UserAlert.AddressDoesNotExist", 0]);
                            __builder5.CloseElement();
                            __builder5.AddMarkupContent(31, "\n                        ");
                            __builder5.OpenElement(32, "div");
                            __builder5.AddAttribute(33, "class", "mt-2 btn w-fit");
                            __builder5.OpenElement(34, "a");
                            __builder5.AddAttribute(35, "href", "/");
                            __builder5.AddContent(36, Localizer["Button.OK", 0]);
                            __builder5.CloseElement();
                            __builder5.CloseElement();
                            __builder5.CloseElement();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
 
        protected override void OnInitialized()
        {
            try
            {
                logger.Info(LogMessage.Create("Routes.OnInitialized starting"));

                // Without a tab manager, tab registration and state proxying are skipped, but page
                // history is still initialized.
                if (WindowTabManager != null)
                {
                    WindowTabManagerAccessor.SetWindowTabManager(WindowTabManager);

                    // Initialize TabState from WindowTabManager's active tab.
                    // This ensures when a new Router is created during navigation,
                    // it doesn't overwrite the TabState with null.
                    var activeTab = WindowTabManager.GetActiveTab();
                    // When no tab is active, TabState keeps whatever state it already had.
                    if (activeTab != null) TabState.SetProxyTabState(activeTab.TabState);
                }

                // Initialize page history system with current location.
                var currentLocation = new Uri(NavigationManager.Uri).AbsolutePath;
                // Only the absolute path is recorded, so a location ending in /brains?id=5 is
                // stored as /brains, without its query string or fragment.
                PageHistory.SetInitialLocation(currentLocation);

                logger.Info(LogMessage.Create("Routes.OnInitialized completed successfully"));
            }
            catch (Exception ex)
            {
                // The full exception text is logged before the rethrow, so the component's
                // initialization still fails.
                logger.Error(LogMessage.Create($"Routes.OnInitialized failed: {ex}"));
                throw;
            }
        }
    }
}
