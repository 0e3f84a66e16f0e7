/*
 * Extends the shared interaction manager with tab targeting and main-thread navigation for this
 * platform. The constructor passes the shared services to the base class and keeps three platform
 * services for itself. Each call to Initialize sets or clears TargetTab, and ActionTab then
 * prefers that tab over whichever tab the window tab manager reports as active. Navigation to a
 * brain still uses the base logic, but the call is marshalled through the main-thread dispatcher
 * and awaited there.
 */
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Deku.Services.Platform;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Services;

public class DekuInteractionManager : VulcanInteractionManager
{
    /// <summary>
    /// The accessor is stored instead of the manager itself, so WindowTabManager is read through it
    /// again on each access.
    /// </summary>
    private readonly IWindowTabManagerAccessor _windowTabManagerAccessor;
    private readonly IDekuContainerLocator _dekuContainerLocator;
    private readonly IMainThreadDispatcher _mainThreadDispatcher;
    public IWindowTabManager WindowTabManager => _windowTabManagerAccessor.WindowTabManager;
    /// <summary>
    /// This is null when WindowTabManager is null, because of the null-conditional call.
    /// </summary>
    public IBrainTab ActiveTab => WindowTabManager?.GetActiveTab();
    /// <summary>
    /// Optional target tab for commands that should execute in a specific tab.
    /// If set, overrides ActiveTab for TabViewModel access.
    /// </summary>
    public IBrainTab TargetTab { get; set; }
    /// <summary>
    /// The tab to use for TabViewModel access actions.
    /// Uses TargetTab if set, otherwise falls back to ActiveTab.
    /// </summary>
    public IBrainTab ActionTab => TargetTab ?? ActiveTab;
    public IDekuContainerLocator DekuContainerLocator => _dekuContainerLocator;

    /// <summary>
    /// dekuBridge defaults to null and goes straight to the base constructor; this class never
    /// reads it.
    /// </summary>
    public DekuInteractionManager(ILocalizer localizer,
        Microsoft.JSInterop.IJSRuntime jsRuntime,
        HttpContextHelper httpContextHelper,
        Venus.VenusSession venusSession,
        Microsoft.AspNetCore.Components.NavigationManager navigationManager,
        BrainProvider brainProvider,
        UserMetaDataManager userMetaDataManager,
        WelreLio.Core.IDependencyResolver dependencyResolver,
        VulcanClientInfo clientInfo,
        TabState tabState,
        PageContainerLocator pageContainerLocator,
        FileDownloadManager fileDownloadManager,
        WelreLio.Cloud.Core.CloudConfiguration cloudConfiguration,
        VulcanConfiguration vulcanConfiguration,
        WelreLio.Core.BackendPlatformInfo backendPlatformInfo,
        System.IServiceProvider serviceProvider,
        Venus.VenusJS venusJs,
        Venus.Services.FocusManager focusManager,
        VulcanJS vulcanJs,
        Venus.CommandManager.CommandStatusHub commandStatusHub,
        ShortUseBrainContextCache shortUseBrainContextCache,
        IWindowTabManagerAccessor windowTabManagerAccessor,
        IDekuContainerLocator dekuContainerLocator,
        IMainThreadDispatcher mainThreadDispatcher,
        IDekuBridge dekuBridge = null)
        : base(localizer, jsRuntime, httpContextHelper, venusSession, navigationManager, brainProvider, userMetaDataManager,
              dependencyResolver, clientInfo, tabState, pageContainerLocator, fileDownloadManager, cloudConfiguration,
              vulcanConfiguration, backendPlatformInfo, serviceProvider, venusJs, focusManager, vulcanJs,
              commandStatusHub, shortUseBrainContextCache, dekuBridge)
    {
        _windowTabManagerAccessor = windowTabManagerAccessor;
        _dekuContainerLocator = dekuContainerLocator;
        _mainThreadDispatcher = mainThreadDispatcher;
    }

    public override void Initialize(IPageContext pageContext,
        IAttachmentSource actionItem,
        ExtendedBrainInfo actionBrain,
        PageContainer pageContainer = null,
        Attachment attachment = null,
        HashSet<Guid> attachmentIds = null,
        BrainContext brainContextOverride = null,
        UsersListPage usersListPage = null,
        CommonUser user = null,
        CalendarEvent calendarEvent = null,
        DateTime? selectedDate = null,
        Guid? actionTopologicalRootId = null,
        string actionZoneRelation = null)
    {
        // TargetTab is a settable property that outlives a call, so it must be reset here.
        // Otherwise a tab set by the targeted overload would still steer ActionTab after a plain
        // Initialize.
        TargetTab = null;
        base.Initialize(pageContext, actionItem, actionBrain, pageContainer, attachment, attachmentIds,
            brainContextOverride, usersListPage, user, calendarEvent, selectedDate,
            actionTopologicalRootId, actionZoneRelation);
    }

    /// <summary>
    /// Targeted variant of Initialize. It always passes null for the topological root id and zone
    /// relation, so callers of this overload cannot supply either of them.
    /// </summary>
    public void Initialize(IPageContext pageContext,
        IAttachmentSource actionItem,
        ExtendedBrainInfo actionBrain,
        IBrainTab targetTab,
        PageContainer pageContainer = null,
        Attachment attachment = null,
        HashSet<Guid> attachmentIds = null,
        BrainContext brainContextOverride = null,
        UsersListPage usersListPage = null,
        CommonUser user = null,
        CalendarEvent calendarEvent = null,
        DateTime? selectedDate = null)
    {
        // This is assigned before base initialization runs, so TargetTab already holds the new tab
        // during and after that call.
        TargetTab = targetTab;
        base.Initialize(pageContext, actionItem, actionBrain, pageContainer, attachment, attachmentIds,
            brainContextOverride, usersListPage, user, calendarEvent, selectedDate,
            null, null);
    }

    /// <summary>
    /// Control returns to the caller only after the dispatched delegate, and with it the base
    /// handler, has completed.
    /// </summary>
    public override async Task HandleNavigateToBrainAsync(NavigateToBrainEventArgs args)
    {
        // this has references to UI-bound properties so we need to run it on the main thread
        await _mainThreadDispatcher.InvokeOnMainThreadAsync(async () =>
        {
            await base.HandleNavigateToBrainAsync(args);
        });
    }
}
