// Part of the cloud server stand-in (see Program.cs): builds the web application, its services
// and its route groups.
using NLog;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Metrics;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.OffscreenStage;

namespace WelreLio.CloudServer;

public static class CloudServerHost
{
    public const string DefaultAddress = "http://127.0.0.1:5100/";

    /// <summary>
    /// The server with its database created, not yet started. Settings come from the arguments
    /// (--CloudServer:Address=...), the environment (CloudServer__Address) or appsettings.json.
    /// </summary>
    public static async Task<WebApplication> CreateAsync(string[] args)
    {
        if (LogManager.Configuration == null)
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(NLog.LogLevel.Info)
                .WriteToConsole("${longdate} ${level:uppercase=true} ${logger} ${message}"));

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["CloudServer:Address"] ?? DefaultAddress);
        builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);

        var cloudConfiguration = CloudConfiguration.GetConfiguration(builder.Configuration);
        cloudConfiguration.BaseDataDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "WelreLio.CloudServer");
        cloudConfiguration.FrontEndBaseUrl ??= (builder.Configuration["CloudServer:Address"] ?? DefaultAddress).TrimEnd('/');
        Directory.CreateDirectory(cloudConfiguration.BaseDataDirectory);

        var services = builder.Services;
        services.AddSingleton(cloudConfiguration);
        services.AddSingleton(BackendPlatformInfo.Create(Environment.MachineName, typeof(CloudServerHost).Assembly.GetName().Version!,
            EnvironmentType.Server, OsType.Linux, Environment.OSVersion.Version, Environment.OSVersion.VersionString, Environment.MachineName));
        // This server holds no enterprise (TeamBrain) licence; UserManagementUtils asks for one off the phone.
        services.AddSingleton(new TeamBrainLicense());
        services.AddSingleton<UserManagementUtils>();
        services.AddSingleton<EventBus>();
        services.AddSingleton<CloudServerDatabase>();
        services.AddSingleton<IServerDataConnectionManager>(sp => sp.GetRequiredService<CloudServerDatabase>());
        services.AddSingleton<IUserSessionCache, InMemoryUserSessionCache>();
        services.AddSingleton<LogMailSender>();
        services.AddSingleton<CloudUserManager>();
        services.AddSingleton<IUserManager>(sp => sp.GetRequiredService<CloudUserManager>());
        services.AddSingleton<UpdateCheckService>();
        services.AddSingleton<IMotdManager, ConfiguredMotdManager>();
        SyncRoutes.AddServices(services, cloudConfiguration);
        SharingRoutes.AddServices(services);
        // The project's server logic; the brain-content services (brain data, blobs, thumbnails,
        // sync) are taken where a route group has registered them.
        services.AddSingleton(sp => new ServerLogicHelper(sp.GetRequiredService<IServerDataConnectionManager>(), sp.GetService<IBrainDataConnectionManager>(),
            sp.GetRequiredService<IUserManager>(), sp.GetService<MailManager>(), sp.GetRequiredService<EventBus>(), sp.GetService<ICoreBlobStore>()));
        services.AddSingleton(sp => new ServerLogic(sp.GetService<IBrainDataConnectionManager>(), sp.GetRequiredService<IServerDataConnectionManager>(),
            sp.GetService<ICoreBlobStore>(), sp.GetService<IServerBlobStore>(), sp.GetService<BrainLogic>(), sp.GetRequiredService<IUserSessionCache>(),
            sp.GetService<BrainThumbnailGenerator>(), sp.GetService<CoreFilePathResolver>(), sp.GetService<OAuth2HelperFactory>(),
            sp.GetService<IGoogleCalendarSyncManager>(), sp.GetService<MailManager>(), sp.GetService<WelreLio.Core.DataExchange.SyncLogic>(),
            sp.GetService<WelreLio.Cloud.Core.Diagnostics.IDiagnosticReportProcessor>(), sp.GetService<IShortUrlManager>(), sp.GetRequiredService<IUserManager>(),
            cloudConfiguration, sp.GetRequiredService<EventBus>(), sp.GetService<GeolocationService>(), sp.GetRequiredService<ServerLogicHelper>(),
            sp.GetService<SalesApiConnector>(), sp.GetService<IDictionaryProvider>()));

        var app = builder.Build();
        await app.Services.GetRequiredService<CloudServerDatabase>().EnsureCreatedAsync();

        AccountRoutes.Map(app);
        BrainRoutes.Map(app);
        await SyncRoutes.MapAsync(app);
        SharingRoutes.Map(app);
        await AiRoutes.MapAsync(app);
        return app;
    }
}
