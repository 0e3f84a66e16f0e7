#nullable enable annotations
using System.Reflection;
using Deku.Controls;
using Deku.Model;
using Deku.Services;
using Deku.Services.Controls;
using Deku.Services.Controls.Dialogs;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Response;
using WelreLio.Client;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Helpers;
using Venus.Model;
using Vulcan.Model;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;

namespace Deku.Pages;

public class DekuContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable
{
    #region Fields

    private DekuMainToolbar _dekuMainToolbar = null!;
    private UpdateDialog _updateDialog = null!;
    private OfflineActivationDialog? _offlineActivationDialog;
    private EulaDialog? _eulaDialog;
    private IUpdateHelper? _updateHelper;
    private bool _showMaintenanceMode;
    private bool _maintenanceCompleted;
    private string? _maintenanceMessage;
    private double _maintenanceProgressValue;
    private IProgress<double>? _maintenanceProgress;
    private bool _isWorkingOnSync;
    private bool _showPendingUpdatePage;
    private bool _isInitialized;
    private bool _isReady;
    private bool _isDeepLinkSubscribed;
    private DotNetObjectReference<DekuContainer>? _objRef;
    private bool _isDisposed;
    private DownloadRemoteBrainDialog? _downloadRemoteBrainDialog;

    #endregion Fields

    #region Properties

    [CascadingParameter]
    public MainPage MainPage { get; set; } = default!;

    [CascadingParameter]
    public WindowTabManager WindowTabManager { get; set; } = default!;

    [Parameter]
    public RenderFragment? PageFragment { get; set; } = null!;

    [Inject]
    private VulcanShared.Services.ICoreAppActions CoreAppActions { get; set; }
    
    [Inject] 
    private BrainProvider BrainProvider { get; set; } = null!;

    [Inject] 
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Inject] 
    private MetaBrainManager MetaBrainManager { get; set; } = null!;
    
    [Inject] 
    private TabState TabState { get; set; } = null!;

    [Inject] 
    private IDependencyResolver DependencyResolver { get; set; } = null!;

    [Inject]
    private BrainsListPageLocator BrainsListPageLocator { get; set; } = null!;
    
    [Inject]
    private BrainPageLocator BrainPageLocator { get; set; } = null!;

    [Inject]
    private IAttachmentSourceDirectoryVerifierHelper AsdvHelper { get; set; }
    
    [Inject]
    private IAttachmentSourceDirectoryVerifier Asdv { get; set; }

    [Inject]
    private IDeepLinkCoordinator DeepLinkCoordinator { get; set; }
    
    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

    [Inject]
    private IWindowManager WindowManager { get; set; }
    
    [Inject]
    private INativeHandlers NativeHandlers { get; set; }

    [Inject]
    private VenusJS VenusJS { get; set; }

    [Inject]
    private VulcanJS VulcanJS { get; set; }

    [Inject]
    private ILocalizer Localizer { get; set; }

    [Inject]
    private VenusSession VenusSession { get; set; }

    [Inject]
    private IPersistentApplicationState PersistentApplicationState { get; set; }
    
    [Inject]
    private BackgroundSyncExecutor BackgroundSyncExecutor { get; set; } = null!;

    [Inject]
    private DekuStateManager DekuStateManager { get; set; } = null!;

    [Inject]
    private IUserManager UserManager { get; set; } = null!;

    [Inject]
    private DekuContainerLocator DekuContainerLocator { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    private DateTime _lastBackgroundSyncDateTime = DateTime.MinValue;

    private static readonly ILogger logger = LogManager.GetLogger(typeof(DekuContainer).FullName!);

    public DekuMainToolbar DekuMainToolbar => _dekuMainToolbar;
    
    // Explicit interface implementation to avoid type conversion issues
    IDekuMainToolbar IDekuContainer.DekuMainToolbar => _dekuMainToolbar;

    private IPageContext _pageContext = null!;
    public IPageContext PageContext => _pageContext;

    private readonly Guid _containerId = Guid.NewGuid();
    
    // Lock object for thread-safe file activation requests
    private readonly object _fileActivationRequestLock = new object();
    
    private RenderFragment _dekuToolbarRenderFragment => builder =>
    {
        // Normal toolbar for larger screens
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "hidden sm:block");
        builder.OpenComponent<DekuMainToolbar>(93);
        builder.AddComponentReferenceCapture(94, inst => _dekuMainToolbar = (DekuMainToolbar)inst);
        builder.CloseComponent();
        builder.CloseElement();

        // Compact toolbar for small screens
        if (BackendPlatformInfo.IsDekuMacOs)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "block sm:hidden");
            builder.OpenComponent<DekuCompactToolbar>(97);
            builder.CloseComponent();
            builder.CloseElement();
        }
    };

    private bool IsHardwareKeyboardAvailable() => NativeHandlers.IsHardwareKeyboardAvailable;

    private double BaseFontSize => NativeHandlers.GetBaseFontSize();
    private Window CurrentWindow => MainPage.Window;
    private SyncStatusDialog? SyncStatusDialog { get; set; } = null!;
    
    #endregion Properties

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "style");
        builder.AddMarkupContent(1, "\n    html {\n        font-size: ");
        // Falls back to 16 px when the native base font size is not positive.
        builder.AddContent(2, CssExtensions.ToCss(BaseFontSize > 0 ? BaseFontSize : 16));
        builder.AddMarkupContent(3, "px;\n    }\n");
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n\n");
        builder.OpenComponent<DekuErrorBoundary>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "relative");
            if (_showMaintenanceMode)
            {
                content.OpenComponent<DekuCompactToolbar>(9);
                content.CloseComponent();
                content.AddMarkupContent(10, "\n                ");
                content.OpenComponent<MaintenanceModeOverlay>(11);
                content.AddComponentParameter(12, "IsVisible", true);
                content.AddComponentParameter(13, "IsCompleted", _maintenanceCompleted);
                content.AddComponentParameter(14, "Message", _maintenanceMessage);
                content.AddComponentParameter(15, "ProgressValue", _maintenanceProgressValue);
                content.AddComponentParameter(16, "OnExitClicked", EventCallback.Factory.Create(this, ExitApplicationAsync));
                content.CloseComponent();
            }
            else if (_showPendingUpdatePage)
            {
                content.OpenComponent<DekuCompactToolbar>(17);
                content.CloseComponent();
                content.AddMarkupContent(18, "\n                ");
                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "flex flex-col items-center justify-center h-screen");
                content.OpenElement(21, "div");
                content.AddAttribute(22, "class", "text-center");
                content.OpenElement(23, "div");
                content.AddAttribute(24, "class", "flex justify-center");
                content.OpenComponent<WelreLioLogo>(25);
                content.AddComponentParameter(26, "ShowFullLogoOnNarrowScreens", true);
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(27, "\n                        ");
                content.OpenElement(28, "div");
                content.AddAttribute(29, "class", "mt-4");
                content.AddContent(30, Localizer["UserAlert.ProceedToUpdate"]);
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            else
            {
                content.OpenComponent<CascadingValue<Guid>>(31);
                content.AddComponentParameter(32, "Name", "DekuContainerId");
                content.AddComponentParameter(33, "Value", _containerId);
                content.AddComponentParameter(34, "IsFixed", true);
                content.AddComponentParameter(35, "ChildContent", (RenderFragment)(containerIdContent =>
                {
                    containerIdContent.OpenComponent<CascadingValue<IDekuContainer>>(36);
                    containerIdContent.AddComponentParameter(37, "Value", this);
                    containerIdContent.AddComponentParameter(38, "IsFixed", true);
                    containerIdContent.AddComponentParameter(39, "ChildContent", (RenderFragment)(containerContent =>
                    {
                        containerContent.OpenComponent<CascadingValue<RenderFragment>>(40);
                        containerContent.AddComponentParameter(41, "Value", _dekuToolbarRenderFragment);
                        containerContent.AddComponentParameter(42, "IsFixed", true);
                        containerContent.AddComponentParameter(43, "ChildContent", (RenderFragment)(pageContent =>
                        {
                            pageContent.AddContent(44, PageFragment);
                        }));
                        containerContent.CloseComponent();
                    }));
                    containerIdContent.CloseComponent();
                }));
                content.CloseComponent();
            }
            content.CloseElement();
            content.AddMarkupContent(45, "\n        ");
            content.OpenElement(46, "div");
            content.AddAttribute(47, "class", "absolute");
            content.OpenComponent<Deku.Services.Controls.Dialogs.SyncStatusDialog>(48);
            content.AddComponentReferenceCapture(49, inst => SyncStatusDialog = (Deku.Services.Controls.Dialogs.SyncStatusDialog)inst);
            content.CloseComponent();
            content.AddMarkupContent(50, "\n            ");
            content.OpenComponent<SyncStatusToolbar>(51);
            content.AddComponentParameter(52, "ContainerId", _containerId);
            content.CloseComponent();
            content.AddMarkupContent(53, "\n            ");
            content.OpenComponent<DownloadRemoteBrainDialog>(54);
            content.AddComponentReferenceCapture(55, inst => _downloadRemoteBrainDialog = (DownloadRemoteBrainDialog)inst);
            content.CloseComponent();
            content.AddMarkupContent(56, "\n            ");
            content.OpenComponent<UpdateDialog>(57);
            content.AddComponentReferenceCapture(58, inst => _updateDialog = (UpdateDialog)inst);
            content.CloseComponent();
            content.AddMarkupContent(59, "\n            ");
            content.OpenComponent<OfflineActivationDialog>(60);
            content.AddComponentReferenceCapture(61, inst => _offlineActivationDialog = (OfflineActivationDialog)inst);
            content.CloseComponent();
            content.AddMarkupContent(62, "\n            ");
            content.OpenComponent<EulaDialog>(63);
            content.AddComponentReferenceCapture(64, inst => _eulaDialog = (EulaDialog)inst);
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddAttribute(65, "ErrorContent", (RenderFragment<Exception>)(exception => errorContent =>
        {
            errorContent.OpenElement(66, "div");
            errorContent.AddAttribute(67, "class", "m-2");
            errorContent.OpenElement(68, "div");
            errorContent.AddAttribute(69, "class", "flex flex-row gap-2");
            errorContent.AddMarkupContent(70, "<i class=\"fas fa-fw fa-exclamation-triangle text-2xl text-vapp-accent-warning\"></i>\n\n                ");
            errorContent.OpenElement(71, "div");
            errorContent.AddAttribute(72, "class", "flex flex-col gap-2");
            errorContent.AddMarkupContent(73, "<div>An unhandled error has occurred.</div>\n\n                    ");
            errorContent.OpenElement(74, "div");
            errorContent.AddAttribute(75, "class", "w-fit");
            errorContent.OpenComponent<CompactButton>(76);
            errorContent.AddComponentParameter(77, "FAIcon", "refresh");
            errorContent.AddComponentParameter(78, "Label", "Reload");
            errorContent.AddComponentParameter(79, "HideLabelAtSize", "");
            errorContent.AddComponentParameter(80, "ShowLabel", true);
            errorContent.AddComponentParameter(81, "OnClickCallback", EventCallback.Factory.Create(this, GoToRootAsync));
            errorContent.AddComponentParameter(82, "TextSize", "sm");
            errorContent.CloseComponent();
            errorContent.CloseElement();
            if (BackendPlatformInfo.IsDeku)
            {
                CommandBase emailLogFileCommand = VulcanCommandManager.GetCommandById(InteractionManager, "Account.EmailLogFile");
                // The log-email button appears only when that command can currently execute. The
                // lookup result is used without a null check.
                if (emailLogFileCommand.CanExecute())
                {
                    errorContent.OpenElement(83, "div");
                    errorContent.AddAttribute(84, "class", "w-fit");
                    errorContent.OpenComponent<CommandButton>(85);
                    errorContent.AddComponentParameter(86, "Command", emailLogFileCommand);
                    errorContent.AddComponentParameter(87, "TextSize", "sm");
                    errorContent.CloseComponent();
                    errorContent.CloseElement();
                }
            }
            errorContent.CloseElement();
            errorContent.CloseElement();
            // Exception details are rendered only in debug builds.
            if (exception != null && BackendPlatformInfo.IsDebug)
            {
                errorContent.AddMarkupContent(88, "<div class=\"h2 pt-4\">Unhandled Exception:</div>\n                    ");
                errorContent.OpenElement(89, "div");
                errorContent.AddContent(90, exception);
                errorContent.CloseElement();
            }
            errorContent.CloseElement();
        }));
        builder.CloseComponent();
    }

    #endregion Rendering

    #region Initialization

    protected override void Initialize()
    {
        MainPage.OnWindowActivated += WindowActivatedHandler;
        CurrentWindow.Deactivated += WindowDeactivatedHandler;

        // With a WebView pool the container is not rebound to tab changes here. In that case the
        // proxy TabState is not set and the tab-activation handler is not subscribed.
        if (!WindowTabManager.IsUsingWebViewPool)
        {
            // Subscribe to tab changes for this container instance
            // This ensures URL updates when container is reused
            WindowTabManager.OnTabActivated += HandleTabActivatedNavigation;

            // Initialize TabState proxy with the active tab's TabState
            // This ensures that when the container is first rendered with a no-cache WebView,
            // it has the correct active tab state rather than an empty new instance
            var activeTab = WindowTabManager.GetActiveTab();
            // With no active tab yet, TabState keeps its own fresh instance until
            // HandleTabActivatedNavigation later binds a proxy.
            if (activeTab != null)
            {
                TabState.SetProxyTabState(activeTab.TabState);
            }
        }

        // Registers the container under the tab id and active flag as they are at this point. This
        // must come after the proxy is set, so the id read here is the active tab's.
        DekuContainerLocator.Add(this, TabState.TabId, TabState.IsActiveTab);

        NativeHandlers.BaseFontSizeAction = BaseFontSizeChangedHandler;
        CoreAppActions.OnNavigateToBrain = HandleNavigateToBrainAsync;
        CoreAppActions.OnActivateThought = async (brainId, thoughtId) =>
        {
            NavigationManager.NavigateTo(Utils.GetBrainRoute(brainId, thoughtId), false);
        };
        CoreAppActions.OnOpenBrainLink = async (url) =>
        {
            await DeepLinkCoordinator.HandleDeepLinkAsync(url);
        };
        CoreAppActions.OnExecuteBrainBoxCommand = async () =>
        {
            await new VulcanShared.Commands.BrainBoxCommand(InteractionManager).VerifyAndExecuteAsync();
        };
        DekuStateManager.IsBrainBoxDialogShowingFunc = () => InteractionManager.ActiveBrainDialogs?.IsBrainBoxDialogShowing ?? false;
        
        PersistentApplicationState.WindowTabsRestored += WindowTabsRestoredHandler;
        
        // Only subscribe immediately when we already have a definitive window context.
        // On macOS startup, the MainPage receives its MauiWindow slightly later, so the tabs-restored
        // event will drive the subscription path instead.
        EnsureDeepLinkSubscription();

        if (BackendPlatformInfo.IsDekuDesktop)
        {
            _updateHelper = DependencyResolver.Resolve<IUpdateHelper>();
            _updateHelper.OnUpdateTriggered += UpdateTriggeredHandler;
        }
        
        // Initialize ASDV
        if (ClientInfo.UserId != Guid.Empty)
        {
            AsdvHelper.StartAsync().EnableExceptionLogging("DekuContainer.StartAsdv");
        }

        _isInitialized = true;
    }

    #endregion Initialization

    /// <summary>
    /// Sets up the container for the current page, and generalized pending navigate requests and menu command actions.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }

        if (firstRender)
        {
            // Created once and handed to the gesture and input-activity JS. Those scripts call
            // back into the JSInvokable methods below, and DisposeAsync disposes the reference.
            _objRef = DotNetObjectReference.Create(this);
            await VulcanJS.GestureRecognizerJSInvokeVoidAsync("init", _objRef);

            // Disposal can happen during the awaited JS call above. This second check stops
            // further setup on a torn-down component.
            if (_isDisposed)
            {
                return;
            }
            
            // Set up macOS-specific input detection for security wipe
            if (BackendPlatformInfo.OsType == OsType.MacOs)
            {
                try
                {
                    await VulcanJS.VulcanUtilsInvokeVoidAsync("detectInputActivity", _objRef);
                }
                catch (Exception e)
                {
                    logger.Warn($"Ignoring exception while initializing input activity detection on macOS: {e.Message}");
                }
            }

            VenusSession.SetHardwareKeyboardAvailableFunc(() => NativeHandlers.IsHardwareKeyboardAvailable);
            if (Asdv is DekuAttachmentSourceDirectoryVerifier dasdv)
            {
                dasdv.SetVenusSession(VenusSession);
            }
            
            // Handle the rest in the background to not block rendering
            HandleFirstRenderSetupAsync().EnableExceptionLogging("DekuContainer.OnAfterRenderAsync");
        }

        // Readiness also requires Initialize to have finished. It is updated on every render, not
        // only the first, and the background polling loops read it.
        _isReady = _isInitialized;
    }

    /// <summary>
    /// Handles initial non-rendering setup work for the first render
    /// This includes handling pending launch and activation requests
    /// and scheduling update checks.
    /// </summary>
    private async Task HandleFirstRenderSetupAsync()
    {
        // Wait for container to be ready before scheduling the automatic update check
        var timeout = Task.Delay(TimeSpan.FromSeconds(10));
        // Polls every 100 ms until OnAfterRenderAsync marks the container ready, but gives up
        // after 10 seconds and goes on anyway. The timeout task is created once, so the 10 seconds
        // count from entry and do not restart each loop.
        while (!_isReady)
        {
            var delay = Task.Delay(TimeSpan.FromMilliseconds(100));
            var completed = await Task.WhenAny(delay, timeout);
            if (completed == timeout)
                break;
        }
        
        HandleLaunchAndActivationRequestsAsync().EnableExceptionLogging("DekuContainer.HandleFirstRenderSetup");
        ScheduleUpdateCheckAsync().EnableExceptionLogging("DekuContainer.HandleFirstRenderSetup");
    }

    /// <summary>
    /// Schedules an update check after ensuring the container is ready.
    /// </summary>
    private async Task ScheduleUpdateCheckAsync()
    {
        // Repeats the same wait because this method runs separately. By the time it is called from
        // HandleFirstRenderSetupAsync the flag is usually already set, so this loop normally exits
        // at once.
        var timeout = Task.Delay(TimeSpan.FromSeconds(10));
        while (!_isReady)
        {
            var delay = Task.Delay(TimeSpan.FromMilliseconds(100));
            var completed = await Task.WhenAny(delay, timeout);
            if (completed == timeout)
                break;
        }

        // Give container a moment to be fully ready
        if (_isReady)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        // Check if we should prompt for a pending update instead of checking for new updates
        if (DekuStateManager.AppStateSettings.PendingUpdateVersion != null)
        {
            // Show prompt for pending update that is already downloaded instead of checking for new ones
            _updateHelper?.BeginInteractiveUpdate();
        }
        else
        {
            _updateHelper?.HandleAutomaticUpdateCheck();
        }
    }
    
    /// <summary>
    /// Handles the base font size change event raised by the native handlers.
    /// </summary>
    /// <param name="fontSize"></param>
    private void BaseFontSizeChangedHandler(double fontSize)
    {
        if (fontSize > 0)
        {
            // Non-positive sizes are ignored. The JS call is not awaited.
            VenusJS.VenusUtilsInvokeVoidAsync("setBaseFontSize", fontSize);
        }
    }
    
    [JSInvokable, Obfuscation(Exclude = true)]
    public void OnSwipeRight()
    {
        _dekuMainToolbar.GoBack();
    }
    
    [JSInvokable, Obfuscation(Exclude = true)]
    public void OnSwipeLeft()
    {
        _dekuMainToolbar.GoForward();
    }
    
    [JSInvokable, Obfuscation(Exclude = true)]
    public void OnInputActivity(string inputType)
    {
        // Notify the app that input was detected on this window
        // This will cancel any pending security wipe if the app is in background
        App.SetLastWindowToReceiveInput(MainPage, inputType);
    }

    private async Task GoToRootAsync() => await WindowTabManager.NavigateAndUpdateTabsAsync("/");

    /// <summary>
    /// Bind the PageContext to this container so its different parts are able to interact.
    /// </summary>
    /// <param name="pageContext"></param>
    public void SetPageContext(IPageContext pageContext)
    {
        _pageContext = pageContext;
        InteractionManager.Initialize(_pageContext);
    }

    #region Event Handling

    /// <summary>
    /// Handles update triggered by the update helper.
    /// </summary>
    private async void UpdateTriggeredHandler(object sender, EventArgs e)
    {
        try
        {
            // Shutdown all windows and exit to allow update to proceed
            await WindowManager.CloseAllWindowsAndExitAsync();

            // On Mac show a page for updating, as the close is restricted and waits for their input.
            if (BackendPlatformInfo.OsType == OsType.MacOs)
            {
                _showPendingUpdatePage = true;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            logger.Error($"Exception occurred in UpdateTriggeredHandler: {ex}");
        }
    }
    
    
    /// <summary>
    /// Handles window focus moving away from our activity, 
    /// releasing resources or animations, timers, etc.
    /// </summary>
    private void WindowDeactivatedHandler(object? sender, EventArgs e)
    {
        PerformSyncInBackgroundAsync().EnableExceptionLogging("DekuContainer.WindowDeactivatedHandler");
        PersistentApplicationState.Persist();
    }

    /// <summary>
    /// Handle window focus arriving at our activity.
    /// NOTE: This is called at app startup and every time app is in focus.
    /// </summary>
    private void WindowActivatedHandler(object? sender, EventArgs e)
    {
        if (TabState.IsActiveTab)
        {
            // Update the current container to this one when activated
            DekuContainerLocator.SetCurrent(this);
            DekuStateManager.ContainerActivated?.Invoke(this, _containerId);
            
            // Handle launch and activation requests
            HandleLaunchAndActivationRequestsAsync().EnableExceptionLogging("DekuContainer.WindowActivatedHandler");
        }
    }

    private void HandleTabActivatedNavigation(object? sender, Guid tabId)
    {
        var tab = WindowTabManager.Tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab == null)
        {
            return;
        }

        // Ensure the container is bound to this tab's state synchronously.
        TabState.SetProxyTabState(tab.TabState);

        string route;
        if (!string.IsNullOrEmpty(tab.CustomRoute))
        {
            route = tab.CustomRoute;
        }
        else if (tab.IsBrainsListPageTab)
        {
            route = "/brains";
        }
        else
        {
            route = Utils.GetBrainRoute(tab.BrainId, tab.TabState.ActiveThoughtId, default, default, default, default, false, tab.IsBrainBox);
        }

        // Paths compare without trailing slashes and ignoring case, so "/Brains/" and "/brains"
        // count as the same route and trigger no navigation.
        var currentAbsolutePath = new Uri(NavigationManager.Uri).AbsolutePath.TrimEnd('/');
        var targetRoute = route.TrimEnd('/');
        if (!currentAbsolutePath.Equals(targetRoute, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                NavigationManager.NavigateTo(route);
            }
            catch (Exception e)
            {
                logger.Error($"HandleTabActivatedNavigation failed for route '{route}': {e}");
            }
        }
    }
    
    /// <summary>
    /// Handles incoming launch and activation requests such as file or folder
    /// when the application is launched or gains focus.
    /// </summary>
    public void HandlePendingLaunchAndActivationRequests()
    {
        Task.Run(async () =>
        {
            await HandleLaunchAndActivationRequestsAsync();
        }).EnableExceptionLogging("DekuContainer.HandlePendingLaunchAndActivationRequests");
    }

    /// <summary>
    /// Handles incoming launch or activation requests such as file, folder, or reminder notifications
    /// when the application is launched or gains focus.
    /// </summary>
    private async Task HandleLaunchAndActivationRequestsAsync()
    {
        if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
        {
            // Try to use the active dialog context first
            var generalBrainDialogs = InteractionManager.GeneralBrainDialogs;
            if (generalBrainDialogs != null)
            {
                HandleFileActivationRequest(generalBrainDialogs);
            }
            else
            {
                // Register for when the BrainsListPage gets initialized (app-level)
                BrainsListPageLocator.PerformActionAfterInitialization(brainsListPage =>
                {
                    // Both page locators may fire. The lock and the re-check of the pending
                    // request make sure only the first page to initialize consumes the file, and
                    // the second callback finds it cleared.
                    lock (_fileActivationRequestLock)
                    {
                        if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
                        {
                            HandleFileActivationRequest(brainsListPage.GeneralBrainDialogs);
                        }
                    }
                });
                
                // Also register for BrainPage (window-specific)
                BrainPageLocator.PerformActionAfterInitialization(brainPage =>
                {
                    lock (_fileActivationRequestLock)
                    {
                        if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
                        {
                            HandleFileActivationRequest(brainPage.GeneralBrainDialogs);
                        }
                    }
                });
            }
        }
        // A reminder request takes precedence. When one is pending, dropped or inspectable items
        // are left for a later activation pass because of the else-if.
        if (!string.IsNullOrEmpty(NativeHandlers.PendingReminderNavigationRequest))
        {
            string reminderData = NativeHandlers.PendingReminderNavigationRequest;
            // Cleared before the awaited navigation so that an activation arriving meanwhile
            // cannot handle the same reminder twice.
            NativeHandlers.PendingReminderNavigationRequest = null; // Clear the request
            await HandleReminderActivationAsync(reminderData);
        }
        else if (NativeHandlers.PendingInspectableActivationRequest is {Length: > 0})
        {
            var items = NativeHandlers.PendingInspectableActivationRequest;
            // Cleared before processing for the same reason. If processing fails partway, the
            // remaining items are not retried.
            NativeHandlers.PendingInspectableActivationRequest = null; // Clear the request

            var itemsAdded = 0;
            var itemsAlreadyExisting = 0;
            var itemsFailed = 0;

            foreach (var item in items)
            {
                // Paths that no longer exist are skipped silently and are not counted as failed,
                // so none of the three notifications mentions them.
                if (File.Exists(item) || Directory.Exists(item))
                {
                    var response = await MetaBrainManager.AttachFileOrFolderToInboxAsync(ClientInfo.UserId, item);
                    if (response.IsSuccess())
                    {
                        itemsAdded++;
                    }
                    else if (response.Errors.Contains("Attachment already exists"))
                    {
                        itemsAlreadyExisting++;
                    }
                    else
                    {
                        itemsFailed++;
                    }
                }
            }
            
            // Show notification based on outcome
            if (itemsAdded > 0)
            {
                var addedNotification = new VenusNotification(NotificationType.Success, Guid.NewGuid())
                {
                    Title = "",
                    Description = itemsAdded > 1
                        ? Localizer.Format("BrainBoxPage.ItemsAddedToBrainBox", itemsAdded)
                        : Localizer["BrainBoxPage.ItemAddedToBrainBox"]
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(addedNotification);
            }
            
            if (itemsAlreadyExisting > 0)
            {
                var existsNotification = new VenusNotification(NotificationType.Success, Guid.NewGuid())
                {
                    Title = "",
                    Description = itemsAlreadyExisting > 1
                        ? Localizer.Format("BrainBoxPage.ItemsAlreadyExists", itemsAlreadyExisting)
                        : Localizer["BrainBoxPage.ItemAlreadyExists"]
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(existsNotification);
            }
            
            if (itemsFailed > 0)
            {
                var failedNotification = new VenusNotification(NotificationType.Success, Guid.NewGuid())
                {
                    Title = "",
                    Description = itemsFailed > 1
                        ? Localizer.Format("BrainBoxPage.ItemsFailedToAddToBrainBox", itemsFailed)
                        : Localizer["BrainBoxPage.ItemFailedToAddToBrainBox"]
                };
                await ClientInfo.ShowNotificationAndAutoDismissAsync(failedNotification);
            }
        }
    }

    private void HandleFileActivationRequest(GeneralBrainDialogs generalBrainDialogs)
    {
        if (generalBrainDialogs == null)
            return;
            
        // Callers only reach here after checking that the request is non-empty. The request is
        // cleared before the upload starts so it is consumed exactly once.
        var filePath = NativeHandlers.PendingFileActivationRequest!;
        NativeHandlers.PendingFileActivationRequest = null; // Clear the request
        generalBrainDialogs.BrzFileUploadedAsync([filePath]).EnableExceptionLogging("DekuContainer.HandleFileActivationRequest");
    }

    /// <summary>
    /// Handles reminder notification activation by navigating to the appropriate brain and highlighting the event.
    /// </summary>
    /// <param name="reminderData">URL-like string containing brainId, eventId, and sourceId</param>
    public async Task HandleReminderActivationAsync(string reminderData)
    {
        // Parse the reminder data (format: "brainId=...;eventId=...;sourceId=...")
        var parts = reminderData.Split(';');
        var brainId = Guid.Empty;
        var eventId = Guid.Empty;
        var sourceId = Guid.Empty;

        foreach (var part in parts)
        {
            var keyValue = part.Split('=');
            if (keyValue.Length != 2)
                continue;

            switch (keyValue[0].ToLower())
            {
                case "brainid":
                    Guid.TryParse(keyValue[1], out brainId);
                    break;
                case "eventid":
                    Guid.TryParse(keyValue[1], out eventId);
                    break;
                case "sourceid":
                    Guid.TryParse(keyValue[1], out sourceId);
                    break;
            }
        }

        // Without a valid brain id the reminder is dropped silently. A missing sourceId or eventId
        // still navigates, with Guid.Empty passed on.
        if (brainId != Guid.Empty)
        {
            // Use the centralized WindowTabManager for navigation
            // This ensures proper event emission and tab management
            // Allow navigation even if brain is not in cache - LoadPageAsync will handle temp brain creation if needed
            
            // Create the route with both thought ID and event highlighting
            var route = Utils.GetBrainRoute(brainId, sourceId, eventId: eventId);
            
            // Opens the reminder in a tab other than the active one and allows that tab to be
            // activated, so the current page is not replaced.
            await WindowTabManager.NavigateAndUpdateTabsAsync(route, forceReplaceCurrentTab: false, activateTab: true);
        }
    }

    /// <summary>
    /// Navigates to the requested brain route through the tab manager,
    /// falling back to basic navigation if that fails.
    /// </summary>
    public async Task HandleNavigateToBrainAsync(NavigateToBrainEventArgs args)
    {
        try
        {
            await WindowTabManager.NavigateAndUpdateTabsAsync(args.Route, args.ForceUseCurrentTab, skipAutoIndexOnLoad: args.SkipAutoIndexOnLoad);
        }
        catch (Exception e)
        {
            logger.Error($"HandleNavigateToBrainAsync failed, using fallback navigation: {e}");
            // Fallback to basic navigation if TabManager fails
            try
            {
                NavigationManager.NavigateTo(args.Route);
            }
            catch (Exception fallbackEx)
            {
                logger.Error($"Fallback navigation also failed: {fallbackEx}");
            }
        }
    }

    #endregion Event Handling

    #region IDekuContainer Implementation

    /// <summary>
    /// Shows the sync status dialog.
    /// </summary>
    public void ShowSyncStatusDialog()
    {
        // Assumes the dialog reference was captured during rendering, so calling this before the
        // first render throws.
        SyncStatusDialog!.Show();
    }

    /// <summary>
    /// Shows the download remote brain dialog.
    /// </summary>
    public void ShowDownloadRemoteBrainDialog(ExtendedBrainInfo brain, Func<Task> onDownloadAsync)
    {
        _downloadRemoteBrainDialog!.Show(brain, onDownloadAsync);
    }

    /// <summary>
    /// Shows the offline activation dialog.
    /// </summary>
    public void ShowOfflineActivationDialog()
    {
        _offlineActivationDialog?.Show();
    }

    /// <summary>
    /// Shows the EULA dialog.
    /// </summary>
    public void ShowEulaDialog()
    {
        _eulaDialog?.Show();
    }

    /// <summary>
    /// Quits the application.
    /// </summary>
    public void QuitApp()
    {
        // Does nothing when there is no current MAUI application.
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

    /// <summary>
    /// Shows the update dialog.
    /// </summary>
    public void ShowUpdateDialog(Version latestVersion, string title, string updateMessage, 
        string updateButtonLabel, bool isUserInitiated, bool isPaidUpdate, Func<Task> onUpdateButtonClickedAsync)
    {
        _updateDialog.Setup(latestVersion, title, updateMessage, updateButtonLabel, isUserInitiated, isPaidUpdate, onUpdateButtonClickedAsync);
        _updateDialog.Show();
    }

    /// <summary>
    /// Displays a Venus session alert dialog.
    /// </summary>
    public void DisplayVenusSessionAlert(string message, string? title = null, string[]? buttons = null, 
        Func<Task>[]? actions = null, bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false)
    {
        VenusSession.DisplayAlert(message, title, buttons, actions, allowHtml, ignoreIfAlreadyShowingAlert);
    }

    /// <summary>
    /// Enter maintenance mode.
    /// </summary>
    public async Task EnterMaintenanceMode(string message, IProgress<double> progress)
    {
        _showMaintenanceMode = true;
        _maintenanceCompleted = false;
        _maintenanceMessage = message;
        _maintenanceProgressValue = 0;
        _maintenanceProgress = progress;
        
        // Subscribe to progress changes
        if (_maintenanceProgress is Progress<double> progressWithEvent)
        {
            progressWithEvent.ProgressChanged += OnMaintenanceProgressChanged;
        }
        
        // Global shortcuts are turned off while the overlay is shown. ExitMaintenanceMode turns
        // them back on.
        await VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", true);
        
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Show maintenance complete state with exit button.
    /// </summary>
    public async Task ShowMaintenanceComplete(string message)
    {
        _maintenanceCompleted = true;
        _maintenanceMessage = message;
        
        // Unsubscribe from progress changes
        if (_maintenanceProgress is Progress<double> progressWithEvent)
        {
            progressWithEvent.ProgressChanged -= OnMaintenanceProgressChanged;
        }
        
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Exit maintenance mode.
    /// </summary>
    public async Task ExitMaintenanceMode()
    {
        // Unsubscribe from progress changes
        if (_maintenanceProgress is Progress<double> progressWithEvent)
        {
            progressWithEvent.ProgressChanged -= OnMaintenanceProgressChanged;
        }
        
        _showMaintenanceMode = false;
        _maintenanceCompleted = false;
        _maintenanceMessage = null;
        _maintenanceProgressValue = 0;
        _maintenanceProgress = null;
        
        await VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", false);
        
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Exit the application (for use by maintenance mode exit button).
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        await WindowManager.CloseAllWindowsAndExitAsync();
    }

    /// <summary>
    /// Handle maintenance mode progress changes.
    /// </summary>
    private void OnMaintenanceProgressChanged(object? sender, double progress)
    {
        // Clamps the reported value to 0..100 before it reaches the overlay, so 140 shows as 100
        // and -5 as 0. The handler runs on whatever thread raises ProgressChanged, so the
        // re-render is marshalled through InvokeAsync and is not awaited.
        _maintenanceProgressValue = Math.Min(100, Math.Max(0, progress));
        InvokeAsync(StateHasChanged);
    }

    #endregion IDekuContainer Implementation

    #region Sync

    /// <summary>
    /// When the window focus is moved away from our app, we should perform valuable sync tasks
    /// that will benefit the user in doing work in one window, moving to another window.
    /// An example is performing a sync when one window has modified attachment sources, since
    /// the user will most likely configure the change in the synced folders window.
    /// </summary>
    private async Task PerformSyncInBackgroundAsync()
    {
        // The cast assumes the injected IUserManager is always a DekuUserManager. Any other
        // implementation throws InvalidCastException here, which the caller's exception logging
        // records.
        if (((DekuUserManager)UserManager).AllowSync == false)
            return;

        // Guards against overlapping syncs from rapid deactivations. The flag is checked and set
        // without a lock, so it relies on these calls arriving on one thread.
        if (_isWorkingOnSync)
        {
            return;
        }

        _isWorkingOnSync = true;
        try
        {
            // Prevent multiple syncs in a short period of time:
            if (_lastBackgroundSyncDateTime != DateTime.MinValue)
            {
                // The gap is measured against UTC so local clock changes do not shorten or stretch
                // it. Example: a sync that finished 40 seconds ago gives 0.67 minutes, which is
                // below 1, so this deactivation skips syncing.
                var minutesDiff = (DateTime.UtcNow - _lastBackgroundSyncDateTime).TotalMinutes;
                if (minutesDiff < 1)
                {
                    return;
                }
            }
            
            // Waits a second before syncing. Because _isWorkingOnSync is already set, any
            // deactivation during this wait or the sync itself returns early instead of starting a
            // second sync.
            await Task.Delay(1000);

            await BackgroundSyncExecutor.PerformSyncInBackgroundAsync();
            
            // The timestamp is set only after a sync succeeds. If the sync throws, the catch below
            // skips this line, so the next deactivation may try again at once.
            _lastBackgroundSyncDateTime = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            logger.Error($"Exception occurred while performing background sync:\n{ex}");
        }
        finally
        {
            _isWorkingOnSync = false;
        }
    }

    #endregion Sync

    /// <summary>
    /// Handles deep links received from the native application.
    /// </summary>
    /// <param name="uri">The deep link URI (e.g., /brain/123/456).</param>
    private async Task OnDeepLinkReceived(string uri)
    {
        // Only handle deep links if this container is the active tab
        if (!WindowTabManager.IsActiveTab(TabState.TabId))
        {
            logger.Debug($"DekuContainer ignoring deep link - not the active tab (TabId: {TabState.TabId})");
            return;
        }
        
        logger.Debug($"DekuContainer received deep link: {uri}");

        // Parse the deep link to extract brain ID and thought ID
        // Format: /brain/{brainId} or /brain/{brainId}/{thoughtId}
        if (uri.StartsWith("/brain/"))
        {
            // Empty parts are dropped, so "/brain/{id}/{thought}" gives ["brain", id, thought].
            // parts[1] is welrelio and parts[2] the optional thought. A malformed id falls through
            // to generic tab navigation.
            var parts = uri.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && Guid.TryParse(parts[1], out var brainId))
            {
                logger.Debug($"DekuContainer deep link is for brain ID: {brainId}");
                
                // Extract thought ID if present
                var thoughtId = default(Guid);
                if (parts.Length >= 3 && Guid.TryParse(parts[2], out var parsedThoughtId))
                {
                    thoughtId = parsedThoughtId;
                }
                
                // Check if this is a Remote brain that needs to be downloaded first
                logger.Debug($"DekuContainer retrieving brain info with UserId '{ClientInfo.UserId}' for brain ID: {brainId}");
                var brain = await BrainProvider.TryGetBrainAsync(ClientInfo.UserId, brainId);
                logger.Debug($"DekuContainer retrieved brain info: {(brain is not null ? "found" : "not found")}");
                
                // If brain not found in cache, try to populate cache and retry
                if (brain is null)
                {
                    logger.Debug($"DekuContainer brain not in cache, populating remote brains cache...");
                    await BrainProvider.PopulateCacheWithRemoteBrainsAsync(ClientInfo.UserId);
                    brain = await BrainProvider.TryGetBrainAsync(ClientInfo.UserId, brainId);
                    logger.Debug($"DekuContainer after populating cache, brain: {(brain is not null ? "found" : "still not found")}");
                }
                
                if (brain is not null && brain.BrainStatus == BrainStatus.Remote)
                {
                    logger.Debug($"DekuContainer deep link is for Remote brain - triggering sync command");
                    // Trigger the sync command which will show the download dialog
                    // Create a temporary interaction with the remote brain
                    InteractionManager.Initialize(_pageContext, actionBrain: brain);
                    
                    var syncCommand = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.Sync");
                    syncCommand!.VerifyAndExecute();
                    
                    logger.Debug($"DekuContainer triggered sync command for Remote brain ID: {brainId}");
                    return; // Let the user download welrelio first
                }
                else if (WindowTabManager.GetActiveTab() is BrainTab activeTab && activeTab.BrainId == brainId && thoughtId != default)
                {
                    // If we're already on the same brain, just navigate to the thought
                    logger.Debug($"DekuContainer deep link - same brain, navigating to thought {thoughtId}");
                    
                    // For same-brain navigation, use normal navigation
                    NavigationManager.NavigateTo(uri);
                    return;
                }
            }
        }
        
        // For different brains or fallback, create a new tab/window
        await WindowTabManager.NavigateAndUpdateTabsAsync(uri, false);
    }
    
    /// <summary>
    /// Handles the event when the window's tabs have been fully restored.
    /// This performs actions that should wait until all tabs are restored, such as deep link handling,
    /// in order to ensure the tab state is properly configured and not overwritten by subsequent tabs.
    /// </summary>
    private void WindowTabsRestoredHandler(IPlatformWindow window)
    {
        // The restore event is application-wide. Only the event for this container's own window
        // continues, and non-MAUI windows are not filtered out.
        if (window is MauiPlatformWindow mauiWindow && mauiWindow.MauiWindow != CurrentWindow)
        {
            return;
        }

        EnsureDeepLinkSubscription();
    }

    private void EnsureDeepLinkSubscription()
    {
        if (_isDeepLinkSubscribed)
        {
            return;
        }

        // Wait until this window/tab has either restored its saved tabs or definitively entered normal single-tab mode.
        if (PersistentApplicationState.IsWindowPendingTabRestore(MainPage.PlatformWindow))
        {
            return;
        }

        // Register this container with the deep link coordinator and check for pending deep links
        var pendingDeepLink = DeepLinkCoordinator.RegisterContainerAndGetPendingDeepLink(CurrentWindow);
        if (!string.IsNullOrEmpty(pendingDeepLink))
        {
            // The pending link runs off the render thread and is not awaited, so registration
            // finishes and the flag is set immediately.
            Task.Run(async () =>
            {
                await HandleDeepLinkAsync(pendingDeepLink);
            }).EnableExceptionLogging("DekuContainer.EnsureDeepLinkSubscription.PendingDeepLink");
        }

        _isDeepLinkSubscribed = true;
    }

    /// <summary>
    /// Handles deep link navigation with brain/thought context.
    /// </summary>
    public async Task HandleDeepLinkAsync(string uri)
    {
        // Delegate deep link navigation to the existing OnDeepLinkReceived handler
        // which properly handles WindowTabManager coordination
        await OnDeepLinkReceived(uri);
    }

    /// <summary>
    /// Executes a VulcanCommandBase by its ID from the native menu.
    /// </summary>
    public void ExecuteNativeMenuCommand(string commandId)
    {
        // If we're in maintenance mode, only allow specific maintenance mode commands
        if (_showMaintenanceMode && commandId != "MainMenu.File.Exit")
        {
            return;
        }

        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            if (command != null)
            {
                // Commands that cannot execute right now are logged and skipped. Unknown ids that
                // return null are ignored without logging.
                if (command.CanExecute())
                {
                    command.VerifyAndExecute();
                }
                else
                {
                    logger.Warn($"Command '{commandId}' cannot be executed at this time.");
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error($"Error executing native menu command '{commandId}': {ex}");
        }
    }

    /// <summary>
    /// Checks if a VulcanCommandBase can be executed.
    /// </summary>
    public bool CanExecuteCommand(string commandId)
    {
        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            return command?.CanExecute() ?? false;
        }
        catch (Exception ex)
        {
            logger.Error($"Error checking if command '{commandId}' can execute: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Checks if a VulcanCommandBase is checked.
    /// </summary>
    public bool IsCommandChecked(string commandId)
    {
        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            return command?.IsChecked() ?? false;
        }
        catch (Exception ex)
        {
            logger.Error($"Error checking if command '{commandId}' is checked: {ex}");
            return false;
        }
    }

    #region IAsyncDisposable

    public async ValueTask DisposeAsync()
    {
        // Set first so that an OnAfterRenderAsync still in progress stops at its next check.
        _isDisposed = true;
        
        // Unsubscribe from progress changes if maintenance mode is active
        if (_maintenanceProgress is Progress<double> progressWithEvent)
        {
            progressWithEvent.ProgressChanged -= OnMaintenanceProgressChanged;
        }
        
        if (_updateHelper != null)
        {
            _updateHelper.OnUpdateTriggered -= UpdateTriggeredHandler;
        }

        MainPage.OnWindowActivated -= WindowActivatedHandler;
        CurrentWindow.Deactivated -= WindowDeactivatedHandler;

        WindowTabManager.OnTabActivated -= HandleTabActivatedNavigation;

        if (_isDeepLinkSubscribed)
        {
            // Coordinator currently indexes by window instance. MAUI may reuse the same underlying
            // native window instance across multiple MainPage/DekuContainer instances in the same
            // group window, so ownership must be recalculated as containers come and go.
            DeepLinkCoordinator.UnregisterContainer(CurrentWindow);
            _isDeepLinkSubscribed = false;
        }

        DekuContainerLocator.Remove(this);

        PersistentApplicationState.WindowTabsRestored -= WindowTabsRestoredHandler;

        // Awaited before the object reference is disposed, so the gesture JS stops calling back
        // before the reference becomes invalid.
        await VulcanJS.GestureRecognizerJSInvokeVoidAsync("cleanup");
        _objRef?.Dispose();
    }

    #endregion IAsyncDisposable
}
