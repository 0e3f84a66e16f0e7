using Bunit;
using Deku.Controls;
using Deku.Pages;
using Deku.Services;
using Deku.Services.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Sync;
using Xunit;

namespace Deku.Tests.Tabs;

public class LoadingPageTabTests
{
    /// <summary>
    /// The web view loads the page again in a window whose tabs are open (startup done): the loading
    /// page shows the active tab and opens no tab beside it.
    /// </summary>
    [Fact]
    public async Task A_page_load_in_a_window_with_open_tabs_shows_the_active_tab_without_adding_one()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // As MAUI's container, which does not check scopes (the window manager takes the scoped localizer).
        context.Services.UseServiceProviderFactory(services => services.BuildServiceProvider(validateScopes: false));
        await RegisterAppServicesAsync(context.Services);
        await context.Services.GetRequiredService<WelreLio.Client.Data.IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        await context.Services.GetRequiredService<IClientLogic>().VerifyEndpointsAsync();
        context.Services.GetRequiredService<DekuStateManager>().ShouldPerformAppStartupChecks = false;
        // The window's tab manager, as MainPage builds it, with a brain tab open.
        var tabManager = ActivatorUtilities.CreateInstance<WindowTabManager>(context.Services);
        var brainId = Guid.NewGuid();
        await tabManager.NavigateAndUpdateTabsAsync("/brain/" + brainId);

        var page = context.Render<LoadingPage>(p => p.AddCascadingValue(tabManager));

        var navigation = context.Services.GetRequiredService<NavigationManager>();
        page.WaitForAssertion(() => Assert.Contains("/brain/" + brainId, navigation.Uri));
        Assert.Equal(brainId, Assert.Single(tabManager.Tabs).BrainId);
    }

    internal static async Task RegisterAppServicesAsync(IServiceCollection services)
    {
        await Core.LocalizationTests.Initialized;
        global::Deku.DeviceStandIn.DeviceStandIn.Install();
        using var settingsFile = typeof(MauiProgram).Assembly.GetManifestResourceStream("Deku.appsettings.json")!;
        var configuration = new ConfigurationBuilder().AddJsonStream(settingsFile).Build();
        var coreConfiguration = TestEnvironment.CreateConfiguration();
        var vulcanConfiguration = VulcanConfiguration.GetConfiguration(configuration);
        services.AddSingleton(coreConfiguration);
        services.AddSingleton(vulcanConfiguration);
        services.AddSingleton(TestEnvironment.Platform);
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        DekuServiceRegistration.RegisterAllServices(services, configuration, coreConfiguration, vulcanConfiguration, new PlatformServices
        {
            HttpClientFactoryType = typeof(StandardHttpClientFactory), ClipboardServiceType = typeof(DekuClipboardService),
            UrlOpenerType = typeof(DekuUrlOpener), DekuBridgeType = typeof(DekuBridge), NativeCoreUtilitiesType = typeof(DekuMauiUtilities),
            NativeClientUtilitiesType = typeof(DekuMauiUtilities), PlatformUtilitiesType = typeof(DekuMauiUtilities),
            WindowTabManagerAccessorType = typeof(WindowTabManagerAccessor), DekuContainerLocatorType = typeof(DekuContainerLocator),
            LocalizerHelperType = typeof(DekuLocalizerHelper), MainPageLocatorType = typeof(MainPageLocator), WindowManagerType = typeof(DekuWindowManager), LocatorManagerType = typeof(LocatorManager), PlatformAppType = typeof(MauiPlatformApp),
            ClientSyncOrchestratorType = typeof(ClientSyncOrchestrator), RecentSyncsInfoType = typeof(SyncNotificationTracker),
            AttachmentSourceDirectoryVerifierType = typeof(DekuAttachmentSourceDirectoryVerifier), FileSystemEventProcessorType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
            AllowProProviderType = typeof(DekuAllowProProvider), AttachmentSourceDirectoryVerifierHelperType = typeof(DekuAttachmentSourceDirectoryVerifierHelper),
        });
        services.AddSingleton<INativeHandlers>(new global::Deku.Platforms.Android.NativeHandlers());
        services.AddSingleton<global::Deku.Services.Platform.IMainThreadDispatcher, MauiMainThreadDispatcher>();
        // As MauiProgram: the window manager's services.
        services.AddSingleton<ReminderEventHandler>();
        services.AddSingleton<ReminderBackgroundService>();
        services.AddSingleton<DekuContainerLocator>(sp => (DekuContainerLocator)sp.GetRequiredService<IDekuContainerLocator>());
        services.AddSingleton<IThemingService, ThemingService>();
        services.AddSingleton<global::Deku.Services.Deployment.IPlatformUpdateLogic, global::Deku.Deployment.NoOpPlatformUpdateLogic>();
        services.AddSingleton<DekuAttachmentSourceDirectoryVerifierHelper>(sp => (DekuAttachmentSourceDirectoryVerifierHelper)sp.GetRequiredService<global::Deku.Services.Platform.IAttachmentSourceDirectoryVerifierHelper>());
    }
}
