/*
 * Lets an action run against a chosen tab instead of only the active one. The tab manager is read
 * through the injected accessor on each access, so ActiveTab reflects whatever the accessor holds
 * at that moment. Each Initialize call sets TargetTab before handing off to the base class.
 * ActionTab then resolves to TargetTab when it is set and to ActiveTab otherwise. Because the type
 * is registered as transient, each newly resolved instance starts with TargetTab null.
 */
using Deku.Controls;
using Deku.Model;
using Deku.Services;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WelreLio.Cloud.Core;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Venus;
using Venus.CommandManager;
using Venus.Services;

namespace Deku
{
    public class MauiDekuInteractionManager : DekuInteractionManager
    {
        /// <summary>
        /// Kept here as well as passed to the base so WindowTabManager can read it. The as cast
        /// yields null if the held manager is not a WindowTabManager, and ActiveTab then becomes
        /// null through the null-conditional.
        /// </summary>
        private readonly IWindowTabManagerAccessor _mauiWindowTabManagerAccessor;

        /// <summary>
        /// WindowTabManager is dynamic for non-desktop. Ooops. For Desktop, don't use this. Use IWindowTabManagerAccessor instead.
        /// </summary>
        public WindowTabManager WindowTabManager => _mauiWindowTabManagerAccessor.WindowTabManager as WindowTabManager;
        /// <summary>
        /// Null when there is no WindowTabManager; otherwise whatever GetActiveTab returns at the
        /// time of the read, which can change between calls.
        /// </summary>
        public BrainTab ActiveTab => WindowTabManager?.GetActiveTab();

        /// <summary>
        /// Used to specify a specific tab when an action should happen somewhere other than ActiveTab
        /// </summary>
        public BrainTab TargetTab { get; set; } = null;   // When initializing, we want to force this else it remembers th last tab

        /// <summary>
        /// This is the tab associated with the action, e.g. we will perform tabId.WelreLio.Navigate(). It is may be TargetTab or it may be the ActiveTab
        /// </summary>
        public BrainTab ActionTab => TargetTab ?? ActiveTab;

        /// <summary>
        /// Every dependency is forwarded unchanged to the base. dekuBridge is optional and defaults
        /// to null.
        /// </summary>
        public MauiDekuInteractionManager(
            ILocalizer localizer,
            IJSRuntime jsRuntime,
            HttpContextHelper httpContextHelper,
            VenusSession venusSession,
            NavigationManager navigationManager,
            BrainProvider brainProvider,
            UserMetaDataManager userMetaDataManager,
            IDependencyResolver dependencyResolver,
            VulcanClientInfo clientInfo,
            TabState tabState,
            PageContainerLocator pageContainerLocator,
            FileDownloadManager fileDownloadManager,
            CloudConfiguration cloudConfiguration,
            VulcanConfiguration vulcanConfiguration,
            BackendPlatformInfo backendPlatformInfo,
            IServiceProvider serviceProvider,
            VenusJS venusJs,
            FocusManager focusManager,
            VulcanJS vulcanJs,
            CommandStatusHub commandStatusHub,
            ShortUseBrainContextCache shortUseBrainContextCache,
            IWindowTabManagerAccessor windowTabManagerAccessor,
            DekuContainerLocator dekuContainerLocator,
            IMainThreadDispatcher mainThreadDispatcher,
            IDekuBridge dekuBridge = null) :
            base(localizer, jsRuntime, httpContextHelper, venusSession, navigationManager, brainProvider, userMetaDataManager, dependencyResolver, clientInfo, tabState, pageContainerLocator, fileDownloadManager, cloudConfiguration, vulcanConfiguration, backendPlatformInfo, serviceProvider, venusJs, focusManager, vulcanJs, commandStatusHub, shortUseBrainContextCache, windowTabManagerAccessor, dekuContainerLocator, mainThreadDispatcher, dekuBridge)
        {
            _mauiWindowTabManagerAccessor = windowTabManagerAccessor;
        }

        public override void Initialize(IPageContext pageContext, IAttachmentSource actionItem, ExtendedBrainInfo actionBrain, PageContainer pageContainer = null, Attachment attachment = null, HashSet<Guid> attachmentIds = null, BrainContext brainContextOverride = null, UsersListPage usersListPage = null, CommonUser user = null, CalendarEvent calendarEvent = null, DateTime? selectedDate = null, Guid? actionTopologicalRootId = null, string actionZoneRelation = null)
        {
            // Reset so that an instance reused after a targeted Initialize does not keep the
            // earlier tab. With it null, ActionTab falls back to ActiveTab.
            TargetTab = null;
            // Passes every parameter through, including actionTopologicalRootId and
            // actionZoneRelation.
            base.Initialize(pageContext, actionItem, actionBrain, pageContainer, attachment, attachmentIds, brainContextOverride, usersListPage, user, calendarEvent, selectedDate, actionTopologicalRootId, actionZoneRelation);
        }

        public void Initialize(IPageContext pageContext, IAttachmentSource actionItem, ExtendedBrainInfo actionBrain, BrainTab targetTab, PageContainer pageContainer = null, Attachment attachment = null, HashSet<Guid> attachmentIds = null, BrainContext brainContextOverride = null, UsersListPage usersListPage = null, CommonUser user = null, CalendarEvent calendarEvent = null, DateTime? selectedDate = null)
        {
            // Set first, so ActionTab returns this tab once base initialization has run. Passing
            // null here behaves like the override above and falls back to ActiveTab.
            TargetTab = targetTab;
            // This overload does not forward actionTopologicalRootId or actionZoneRelation, so
            // those take the base method's defaults.
            base.Initialize(pageContext, actionItem, actionBrain, pageContainer, attachment, attachmentIds, brainContextOverride, usersListPage, user, calendarEvent, selectedDate);
        }
    }
}
