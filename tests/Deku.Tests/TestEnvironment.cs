using Deku.Services;
using Deku.Services.Data;
using Deku.Services.Platform;
using Deku.Services.Util;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Data.Implementation;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Undo;
using WelreLio.Search;
using WelreLio.Search.Lucene;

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
    /// The client services as DekuServiceRegistration.RegisterSharedServices registers them (that file is not in the
    /// build yet), readied as DekuStartup.StartAsync readies them.
    /// </summary>
    public static async Task<ServiceProvider> StartClientAsync()
    {
        await Core.LocalizationTests.Initialized;
        var services = new ServiceCollection();
        services.AddSingleton(CreateConfiguration());
        services.AddSingleton(Platform);
        services.AddSingleton<BrainAccessEntryCache>();
        services.AddSingleton<IBrainAccessEntryDataStore, ClientBrainAccessEntryDataStore>();
        services.AddSingleton<IClientLogic, ClientLogic>();
        services.AddSingleton<IClientDataConnectionManager, SqliteClientDataConnectionManager>();
        services.AddSingleton<CoreFilePathResolver>();
        services.AddSingleton<INativeCoreUtilities, global::VulcanShared.VulcanNativeCoreUtilsImpl>();
        services.AddSingleton<ISyncDataStore, FileSyncDataStore>();
        services.AddSingleton<IBrainDataConnectionManager, SqliteBrainDataConnectionManager>();
        services.AddSingleton<BrainDataManager>();
        services.AddSingleton<EventBus>();
        services.AddSingleton<UnloadAttachmentEventBus>();
        services.AddSingleton<SearchStatusTracker>();
        services.AddSingleton<ISearcher, LuceneSearcher>();
        services.AddSingleton<TextExtractor>();
        // DekuBrainProvider, which the cache reads only for other brains' results, is not in the build yet.
        services.AddSingleton<ISearchResultAccessControlFilter>(sp => new DekuSearchResultAccessControlFilter(
            new ShortUseBrainContextCache(null!, sp.GetRequiredService<EventBus>()), sp.GetRequiredService<BrainAccessEntryCache>()));
        services.AddSingleton<ICoreCache, InMemoryCoreCache>();
        services.AddSingleton<ICoreQueue, InMemoryCoreQueue>();
        services.AddSingleton<FileDownloader>();
        services.AddSingleton<FileManager>();
        services.AddSingleton<UndoRedoManager>();
        services.AddSingleton<NotificationManager>();
        services.AddSingleton<BrainLogic>();
        services.AddSingleton<IBrainFilePathResolverFactory, ClientBrainFilePathResolverFactory>();
        services.AddSingleton<IAttachmentSourceDirectoryVerifier, NullAttachmentSourceDirectoryVerifier>();
        services.AddSingleton<IFileSystemEventProcessor, NullFileSystemEventProcessor>();
        services.AddSingleton<DesktopSettings>();
        services.AddSingleton<CoreSettings>(sp => sp.GetRequiredService<DesktopSettings>());
        services.AddSingleton<IActivationPreventer, NullActivationPreventer>();
        services.AddSingleton<ICoreBlobStore, FileSystemCoreBlobStore>();
        services.AddSingleton<IAllowProProvider, DekuAllowProProvider>();
        services.AddSingleton<WelreLio.Client.IHttpClientFactory, StandardHttpClientFactory>();
        services.AddSingleton<ServerAvailabilityChecker>();
        services.AddSingleton<ApplicationFilePathResolver>();
        services.AddTransient<LocalBrainLogicConnector>();
        services.AddTransient<BrainTransactionProvider>();
        services.AddTransient<BrainContext, DesktopBrainContext>();
        services.AddTransient<BrainGraph>();
        services.AddTransient<IDependencyResolver, ServiceProviderDependencyResolver>();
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

    /// <summary>A new local brain, opened as BrainProvider.TryGetBrainContextAsync opens one.</summary>
    public static async Task<BrainContext> OpenNewBrainAsync(IServiceProvider services, string name)
    {
        var clientLogic = (ClientLogic)services.GetRequiredService<IClientLogic>();
        var brain = await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, name);
        var context = services.GetRequiredService<BrainContext>();
        await context.InitAsync(clientLogic.ClientId, brain!);
        return context;
    }
}
