using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Maui;
using Deku.Controls;
using Deku.Deployment;
using Deku.HttpServer;
using Deku.Platforms.Android;
using Deku.Services;
using Deku.Services.Deployment;
using Deku.Services.Model;
using Deku.WebEmbed;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using Microsoft.Maui.Handlers;
using System.IO;
using System.Linq;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Controls.Hosting;

namespace Deku
{
    public static class MauiProgram
    {
        private static IServiceProvider _serviceProvider;
        private static INativeHandlers _nativeHandlers;
        private static IStoreService _storeService;

        private static readonly ILogger logger = LogManager.GetLogger("Deku.MauiProgram");
        private static Stopwatch _stopwatch;

#if ANDROID
        /// <summary>
        /// This is the injection point for the MAUI app
        /// </summary>
        public static MauiApp CreateMauiApp()
#else
        /// <summary>
        /// This is the injection point for the MAUI app on Android and iOS,
        /// and the startup process for the MAUI app on Windows and MacCatalyst
        /// </summary>
        [STAThread]
        public static MauiApp CreateMauiApp()
#endif
        {
            try
            {
                IClientDataConnectionManager clientDataConnectionManager = null;

                _nativeHandlers = new NativeHandlers();

                _storeService = new NoOpStoreService();

                var builder = MauiApp
                    .CreateBuilder()
                    .UseMauiApp<App>()
                    .ConfigureMauiHandlers(handlers =>
                    {
                        // This is a workaround for the AndroidWebView. The platform handler
                        // must be replaced before MAUI maps any BlazorWebView properties.
                        handlers.AddHandler<BlazorWebView, AndroidBlazorWebViewHandler>();
                    })
                    .ConfigureFonts(fonts =>
                    {
                        fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    })
                    .UseMauiCommunityToolkit();
                builder.ConfigureLifecycleEvents(events => HandleLifecycleEvents(events));

                // Add main configuration file
                using (var configFile = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Deku.appsettings.json"))
                {
                    var configBuilder = new ConfigurationBuilder().AddJsonStream(configFile);
                    var configurationRoot = configBuilder.Build();
                    builder.Configuration.AddConfiguration(configurationRoot);

                    builder.Services.AddMauiBlazorWebView();

                    _stopwatch = Stopwatch.StartNew();
                    Init(builder.Configuration, builder.Services);

                    // Build the static service provider
                    var tempApp = builder.Build();
                    _serviceProvider = tempApp.Services;

                    // Now get the app and setup the window
                    var startup = _serviceProvider.GetService<Startup>();
                    if (startup == null)
                        throw new Exception("Failed to create Startup object.");

                    // Activate the connection factory before any data context is used. This is the Room-equivalent
                    // of EF Core's EnsureCreated and is the sole source of truth for the sqlite schema.
                    clientDataConnectionManager = _serviceProvider.GetService<IClientDataConnectionManager>();
                    if (clientDataConnectionManager == null)
                        throw new Exception("Failed to resolve IClientDataConnectionManager.");
                    Task.Run(() => clientDataConnectionManager.EnsureSchemaCreatedAsync()).GetAwaiter().GetResult();

                    StartAndMonitorStartupTask(startup);

                    return tempApp;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception in CreateMauiApp:\n{ex}"));
                throw;
            }
        }

        private static void StartAndMonitorStartupTask(Startup startup)
        {
            WelreLio.Sys.Extensions.EnableExceptionLogging(Task.Run(async () =>
            {
                await startup.StartAsync();
                logger.Info(LogMessage.Create($"Startup completed in {_stopwatch.ElapsedMilliseconds}ms"));
                logger.Info(LogMessage.Create($"================================================================"));
                logger.Info(LogMessage.Create($"WELRELIO STARTUP COMPLETE."));
                logger.Info(LogMessage.Create($"================================================================"));
            }));
        }

        /// <summary>
        /// Add anything needed for injections etc.
        /// </summary>
        private static void Init(ConfigurationManager builderConfiguration, IServiceCollection services)
        {
            //Resolve any outstanding placeholders
            foreach (var configItem in builderConfiguration.AsEnumerable())
            {
                if (configItem.Value != null)
                    builderConfiguration[configItem.Key] = ExpandPlaceholders(configItem.Value);
            }

            var configuration = CoreConfiguration.GetConfiguration(builderConfiguration);

            // Localization data lives under the local application data directory
            configuration.LocalizationDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Localization");

            // Setup logging first so we can get output (which then would be sent back to Android debug, etc)
            _nativeHandlers.ConfigureLogging(configuration);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            const bool isDebug =
#if DEBUG
                true;
#else
            false;
#endif
            const bool x64 =
#if _DEBUG_PACKAGED_X64_
                true;
#else
                false;
#endif

            logger.Info(LogMessage.Create($"================================================================"));
            logger.Info(LogMessage.Create($"STARTING WELRELIO " + (isDebug ? "[DEBUG]" : "[RELEASE]" + (x64 ? " x64" : "")) + "..."));
            logger.Info(LogMessage.Create($"================================================================"));
            logger.Info(LogMessage.Create($">>>> Build time: {BuildInfoUtility.GetBuildDate(typeof(MauiProgram).Assembly)} <<<<"));
            logger.Info(LogMessage.Create($">>>> Is Packaged: {Utilities.IsPackaged()} <<<<"));

            _nativeHandlers.SetDirectories(configuration);

            // Validate the path is correct. Windows gets this wrong
            if (Directory.Exists(configuration.BrainDataDirectory))
            {
                try
                {
                    configuration.BrainDataDirectory = GetProperDirectoryCapitalization(new DirectoryInfo(configuration.BrainDataDirectory));
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"Exception caught while trying to validate path to Brains directory: {ex}"));
                }
            }

            logger.Info(LogMessage.Create("ApplicationDataDirectory: " + configuration.ApplicationDataDirectory));
            logger.Info(LogMessage.Create("BrainDataDirectory: " + configuration.BrainDataDirectory));

            // Register app rating service early so it's available before app startup
            var appRatingService = new AppRatingService(configuration);
            appRatingService.RecordLaunchCount();
            services.AddSingleton(appRatingService);

            services.AddSingleton(configuration);

            var vulcanConfiguration = VulcanConfiguration.GetConfiguration(builderConfiguration);
            services.AddSingleton(vulcanConfiguration);

            var backendPlatformInfo = _nativeHandlers.GetPlatformInfo();
            services.AddSingleton(backendPlatformInfo);
            logger.Info(LogMessage.Create("Platform OS: " + backendPlatformInfo.OsType.ToString() + " " + backendPlatformInfo.OsVersionString));
            logger.Info(LogMessage.Create("Device Name: " + backendPlatformInfo.DeviceName));
            logger.Info(LogMessage.Create("Application Version: " + backendPlatformInfo.ApplicationVersion.ToString()));

            // Create platform-specific service types configuration
            var platformServices = new PlatformServices
            {
                HttpClientFactoryType = typeof(StandardHttpClientFactory),
                ClipboardServiceType = typeof(DekuClipboardService),
                UrlOpenerType = typeof(DekuUrlOpener),
                DekuBridgeType = typeof(DekuBridge),
                NativeCoreUtilitiesType = typeof(DekuMauiUtilities),
                NativeClientUtilitiesType = typeof(DekuMauiUtilities),
                PlatformUtilitiesType = typeof(DekuMauiUtilities),
                WindowTabManagerAccessorType = typeof(WindowTabManagerAccessor),
                DekuContainerLocatorType = typeof(DekuContainerLocator),
                LocalizerHelperType = typeof(DekuLocalizerHelper),
                ClientSyncOrchestratorType = typeof(ClientSyncOrchestrator),
                RecentSyncsInfoType = typeof(SyncNotificationTracker),
                AttachmentSourceDirectoryVerifierType = typeof(DekuAttachmentSourceDirectoryVerifier),
                FileSystemEventProcessorType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
                AllowProProviderType = typeof(DekuAllowProProvider),
                PersistentApplicationStateType = typeof(PersistentApplicationState),
                WindowManagerType = typeof(DekuWindowManager),
                DeepLinkServiceType = typeof(DeepLinkService),
                UpdateHelperType = typeof(UpdateHelper),
                BackgroundSyncExecutorType = typeof(BackgroundSyncExecutor),
                MainPageLocatorType = typeof(MainPageLocator),
                LocatorManagerType = typeof(LocatorManager),
                PlatformAppType = typeof(MauiPlatformApp),
                BundledResourceProviderType = typeof(Platform.MauiBundledResourceProvider),
                NotificationManagerServiceType = null,
                NativeHandlersBaseType = null,
                AttachmentSourceDirectoryVerifierHelperType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
                DeepLinkCoordinatorType = typeof(MauiDeepLinkCoordinator)
            };

            // Register all services using the platform-agnostic registration helper
            DekuServiceRegistration.RegisterAllServices(services, builderConfiguration, configuration, vulcanConfiguration, platformServices);

            // Register the native handlers
            services.AddSingleton(_nativeHandlers);

            // Register INativeHandlersBase for platform-agnostic access
            services.AddSingleton<Deku.Services.Platform.INativeHandlersBase>(_nativeHandlers);

            // Register MAUI-specific main thread dispatcher (overrides the platform-agnostic NoOp registration)
            services.AddSingleton<Deku.Services.Platform.IMainThreadDispatcher, Deku.Services.MauiMainThreadDispatcher>();

            //Register any platform-agnostic objects here
            services.AddSingleton(_storeService);

            services.AddHttpClient();
            services.AddSingleton<VulcanShared.Services.ExternalAuth.IExternalAuthProvider, Deku.Services.MauiExternalAuthProvider>();
            services.AddSingleton<VulcanShared.Services.ExternalAuth.IExternalAuthExchangeService, Deku.Services.DekuExternalAuthExchangeService>();
            services.AddSingleton<IFileTypeAccessor, DefaultFileTypeAccessor>(); // Maui doesn't need anything special currently. All platforms do similar
            services.AddSingleton<TemplateService>();

            // Additional setup here based on platform
            _nativeHandlers.Initialize(services);

            // Register IDekuWidgetProvider after platform handlers (which register the IWidgetBridge
            // that DekuWidgetProvider depends on).
            services.AddSingleton<IDekuWidgetProvider, DekuWidgetProvider>();

            // Register startup
            services.AddSingleton<Startup>();
            services.AddSingleton<IAppStartup>(sp => sp.GetRequiredService<Startup>());

            services.AddSingleton<IPlatformUpdateLogic, NoOpPlatformUpdateLogic>();

            // Register reminder services
            services.AddSingleton<ReminderEventHandler>();
            services.AddSingleton<ReminderBackgroundService>();
            services.AddSingleton<RemindersDialogService>();

            // WebEmbed (MAUI implementation)
            services.AddTransient<IWebEmbedRenderer, WebEmbedRenderer>();

            services.AddSingleton<DekuAttachmentSourceDirectoryVerifierHelper>(sp => (DekuAttachmentSourceDirectoryVerifierHelper)sp.GetRequiredService<Deku.Services.Platform.IAttachmentSourceDirectoryVerifierHelper>());

            // Register app store subscription renewal checker
            services.AddSingleton<AppStoreSubscriptionRenewalChecker>();

            // HTTP Server - embedded HTTP server for resource serving
            services.AddSingleton<LocalLinkedResourceServer>();
            services.AddSingleton<Controller>();

            // Interaction manager registrations
            services.AddTransient<VulcanInteractionManager, MauiDekuInteractionManager>();
            services.AddTransient<DekuInteractionManager, MauiDekuInteractionManager>();
            services.AddTransient<MauiDekuInteractionManager>();

            // MAUI-specific type override for DekuContainerLocator.
            // Resolves the concrete DekuContainerLocator from the registered IDekuContainerLocator
            // so that the same instance is shared instead of creating a new singleton.
            services.AddSingleton<DekuContainerLocator>(sp => (DekuContainerLocator)sp.GetRequiredService<IDekuContainerLocator>());

            // MAUI-specific deep link coordinator override
            // Resolves the concrete MauiDeepLinkCoordinator from the registered IDeepLinkCoordinator.
            services.AddSingleton<MauiDeepLinkCoordinator>(sp => (MauiDeepLinkCoordinator)sp.GetRequiredService<Deku.Services.Platform.IDeepLinkCoordinator>());

            // Theming service — registered as IThemingService (Hub interface).
            services.AddSingleton<IThemingService, ThemingService>();

            // HttpContextAccessor for Asp.Net.
            services.AddScoped<Microsoft.AspNetCore.Http.IHttpContextAccessor, HttpContextAccessor>();

            // Share extension processor - handles share requests from the native share extension
            services.AddSingleton<ShareExtensionProcessor>();
        }

        private static void HandleLifecycleEvents(ILifecycleBuilder events)
        {
            _nativeHandlers.HandleLifecycleEvents(events, _serviceProvider);
        }

        private static string ExpandPlaceholders(string value)
        {
            var placeholderToValue = new[]
            {
                "%APPDATA%", _nativeHandlers.GetAppDataDirectory()
            };
            for (int index = 0; index < placeholderToValue.Length; index += 2)
            {
                var placeholder = placeholderToValue[index];
                var placeholderValue = placeholderToValue[index + 1];
                value = value.Replace(placeholder, placeholderValue);
            }
            return value;
        }

        private static string GetProperDirectoryCapitalization(DirectoryInfo dirInfo)
        {
            try
            {
                var parentDirInfo = dirInfo.Parent;
                if (null == parentDirInfo)
                    return dirInfo.Name;

                return Path.Combine(GetProperDirectoryCapitalization(parentDirInfo), parentDirInfo.GetDirectories(dirInfo.Name, SearchOption.TopDirectoryOnly)[0].Name);
            }
            catch
            {
                return dirInfo.FullName;
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Utilities.HandleUnhandledException(nameof(MauiProgram), e.ExceptionObject as Exception, e.IsTerminating);
        }

        private static void CurrentDomain_UnobservedException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Utilities.HandleUnhandledException(nameof(AppDomain), e.Exception, false);
        }

        private static void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            Utilities.HandleUnhandledException(nameof(AppDomain), e.Exception, false);
        }

        /// <summary>
        /// Logs a JavaScript error from the WebView
        /// </summary>
        /// <param name="errorJson">JSON string containing error details</param>
        [System.Reflection.Obfuscation(Exclude = true)]
        [Microsoft.JSInterop.JSInvokable]
        public static void LogJsError(string errorJson)
        {
            try
            {
                // Parse the JSON error string
                var errorObj = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(errorJson);
                
                string type = null;
                string message = null;
                string source = null;
                int lineno = -1;
                int colno = -1;
                string stack = null;
                
                try { type = errorObj.GetProperty("type").GetString(); } catch { }
                try { message = errorObj.GetProperty("message").GetString(); } catch { }
                try { source = errorObj.GetProperty("source").GetString(); } catch { }
                try { lineno = errorObj.GetProperty("lineno").GetInt32(); } catch { }
                try { colno = errorObj.GetProperty("colno").GetInt32(); } catch { }
                try { stack = errorObj.GetProperty("stack").GetString(); } catch { }
                
                // Format a readable error message
                string errorMessage = $"JavaScript Error:\n" +
                                     $"Type: {type}\n" +
                                     $"Message: {message}\n" +
                                     $"Source: {source}\n" +
                                     $"Line: {lineno}, Column: {colno}\n" +
                                     $"Stack:\n{stack}\n";

                // Log the error
                logger.Error(LogMessage.Create(errorMessage));
            }
            catch (Exception ex)
            {
                // If we fail to parse/log the error, log that as well
                logger.Error(LogMessage.Create($"JavaScript error. Original error JSON: {errorJson}\nException while deserializing error: {ex}"));
            }
        }
    }
}
