using Bunit;
using Deku.Controls;
using Deku.Services;
using Deku.Services.Data;
using Deku.Services.Platform;
using Deku.Services.Util;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;
using WelreLio.CloudServer;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests;

/// <summary>
/// The configuration and platform the app builds at start, pointed at a new temporary directory.
/// </summary>
internal static class TestEnvironment
{
    public static BackendPlatformInfo Platform { get; } =
        BackendPlatformInfo.Create("test-machine", new Version(1, 0), EnvironmentType.DekuClient, OsType.Unknown, new Version(1, 0), "test", "test");

    public static CoreConfiguration CreateConfiguration()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        return new CoreConfiguration
        {
            ApplicationDataDirectory = directory, ExtractedResourcesDirectory = directory, WorkingDirectory = Path.Combine(directory, "tmp"),
            BrainDataDirectory = Path.Combine(directory, "Brains"), SearchIndexDirectory = Path.Combine(directory, "SearchIndex"),
        };
    }

    /// <summary>
    /// The app's shared services as MauiProgram registers them (DekuServiceRegistration with the Android
    /// platform's types), readied as DekuStartup.StartAsync readies the client.
    /// </summary>
    public static async Task<ServiceProvider> StartClientAsync()
    {
        await Core.LocalizationTests.Initialized;
        using var settingsFile = typeof(MauiProgram).Assembly.GetManifestResourceStream("Deku.appsettings.json")!;
        var configuration = new ConfigurationBuilder().AddJsonStream(settingsFile).Build();
        var coreConfiguration = CreateConfiguration();
        var vulcanConfiguration = VulcanConfiguration.GetConfiguration(configuration);
        var services = new ServiceCollection();
        services.AddSingleton(coreConfiguration);
        services.AddSingleton(vulcanConfiguration);
        services.AddSingleton(Platform);
        DekuServiceRegistration.RegisterSharedServices(services, configuration, coreConfiguration, vulcanConfiguration, new PlatformServices
        {
            HttpClientFactoryType = typeof(StandardHttpClientFactory), ClipboardServiceType = typeof(DekuClipboardService),
            UrlOpenerType = typeof(DekuUrlOpener), DekuBridgeType = typeof(DekuBridge), NativeCoreUtilitiesType = typeof(DekuMauiUtilities),
            NativeClientUtilitiesType = typeof(DekuMauiUtilities), PlatformUtilitiesType = typeof(DekuMauiUtilities),
            WindowTabManagerAccessorType = typeof(WindowTabManagerAccessor), DekuContainerLocatorType = typeof(DekuContainerLocator),
            LocalizerHelperType = typeof(DekuLocalizerHelper), ClientSyncOrchestratorType = typeof(ClientSyncOrchestrator),
        });
        // With the caches and the context accessor that RegisterAllServices and MauiProgram add, for the client info.
        services.AddScoped<Microsoft.AspNetCore.Http.IHttpContextAccessor, Microsoft.AspNetCore.Http.HttpContextAccessor>();
        DekuServiceRegistration.RegisterCacheServices(services, coreConfiguration);
        var provider = services.BuildServiceProvider();

        await provider.GetRequiredService<IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        var clientLogic = provider.GetRequiredService<IClientLogic>();
        await clientLogic.VerifyEndpointsAsync();
        await clientLogic.RefreshAccountsAsync();
        await clientLogic.RefreshClientBrainsAsync();
        // As Startup does: the downloader takes the queued web addresses.
        provider.GetRequiredService<FileDownloader>();
        return provider;
    }

    /// <summary>The server stand-in, in this process, on a free loopback port and a new data directory.</summary>
    public static async Task<WebApplication> StartServerAsync()
    {
        var server = await CloudServerHost.CreateAsync(["--CloudServer:Address=http://127.0.0.1:0/",
            "--WelreLio:BaseDataDirectory=" + Directory.CreateTempSubdirectory("deku-cloud-").FullName]);
        await server.StartAsync();
        return server;
    }

    /// <summary>The server added and chosen as the user does it (Manage Servers, then the login form's server picker).</summary>
    public static async Task UseServerAsync(IServiceProvider app, WebApplication server)
    {
        var clientLogic = app.GetRequiredService<IClientLogic>();
        var endpoint = await clientLogic.CreateEndpointAsync("Stand-in", server.Urls.Single());
        // The placeholder cloud endpoint goes, so that nothing here reaches for it.
        await clientLogic.DeleteEndpointAsync(Endpoint.ENDPOINT_DEAULT_CLOUD);
        await clientLogic.RefreshAccountsAsync();
        await app.GetRequiredService<ServerAvailabilityChecker>().InitializeAsync(clientLogic);
        var userManager = app.GetRequiredService<DekuUserManager>();
        await userManager.InitializeAsync();
        await userManager.SetEndpointAsync(endpoint!.Id);
    }

    /// <summary>A new local brain, opened as BrainProvider.TryGetBrainContextAsync opens one.</summary>
    public static async Task<BrainContext> OpenNewBrainAsync(IServiceProvider services, string name)
    {
        var clientLogic = (ClientLogic)services.GetRequiredService<IClientLogic>();
        var brain = await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, name);
        var context = services.GetRequiredService<BrainContext>();
        await context.InitAsync(clientLogic.ClientId, brain!);
        return context;
    }

    /// <summary>A bunit context with the component library's services, its localizer and focus manager.</summary>
    public static async Task<BunitContext> CreateVenusContextAsync()
    {
        await Core.LocalizationTests.Initialized;
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        global::Venus.Startup.ConfigureServices(new ConfigurationBuilder().Build(), context.Services);
        context.Services.AddSingleton<ILocalizer>(new CoreConfigurationLocalizer(CreateConfiguration()));
        context.Services.AddScoped<global::Venus.Services.FocusManager>();
        return context;
    }

    /// <summary>
    /// A bunit context with the app's services as MauiProgram registers them (RegisterAllServices, the
    /// Android platform's services, then what addServices adds), readied as DekuStartup readies the client.
    /// </summary>
    public static async Task<BunitContext> CreateAppContextAsync(Action<IServiceCollection>? addServices = null)
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.UseServiceProviderFactory(services => services.BuildServiceProvider(validateScopes: false));
        await Tabs.LoadingPageTabTests.RegisterAppServicesAsync(context.Services);
        new global::Deku.Platforms.Android.NativeHandlers().Initialize(context.Services);
        addServices?.Invoke(context.Services);
        await context.Services.GetRequiredService<IClientDataConnectionManager>().EnsureSchemaCreatedAsync();
        // As DekuStartup: the commands, the endpoints, the accounts and the brains.
        context.Services.GetRequiredService<global::VulcanShared.Commands.VulcanCommandManager>().Initialize(typeof(DekuUserManager).Assembly);
        var clientLogic = context.Services.GetRequiredService<IClientLogic>();
        await clientLogic.VerifyEndpointsAsync();
        await clientLogic.RefreshAccountsAsync();
        await clientLogic.RefreshClientBrainsAsync();
        return context;
    }

    /// <summary>Polls the condition for up to 10 s, for work that no render or event reports.</summary>
    public static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition());
    }
}
