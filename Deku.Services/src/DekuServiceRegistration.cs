/*
 * Builds the app's dependency-injection container by adding services to an IServiceCollection.
 * RegisterAllServices is the entry point and calls the other registration methods in a fixed
 * order: cache, Venus, shared, UI and sync UI. Most registrations are singletons, with some scoped
 * and transient ones. Platform-specific behaviour comes in through PlatformServices: each type
 * property is either registered directly or, when null, replaced by a null or default
 * implementation. The AI provider factories read CoreSettings and VulcanClientInfo when they are
 * first resolved. The cache method moves an older SQLite cache file into a new folder before
 * registering it.
 */
using System;
using System.IO;
using Deku.Services.Data;
using Deku.Services.Model.ActivityLogging;
using Deku.Services.Platform;
using Deku.Services.Util;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NeoSmart.Caching.Sqlite;
using WelreLio;
using WelreLio.Client;
using WelreLio.Client.AI;
using WelreLio.Client.AI.Providers;
using WelreLio.Client.AI.Tooling;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.DataIntegrity;
using WelreLio.Client.Migration;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Client.ShadowPlex;
using WelreLio.Client.Sync;
using WelreLio.Client.Timeline;
using WelreLio.Client.ToDoList;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Core;
using WelreLio.Core.AI;
using WelreLio.Core.AI.ModelRegistry;
using WelreLio.Core.AI.Providers;
using WelreLio.Core.Data;
using WelreLio.Core.Data.Implementation;
using WelreLio.Core.DataExchange;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.OffscreenStage;
using WelreLio.Core.Undo;
using WelreLio.Drawing.SkiaSharp;
using WelreLio.Graphics;
using WelreLio.OffscreenStage;
using WelreLio.Search;
using WelreLio.Search.Lucene;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using TwoFactorAuthNet;
using Venus;
using Venus.CommandManager;
using Venus.Model;
using Venus.Services;
using Vulcan.AI;
using Vulcan.Model;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.GuidedExperience;
using VulcanShared.Model;
using VulcanShared.Model.ActivityLogging;
using VulcanShared.Pages;
using VulcanShared.Services;

namespace Deku.Services
{
    /// <summary>
    /// Holds only static registration methods and no mutable state apart from the logger. Each Add
    /// call appends a descriptor, so calling a method twice on the same collection adds its
    /// registrations twice.
    /// </summary>
    public static class DekuServiceRegistration
    {
        /// <summary>
        /// Used only by RegisterCacheServices, to report the outcome of the migration, folder
        /// cleanup, file check and cache setup.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger("Deku.Services.DekuServiceRegistration");

        /// <summary>
        /// Registers most of the app's services. The factory lambdas here run when a service is
        /// first resolved, not while this method runs. They can therefore depend on services added
        /// further down, such as VulcanClientInfo, which the AI factories require but which is
        /// registered near the end.
        /// </summary>
        public static void RegisterSharedServices(IServiceCollection services, IConfiguration configuration, CoreConfiguration coreConfiguration, VulcanConfiguration vulcanConfiguration, PlatformServices platformServices)
        {
            // COMMON SERVICES
            var cloudConfiguration = CloudConfiguration.GetConfiguration(configuration);
            // The cloud settings are read from IConfiguration once, at registration time, and the
            // resulting object is registered as a ready-made instance.
            services.AddSingleton(cloudConfiguration);

            // These platform types have no ?? fallback, unlike several registrations below, so
            // PlatformServices must supply them.
            services.AddSingleton(typeof(INativeCoreUtilities), platformServices.NativeCoreUtilitiesType);
            services.AddSingleton(typeof(INativeClientUtilities), platformServices.NativeClientUtilitiesType);

            services.AddSingleton<BrainProvider, DekuBrainProvider>();

            services.AddSingleton<BrainAccessEntryCache>();
            services.AddSingleton<IBrainAccessEntryDataStore, ClientBrainAccessEntryDataStore>();
            services.AddSingleton<AccountStatusUpdater>();
            services.AddSingleton<IClientLogic, ClientLogic>();
            services.AddSingleton<IClientDataConnectionManager, SqliteClientDataConnectionManager>();
            services.AddSingleton<CoreFilePathResolver>();
            services.AddSingleton<ISyncDataStore, FileSyncDataStore>();
            services.AddSingleton<IBrainDataConnectionManager, SqliteBrainDataConnectionManager>();
            services.AddSingleton<UserMetaDataManager>();

            services.AddSingleton<BrainDataManager>();
            services.AddSingleton<EventBus>();
            services.AddSingleton<UnloadAttachmentEventBus>();
            // The HTTP client factory also comes straight from PlatformServices with no default
            // implementation.
            services.AddSingleton(typeof(WelreLio.Client.IHttpClientFactory), platformServices.HttpClientFactoryType);
            services.AddSingleton<ImageRequestManager>();
            services.AddSingleton<FileDownloader>();

            services.AddSingleton<AttachmentCapabilities>();

            services.AddSingleton<WelreLio.Search.SearchStatusTracker>();
            services.AddSingleton<ISearcher, LuceneSearcher>();
            services.AddSingleton<ISearchResultAccessControlFilter, DekuSearchResultAccessControlFilter>();
            services.AddSingleton<BrainIndexUpdater>();
            services.AddSingleton<IndexIntegrityChecker>();
            services.AddSingleton<TextExtractor>();
            // Forwarding through the factory makes ITextExtractor and TextExtractor resolve to one
            // shared instance. Mapping ITextExtractor to TextExtractor as an implementation type
            // would create a second, separate object.
            services.AddSingleton<ITextExtractor>(sp => sp.GetRequiredService<TextExtractor>());
            services.AddSingleton<SearchTester>();

            services.AddSingleton<ICoreQueue, InMemoryCoreQueue>();

            services.AddSingleton<ICoreCache, InMemoryCoreCache>();

            services.AddSingleton<FileManager>();
            services.AddSingleton<JsonImporter>();
            services.AddSingleton<JsonExporter>();
            services.AddSingleton<SyncMerger>();
            services.AddSingleton<UndoRedoManager>();
            services.AddSingleton<NotificationManager>();
            services.AddSingleton<BrainLogic>();
            services.AddSingleton<StageDiskImageGenerator>();
            services.AddSingleton<IDataExchangeLoggerProvider, StandardDataExchangeLoggerProvider>();
            services.AddSingleton<IBrainFilePathResolverFactory, ClientBrainFilePathResolverFactory>();

            // When the platform supplies no orchestrator, the ?? picks NullClientSyncOrchestrator,
            // so IClientSyncOrchestrator can still be resolved. The verifier registration on the
            // next line follows the same pattern.
            services.AddSingleton(typeof(IClientSyncOrchestrator), platformServices.ClientSyncOrchestratorType ?? typeof(NullClientSyncOrchestrator));
            services.AddSingleton(typeof(IAttachmentSourceDirectoryVerifier), platformServices.AttachmentSourceDirectoryVerifierType ?? typeof(NullAttachmentSourceDirectoryVerifier));
            services.AddSingleton<DesktopSettings>();
            // CoreSettings is served by the DesktopSettings singleton. Anything asking for either
            // type, including the AI factories that pass it to BuildProxyTransport, sees the same
            // settings object.
            services.AddSingleton<CoreSettings>(serviceProvider => serviceProvider.GetRequiredService<DesktopSettings>());
            services.AddSingleton<IExpandedThoughtsStore, DesktopExpandedThoughtsStore>();
            services.AddSingleton<DeviceSettings>();
            // IDeviceSettings forwards to the DeviceSettings singleton in the same way, so both
            // types return one object.
            services.AddSingleton<IDeviceSettings>(serviceProvider => serviceProvider.GetRequiredService<DeviceSettings>());

            services.AddSingleton<IGraphicsManager, SkiaSharpGraphicsManager>();
            services.AddSingleton<WelreLio.Drawing.SkiaSharp.ISkiaNativeImageLoader, WelreLio.Drawing.SkiaSharp.DefaultSkiaNativeImageLoader>();
            // Built on first resolution from the fonts path of the client
            // ApplicationFilePathResolver, with network download switched on. FontDownloadBaseUrl
            // comes from the coreConfiguration argument captured by the lambda, not from the
            // container.
            services.AddSingleton(sp => new GoogleFontFetcher(
                sp.GetRequiredService<WelreLio.Client.ApplicationFilePathResolver>().GetFontsPath(),
                enableNetworkDownload: true,
                downloadBaseUrl: coreConfiguration.FontDownloadBaseUrl));
            // IFontDownloadStatus and the typeface manager below both reuse the single
            // GoogleFontFetcher singleton, so the reported download status belongs to the same
            // fetcher that supplies typefaces.
            services.AddSingleton<IFontDownloadStatus>(sp => sp.GetRequiredService<GoogleFontFetcher>());
            services.AddSingleton<WelreLio.SkiaCommon.ISkiaTypefaceManager>(sp =>
                new SkiaSystemTypefaceManager(sp.GetRequiredService<GoogleFontFetcher>()));
            services.AddSingleton<IActivationPreventer, NullActivationPreventer>();
            services.AddSingleton<ICoreBlobStore, FileSystemCoreBlobStore>();

            services.AddSingleton<IStoreService, NoOpStoreService>();
            services.AddSingleton(typeof(VulcanShared.IPlatformUtilities), platformServices.PlatformUtilitiesType);

            services.AddSingleton<AutoSyncManager>();

            // Connector factories and checkers
            services.AddSingleton<RemoteClientFactory>();
            services.AddSingleton<IServerLogicConnectorFactory, RemoteServerLogicConnectorFactory>();
            services.AddSingleton<ServerAvailabilityChecker>();

            services.AddSingleton<BrainThumbnailGenerator>();
            services.AddSingleton<ApplicationFilePathResolver>();

            // Client Sync classes
            services.AddSingleton<ClientSyncJobDataStore>();
            services.AddSingleton<SyncNegotiator>();
            services.AddSingleton<SyncLogic>();
            services.AddSingleton<ResurrectionManager>();
            services.AddSingleton<ImportPreProcessor>();
            services.AddSingleton<ClientSyncLogic>();

            // Cached brain context management
            services.AddSingleton<ShortUseBrainContextCache>();
            // The brain context types are transient, so each resolution builds a new object.
            // ShortUseBrainContextCache above is one shared instance.
            services.AddTransient<BrainTransactionProvider>();
            services.AddTransient<LocalBrainLogicConnector>();
            services.AddTransient<DesktopBrainContext>();
            // BrainContext maps to DesktopBrainContext through its own transient registration.
            // Resolving BrainContext and resolving DesktopBrainContext therefore give two separate
            // objects.
            services.AddTransient<BrainContext, DesktopBrainContext>();
            services.AddTransient<Timeline>();
            services.AddTransient<BrainGraph>();

            services.AddSingleton<MetaBrainManager>();

            services.AddSingleton<Deku.Services.Services.BrainBoxFileImporter>();
            services.AddSingleton<ILocalizerSingleton, CoreConfigurationLocalizer>();

            // Activity logging
            services.AddSingleton<IActivityLogger, ActivityLogger>();

            // The activity database factory is constructed right away, while this method runs,
            // from the application data directory. The container does not supply its arguments.
            services.AddSingleton<IActivityDbContextFactory>(new DekuActivityDbContextFactory(coreConfiguration.ApplicationDataDirectory));

            // Allow Pro
            services.AddSingleton(typeof(IAllowProProvider), platformServices.AllowProProviderType ?? typeof(DekuAllowProProvider));
            services.AddSingleton<DekuOfflineActivationService>();
            services.AddSingleton<IOfflineActivationDialogProvider, DekuOfflineActivationDialogProvider>();

            services.AddSingleton<BrainIconManager>();
            services.AddSingleton<IconProvider>();

            services.AddSingleton<VulcanCommandManager>();
            // The command manager is forwarded, so IVenusCommandManager and VulcanCommandManager
            // share one instance.
            services.AddSingleton<IVenusCommandManager>(sp => sp.GetRequiredService<VulcanCommandManager>());
            services.AddSingleton<KeyboardShortcutMapper>();

            services.AddSingleton<VulcanSpellCheckerManager>();

            services.AddSingleton<BrainTabEventBus>();

            // Cloud blazor classes;
            services.AddSingleton<UserManagementUtils>();
            services.AddSingleton<WelreLio.Cloud.UserManagement.Vulcan.SubscriptionManager>();
            services.AddSingleton<IUserSessionCache, SmartCacheUserSessionCache>();
            services.AddSingleton<SmartCacheFactory>();

            // Each AI provider is built on first resolution. BuildProxyTransport copies the proxy
            // fields out of CoreSettings at that moment, so later setting changes do not alter the
            // config object this instance received.
            services.AddSingleton(serviceProvider =>
            {
                var config = serviceProvider.GetRequiredService<CoreConfiguration>();
                var proxy = BuildProxyTransport(serviceProvider.GetRequiredService<CoreSettings>());
                return new AnthropicProvider(config, proxy);
            });

            services.AddSingleton(serviceProvider =>
            {
                var config = serviceProvider.GetRequiredService<CoreConfiguration>();
                var clientInfo = serviceProvider.GetRequiredService<VulcanClientInfo>();
                var proxy = BuildProxyTransport(serviceProvider.GetRequiredService<CoreSettings>());
                // The key resolver is a callback, so it reads UserSettings each time it runs, not
                // once. It returns null when there are no user settings or the custom key is off,
                // and the stored key otherwise, with a missing key turned into an empty string.
                // For example, UseCustomOpenAiApiKey true with CustomOpenAiApiKey null yields "".
                return new OpenAiProvider(config, apiKeyResolver: () =>
                {
                    var us = clientInfo?.UserSettings;
                    if (us == null || !us.UseCustomOpenAiApiKey) return null;
                    return us.CustomOpenAiApiKey ?? "";
                }, proxy: proxy);
            });

            services.AddSingleton(serviceProvider =>
            {
                var config = serviceProvider.GetRequiredService<CoreConfiguration>();
                var clientInfo = serviceProvider.GetRequiredService<VulcanClientInfo>();
                var proxy = BuildProxyTransport(serviceProvider.GetRequiredService<CoreSettings>());
                // Uses the same key rules as the OpenAiProvider registration above: null when no
                // custom key is enabled, and an empty string when it is enabled but unset.
                return new OpenAiResponseProvider(config, apiKeyResolver: () =>
                {
                    var us = clientInfo?.UserSettings;
                    if (us == null || !us.UseCustomOpenAiApiKey) return null;
                    return us.CustomOpenAiApiKey ?? "";
                }, proxy: proxy);
            });

            services.AddSingleton(serviceProvider =>
            {
                var config = serviceProvider.GetRequiredService<CoreConfiguration>();
                var clientInfo = serviceProvider.GetRequiredService<VulcanClientInfo>();
                // LocalModelDiscovery is handed the UserSettings object that VulcanClientInfo
                // holds when this factory first runs. It does not get a callback that rereads the
                // settings.
                return new LocalModelDiscovery(config, clientInfo.UserSettings);
            });

            // Takes the three direct providers resolved above and passes them to the factory
            // together with the overlay. The overlay decides per model whether the direct provider
            // or the server proxy is used.
            services.AddSingleton<IAiModelProviderFactory>(sp =>
            {
                var anthropic = sp.GetRequiredService<AnthropicProvider>();
                var openai = sp.GetRequiredService<OpenAiProvider>();
                var openaiResponse = sp.GetRequiredService<OpenAiResponseProvider>();
                var config = sp.GetRequiredService<CoreConfiguration>();
                var clientInfo = sp.GetRequiredService<VulcanClientInfo>();
                var proxy = BuildProxyTransport(sp.GetRequiredService<CoreSettings>());
                var clientLogic = sp.GetRequiredService<IClientLogic>();
                // The overlay receives a model and its direct provider and returns the provider
                // actually used. The settings check runs on every call, so it follows the current
                // UserSettings. With UseCustomOpenAiApiKey false, or UserSettings null (which ??
                // false treats as off), every model gets a ServerProxyAiProvider.
                Func<AiModel, IAiModelProvider, IAiModelProvider> overlay = (model, inner) =>
                {
                    // With a custom key, every model except or-route ones goes directly to its vendor;
                    // everything else is routed through the server proxy.
                    if ((clientInfo.UserSettings?.UseCustomOpenAiApiKey ?? false) && model.ProviderType != AiProviderType.OpenRouter)
                        return inner;
                    // The server connector is looked up lazily through the resolver, using
                    // clientInfo.UserId at call time. Creating the proxy provider therefore needs
                    // no server connection.
                    return new ServerProxyAiProvider(
                        connectorResolver: () => clientLogic.GetServerLogicConnectorAsync(clientInfo.UserId),
                        model: model);
                };
                return new AiModelProviderFactory(anthropic, openai, openaiResponse, config, clientInfo.UserSettings, proxy, overlay);
            });

            // BrainToolRegistry receives the service provider itself, so it can resolve services
            // on demand.
            services.AddSingleton(sp => new BrainToolRegistry(sp));
            services.AddSingleton<IBrainBoxProvider, Vulcan.AI.BrainBoxProvider>();
            services.AddSingleton(sp =>
            {
                var clientInfo = sp.GetRequiredService<VulcanClientInfo>();
                // The permission manager starts from the current UserSettings object. Its persist
                // callback passes both arguments straight to SetUserSettingAndSave, so every
                // change is written back through VulcanClientInfo.
                return new AiToolPermissionManager(
                    clientInfo.UserSettings,
                    persist: (t, v) => clientInfo.SetUserSettingAndSave(t, v));
            });
            services.AddSingleton<IToolExecutor, BrainToolExecutor>();
            services.AddSingleton<IAiAgent, BrainAiAgent>();

            services.AddSingleton<DekuUserManager>();
            // IUserManager forwards to the DekuUserManager singleton, and IAppStateManager
            // forwards to DekuStateManager in the same way, so each pair shares one instance.
            services.AddSingleton<IUserManager>(sp => sp.GetRequiredService<DekuUserManager>());

            services.AddSingleton<DekuStateManager>();
            services.AddSingleton<IAppStateManager>(sp => sp.GetRequiredService<DekuStateManager>());
            // Scoped registrations get one instance per DI scope, unlike the singletons around
            // them.
            services.AddScoped<ICoreAppActions, VulcanShared.Services.CoreAppActions>();

            services.AddScoped<GuidedModuleRegistry>();
            services.AddScoped<GuidedModuleRunner>();
            services.AddScoped<GuidedExperienceProgressTracker>();
            services.AddScoped<IE2ETestService, E2ETestService>();

            // The bridge, URL opener and clipboard types have no fallback and must be provided by
            // the platform.
            services.AddSingleton(typeof(IDekuBridge), platformServices.DekuBridgeType);
            services.AddSingleton(typeof(IUrlOpener), platformServices.UrlOpenerType);
            // The browser launcher is the IUrlOpener instance cast to IBrowserLauncher. The
            // platform's UrlOpenerType must implement both interfaces, or resolving
            // IBrowserLauncher throws InvalidCastException.
            services.AddSingleton<IBrowserLauncher>(sp => (IBrowserLauncher)sp.GetRequiredService<IUrlOpener>());
            services.AddSingleton(typeof(IClipboardService), platformServices.ClipboardServiceType);

            // Startup logic
            services.AddSingleton<DekuStartup>();

            // Startup checks service
            services.AddSingleton<StartupChecksService>();

            // Without a platform type, a null implementation is registered so
            // IBundledResourceProvider still resolves. The same choice repeats below for the
            // notification service, native handlers and verifier helper.
            if (platformServices.BundledResourceProviderType != null)
            {
                services.AddSingleton(typeof(IBundledResourceProvider), platformServices.BundledResourceProviderType);
            }
            else
            {
                services.AddSingleton<IBundledResourceProvider, NullBundledResourceProvider>();
            }

            if (platformServices.NotificationManagerServiceType != null)
            {
                services.AddSingleton(typeof(INotificationManagerService), platformServices.NotificationManagerServiceType);
            }
            else
            {
                services.AddSingleton<INotificationManagerService, NullNotificationManagerService>();
            }
            services.AddSingleton<RemindersDialogService>();
            services.AddSingleton<ReminderBackgroundService>();
            services.AddSingleton<ReminderEventHandler>();

            if (platformServices.NativeHandlersBaseType != null)
            {
                services.AddSingleton(typeof(INativeHandlersBase), platformServices.NativeHandlersBaseType);
            }
            else
            {
                services.AddSingleton<INativeHandlersBase, NullNativeHandlersBase>();
            }

            if (platformServices.AttachmentSourceDirectoryVerifierHelperType != null)
            {
                services.AddSingleton(typeof(IAttachmentSourceDirectoryVerifierHelper), platformServices.AttachmentSourceDirectoryVerifierHelperType);
            }
            else
            {
                services.AddSingleton<IAttachmentSourceDirectoryVerifierHelper, NullAttachmentSourceDirectoryVerifierHelper>();
            }

            // Same null-object fallback as above, written with ?? instead of if/else. The file
            // system event processor two lines down uses it too.
            services.AddSingleton(typeof(IRecentSyncsInfo), platformServices.RecentSyncsInfoType ?? typeof(NullRecentSyncsInfo));

            services.AddSingleton<Migrator>();
            services.AddSingleton(typeof(IFileSystemEventProcessor), platformServices.FileSystemEventProcessorType ?? typeof(NullFileSystemEventProcessor));
            // The runner and each data integrity task that follows are singletons. Each task is
            // registered only under its own concrete type, not under a shared interface.
            services.AddSingleton<DataIntegrityTaskRunner>();
            // Register Data Integrity Tasks as singletons
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.EmptyThoughtIdDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.EmptyLinkIdDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.EmptyAttachmentIdDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.IllegalAttachmentNameDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.InvalidThoughtTombstoneDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.InvalidLinkTombstoneDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.InvalidAttachmentTombstoneDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.InvalidTypeDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.InvalidWhitespaceCharactersDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.LinkNameDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.LinkValidityDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.MissingCalendarEventSourceDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.MissingFileAttachmentDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.MissingHomeThoughtDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.ThoughtNameAndLabelDataIntegrityTask>();
            services.AddSingleton<WelreLio.Client.DataIntegrity.Tasks.DuplicateInternalFileAttachmentDataIntegrityTask>();
            services.AddSingleton<DiagnosticsManager>();
            services.AddSingleton<Importer>();
            services.AddSingleton<ConversionManager>();
            services.AddSingleton<UserImportExport>();
            // IDependencyResolver is transient, so each request for it gets a new
            // ServiceProviderDependencyResolver.
            services.AddTransient<IDependencyResolver, ServiceProviderDependencyResolver>();

            services.AddSingleton<OAuth2HelperFactory>();

            // MFA
            services.AddSingleton(new TwoFactorAuth("WelreLio", 6, 30, Algorithm.SHA1));

            services.AddSingleton<FileDownloadManager>();
            services.AddSingleton<LightSyncedBrainAttachmentHelper.Factory>();

            services.AddTransient<VulcanInteractionManager>();
            services.AddSingleton<BrainPageLocator>();
            services.AddSingleton<BrainsListPageLocator>();
            services.AddSingleton<PageContainerLocator>();
            services.AddScoped<VulcanJS>();
            services.AddScoped<BackgroundOverlayEventManager>();
            // Registered here, after the AI factories that require it. That works because those
            // lambdas only run on resolution.
            services.AddSingleton<VulcanClientInfo>();
            services.AddSingleton<SharedThoughtCache>();
            services.AddScoped<HttpContextHelper>();
            services.AddScoped<ToDoListStateManager>();
            services.AddTransient<ToDoListState>();
            services.AddSingleton<AiChatStateService>();

            // Local-mode AI conversation persistence.
            services.AddSingleton(new LocalAiConversationService(coreConfiguration.ApplicationDataDirectory));

            services.AddScoped<AiUsageTracker>();

            services.AddScoped<MotdService>();

            // The geolocation API key comes from the vulcanConfiguration argument captured by the
            // lambda. The service itself is built on first resolution.
            services.AddSingleton(sp => new GeolocationService(vulcanConfiguration.IPGeolocationAPIKey));

            services.AddSingleton<DynamicAppSettingsLoader>();
            services.AddScoped<NotesEditorEventBus>();

            services.AddSingleton<LocalAttachmentStateEventBus>();

            // Focus tracking
            services.AddScoped<FocusManager>();

            // Markdown<->html conversion
            services.AddScoped<MarkdownToHtmlConverter>();

            services.AddScoped<TabState>();
        }

        /// <summary>
        /// Venus adds its own services through its Startup class; this method only passes the
        /// configuration and the collection along.
        /// </summary>
        public static void RegisterVenusServices(IServiceCollection services, IConfiguration configuration)
        {
            Venus.Startup.ConfigureServices(configuration, services);
        }

        /// <summary>
        /// Registers UI-level services, mostly from PlatformServices types.
        /// WindowTabManagerAccessorType, DekuContainerLocatorType and LocalizerHelperType have no
        /// fallback and must be set.
        /// </summary>
        public static void RegisterUIServices(IServiceCollection services, PlatformServices platformServices)
        {
            // in Blazor, every tab is its own "window"
            services.AddScoped(typeof(IWindowTabManagerAccessor), platformServices.WindowTabManagerAccessorType);
            if (platformServices.WindowManagerType != null)
            {
                services.AddSingleton(typeof(IWindowManager), platformServices.WindowManagerType);
                // The concrete window manager type forwards to IWindowManager, so asking for
                // either returns one instance. When WindowManagerType is null, neither is
                // registered.
                services.AddSingleton(platformServices.WindowManagerType, sp => sp.GetRequiredService<IWindowManager>());
            }

            if (platformServices.PersistentApplicationStateType != null)
            {
                services.AddSingleton(typeof(IPersistentApplicationState), platformServices.PersistentApplicationStateType);
            }
            else
            {
                services.AddSingleton<IPersistentApplicationState, NullPersistentApplicationState>();
            }

            services.AddSingleton(typeof(IDekuContainerLocator), platformServices.DekuContainerLocatorType);

            // Set the locator implementation
            if (platformServices.MainPageLocatorType != null)
            {
                // The locator type is registered as both service and implementation, with no
                // interface, so consumers must ask for the concrete type. When the type is null,
                // nothing is registered; the same applies to LocatorManagerType below.
                services.AddSingleton(platformServices.MainPageLocatorType);
            }

            if (platformServices.LocatorManagerType != null)
            {
                services.AddSingleton(platformServices.LocatorManagerType);
            }

            // Page history
            services.AddScoped<PageHistory>();

            services.AddScoped<ILocalizer, ClientInfoLocalizer>();

            services.AddSingleton(typeof(ILocalizerHelper), platformServices.LocalizerHelperType);

            // VenusSession is scoped, so each scope keeps its own session object.
            services.AddScoped<VenusSession>();

            if (platformServices.DeepLinkServiceType != null)
            {
                services.AddSingleton(typeof(IDeepLinkService), platformServices.DeepLinkServiceType);
            }
            else
            {
                services.AddSingleton<IDeepLinkService, DeepLinkService>();
            }

            // IPlatformApp has no fallback. When PlatformAppType is null nothing is registered,
            // and GetRequiredService for it would throw.
            if (platformServices.PlatformAppType != null)
            {
                services.AddSingleton(typeof(IPlatformApp), platformServices.PlatformAppType);
            }

            if (platformServices.UpdateHelperType != null)
            {
                services.AddSingleton(typeof(IUpdateHelper), platformServices.UpdateHelperType);
            }
            else
            {
                // Without a platform update helper, Deployment.UpdateHelper is used.
                services.AddSingleton<IUpdateHelper, Deployment.UpdateHelper>();
            }

            // Platforms without a deep link coordinator get a null implementation.
            if (platformServices.DeepLinkCoordinatorType != null)
            {
                services.AddSingleton(typeof(IDeepLinkCoordinator), platformServices.DeepLinkCoordinatorType);
            }
            else
            {
                services.AddSingleton<IDeepLinkCoordinator, NullDeepLinkCoordinator>();
            }
        }

        /// <summary>
        /// Registers the executor under the BackgroundSyncExecutor class itself, so a platform type
        /// must derive from it. When no platform type is given, the base class is registered as its
        /// own implementation.
        /// </summary>
        public static void RegisterSyncUIServices(IServiceCollection services, PlatformServices platformServices)
        {
            // Background sync executor: platforms may provide their own.
            if (platformServices.BackgroundSyncExecutorType != null)
            {
                services.AddSingleton(typeof(BackgroundSyncExecutor), platformServices.BackgroundSyncExecutorType);
            }
            else
            {
                services.AddSingleton<BackgroundSyncExecutor>();
            }
        }

        /// <summary>
        /// Sets up the distributed cache on a SQLite file in a SmartCache folder, after first
        /// moving an older cache from the Cache folder. Each file system step has its own try
        /// block, so a failure is logged as a warning and the next step still runs.
        /// </summary>
        public static void RegisterCacheServices(IServiceCollection services, CoreConfiguration coreConfiguration)
        {
            // SQLite-backed distributed cache.
            var cacheDir = Path.Combine(coreConfiguration.ApplicationDataDirectory, "SmartCache");
            // For an ApplicationDataDirectory of /data, cachePath is /data/SmartCache/cache.db and
            // legacyCachePath is /data/Cache/cache.db.
            var cachePath = Path.Combine(cacheDir, "cache.db");
            var legacyCacheDir = Path.Combine(coreConfiguration.ApplicationDataDirectory, "Cache");
            var legacyCachePath = Path.Combine(legacyCacheDir, "cache.db");

            // --- Migration from legacy cache location: <appData>/Cache/cache.db → <appData>/SmartCache/cache.db ---
            try
            {
                // The move runs only when the old file exists and the new one does not. An
                // existing new cache is never replaced, and in that case the old file stays where
                // it is. After a successful move the old path is gone, so later runs skip this
                // block.
                if (File.Exists(legacyCachePath) && !File.Exists(cachePath))
                {
                    Directory.CreateDirectory(cacheDir);
                    File.Move(legacyCachePath, cachePath);

                    // Best-effort move of WAL/SHM sidecars so the migrated DB stays self-consistent.
                    foreach (var suffix in new[] { "-shm", "-wal" })
                    {
                        // The sidecar path appends the suffix to the full file path. For example,
                        // /data/Cache/cache.db-wal moves to /data/SmartCache/cache.db-wal.
                        var legacySidecar = legacyCachePath + suffix;
                        if (File.Exists(legacySidecar))
                        {
                            // A failed sidecar move is only logged. The main file has already
                            // moved, so the loop goes on to the next suffix.
                            try { File.Move(legacySidecar, cachePath + suffix); }
                            catch (Exception sidecarEx)
                            {
                                Logger.Warn("Failed to migrate SQLite aux file '" + legacySidecar + "': " + sidecarEx.Message);
                            }
                        }
                    }

                    Logger.Info($"Migrated SQLite cache from '{legacyCachePath}' to '{cachePath}'.");
                }
            }
            catch (Exception migEx)
            {
                // Any failure in the migration, including the main move, is only logged.
                // Registration continues with whatever file is at cachePath.
                Logger.Warn($"Failed to migrate legacy SQLite cache from '{legacyCachePath}' to '{cachePath}': {migEx.Message}");
            }

            // If the legacy cache folder is now empty, remove it.
            try
            {
                // The folder is deleted only when it holds no files or subfolders. It stays when
                // the old cache was left in place because a new one already existed, or when a
                // sidecar could not be moved.
                if (Directory.Exists(legacyCacheDir) && Directory.GetFileSystemEntries(legacyCacheDir).Length == 0)
                {
                    Directory.Delete(legacyCacheDir);
                    Logger.Info("Removed empty legacy cache folder '" + legacyCacheDir + "'.");
                }
            }
            catch (Exception rmEx)
            {
                Logger.Warn("Failed to remove empty legacy cache folder '" + legacyCacheDir + "': " + rmEx.Message);
            }
            // -----------------------------------------------------------------------

            // Diagnostic: log whether the cache file exists before SQLite opens it.
            try
            {
                // Only logs the file's size and last write time, or that it is absent. An error
                // while reading this is logged and does not stop registration.
                if (File.Exists(cachePath))
                {
                    var info = new FileInfo(cachePath);
                    Logger.Info($"SQLite cache pre-existing at '{cachePath}'. " +
                                $"Size={info.Length:N0} bytes, LastWrite={info.LastWriteTimeUtc:O}.");
                }
                else
                {
                    Logger.Info($"SQLite cache not present at '{cachePath}'; a new database will be created.");
                }
            }
            catch (Exception statEx)
            {
                Logger.Warn($"Failed to stat SQLite cache at '{cachePath}': {statEx.Message}");
            }

            try
            {
                // Creating the folder here also covers first runs, where no migration created it.
                // If this step or the registration below throws, the catch switches to an
                // in-memory distributed cache.
                Directory.CreateDirectory(cacheDir);

                // The SQLite provider argument is unused by SqliteCache 9 (it opens the file through
                // Microsoft.Data.Sqlite), so none is passed.
                services.AddSqliteCache(options =>
                {
                    options.CachePath = cachePath;
                }, null);

                Logger.Info("Registered SQLite distributed cache at '" + cachePath + "'.");
            }
            catch (Exception ex)
            {
                // Log the detailed error
                Logger.Error($"Failed to initialize SQLite cache at '{cachePath}', falling back to in-memory cache. Data will not persist across restarts. Error: {ex.ToString()}");

                // Fallback to in-memory cache
                services.AddDistributedMemoryCache();
            }
        }

        /// <summary>
        /// Runs every registration method once, in a fixed order. When two steps register the same
        /// service type, the container resolves the one added later, so this order decides which
        /// registration wins.
        /// </summary>
        public static void RegisterAllServices(IServiceCollection services, IConfiguration configuration, CoreConfiguration coreConfiguration, VulcanConfiguration vulcanConfiguration, PlatformServices platformServices)
        {
            // The distributed cache is registered before Venus.
            RegisterCacheServices(services, coreConfiguration);
            RegisterVenusServices(services, configuration);
            RegisterSharedServices(services, configuration, coreConfiguration, vulcanConfiguration, platformServices);
            RegisterUIServices(services, platformServices);
            RegisterSyncUIServices(services, platformServices);
        }

        /// <summary>
        /// Returns null when there are no settings or UseProxy is false, which leaves the AI
        /// providers without a proxy config. Otherwise it copies the address, port, user name and
        /// password into a new AiProxyTransportConfig, whose values then stay fixed for the
        /// provider that receives it.
        /// </summary>
        private static AiProxyTransportConfig? BuildProxyTransport(CoreSettings? coreSettings)
        {
            if (coreSettings is null || !coreSettings.UseProxy)
                return null;

            return new AiProxyTransportConfig
            {
                ProxyAddress = coreSettings.ProxyAddress,
                ProxyPort = coreSettings.ProxyPort,
                ProxyUsername = coreSettings.ProxyUsername,
                ProxyPassword = coreSettings.ProxyPassword
            };
        }
    }
}
