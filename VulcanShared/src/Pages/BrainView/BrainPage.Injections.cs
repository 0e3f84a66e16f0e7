using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Venus;
using Venus.Services;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The services the BrainPage pieces use (the page's @inject lines), and its logger.
/// </summary>
public partial class BrainPage
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Pages.BrainView.BrainPage");

    [Inject] public VenusSession VenusSession { get; set; } = default!;
    [Inject] private ILocalizer Localizer { get; set; } = default!;
    [Inject] private FocusManager FocusManager { get; set; } = default!;
    [Inject] private VenusJS VenusJS { get; set; } = default!;
    [Inject] private VulcanJS VulcanJS { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private BackendPlatformInfo BackendPlatformInfo { get; set; } = default!;
    [Inject] private IAppStateManager AppStateManager { get; set; } = default!;
    [Inject] private GuidedModuleRunner GuidedModuleRunner { get; set; } = default!;
    [Inject] private BrainPageLocator BrainPageLocator { get; set; } = default!;
    [Inject] private PageContainerLocator PageContainerLocator { get; set; } = default!;
    [Inject] private VulcanInteractionManager VulcanInteractionManager { get; set; } = default!;
    [Inject] private VulcanClientInfo InjectedClientInfo { get; set; } = default!;
    [Inject] private IndexIntegrityChecker IndexIntegrityChecker { get; set; } = default!;
    [Inject] private IDeviceSettings DeviceSettings { get; set; } = default!;
    [Inject] private IDependencyResolver DependencyResolver { get; set; } = default!;
    [Inject] private IDekuBridge DekuBridge { get; set; } = default!;
    [Inject] private ICoreBlobStore CoreBlobStore { get; set; } = default!;
    [Inject] private IActivityLogger ActivityLogger { get; set; } = default!;
    [Inject] private WelreLio.Client.TabState TabState { get; set; } = default!;
    [Inject] private BrainProvider BrainProvider { get; set; } = default!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private ImageRequestManager ImageRequestManager { get; set; } = default!;
    [Inject] private BrainTabEventBus BrainTabEventBus { get; set; } = default!;
    [Inject] private EventBus EventBus { get; set; } = default!;
    [Inject] private WelreLio.Client.IClientLogic ClientLogic { get; set; } = default!;
    [Inject] private HttpContextHelper HttpContextHelper { get; set; } = default!;
    [Inject] private CoreConfiguration CoreConfiguration { get; set; } = default!;
    [Inject] private MotdService MotdService { get; set; } = default!;
    [Inject] private WelreLio.Client.ToDoList.ToDoListStateManager ToDoListStateManager { get; set; } = default!;
    [Inject] private BrainIndexUpdater BrainIndexUpdater { get; set; } = default!;
    [Inject] private Vulcan.Model.MetaBrainManager MetaBrainManager { get; set; } = default!;
    [Inject] private IClipboardService ClipboardService { get; set; } = default!;
    [Inject] private AttachmentCapabilities AttachmentCapabilities { get; set; } = default!;
}
