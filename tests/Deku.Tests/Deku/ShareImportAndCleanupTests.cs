using System.Net;
using System.Net.Sockets;
using DekuCommon;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.VisualStudio.Threading;
using Vulcan.Model;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Search.Lucene;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.Deku;

[Collection(nameof(ShareImportAndCleanupTests))]
public class ShareImportAndCleanupTests
{
    /// <summary>
    /// The app as MauiProgram builds it on the device stand-in (behind the beta expiry, where
    /// Startup stops after search), its client readied as DekuStartup readies it, with its data in
    /// a new temporary directory. One app per test run, as MauiProgram and the stand-in are.
    /// </summary>
    internal static readonly AsyncLazy<IServiceProvider> App = new(async () =>
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("deku-app-").FullName);
        global::Deku.DeviceStandIn.DeviceStandIn.Install();
        var app = await MainThread.InvokeOnMainThreadAsync(MauiProgram.CreateMauiApp);
        await Core.LocalizationTests.Initialized;
        var clientLogic = app.Services.GetRequiredService<IClientLogic>();
        await clientLogic.VerifyEndpointsAsync();
        await clientLogic.RefreshAccountsAsync();
        await clientLogic.RefreshClientBrainsAsync();
        return app.Services;
    }, null);

    [Fact]
    public async Task SharedWebAddressAndText_WaitForASignIn_ThenLandInTheUsersBrainBox()
    {
        var services = await App.GetValueAsync();
        var processor = services.GetRequiredService<ShareExtensionProcessor>();
        var shared = new SharedDataSet();
        shared.AddSharedData(new SharedData { Name = "Tomato guide", Url = "https://garden.example/tomatoes", Timestamp = DateTime.UtcNow });
        shared.AddSharedData(new SharedData { Url = "Sow the beans in May", Timestamp = DateTime.UtcNow.AddSeconds(1) });

        Assert.False(await processor.ProcessAsync(shared));

        // A new user signs in, as DekuUserManager and the login page store and load the account.
        var clientLogic = services.GetRequiredService<IClientLogic>();
        var account = new FullAccountInfo { UserId = Guid.NewGuid(), EmailAddress = "ann@example.org", Username = "ann", FirstName = "Ann", LastName = "Lee" };
        await clientLogic.ProcessAuthenticationResponseAsync(new AuthenticationResponse { AccountInfo = account }, (await clientLogic.GetEndpointsAsync())[0].Id, "");
        services.GetRequiredService<VulcanClientInfo>().CreateAccountFromFullInfo(account, true);

        Assert.True(await processor.ProcessAsync(shared));
        using var metaBrain = await services.GetRequiredService<MetaBrainManager>().GetMetaBrainContextAsync(account.UserId);
        var items = await MetaBrainManager.RetrieveAttachmentsAsync(metaBrain, account.UserId);
        Assert.Contains(items, a => a.Type == AttachmentType.ExternalUrl && a.Location == "https://garden.example/tomatoes" && a.Name == "Tomato guide");
        var text = Assert.Single(items, a => a.Type == AttachmentType.InternalFile);
        Assert.Equal("Sow the beans in May", await File.ReadAllTextAsync(metaBrain.Brain.BrainFilePathResolver.ResolveFullAttachmentLocation(text)));
    }

    [Fact]
    public async Task AttachedWebAddress_GetsItsPagesTitle_FromTheQueuedDownloader()
    {
        var services = await App.GetValueAsync();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var page = new HttpListener { Prefixes = { address } };
        page.Start();
        _ = Task.Run(async () =>
        {
            while (page.IsListening)
            {
                var context = await page.GetContextAsync();
                await context.Response.OutputStream.WriteAsync("<html><head><title>Growing tomatoes</title></head></html>"u8.ToArray());
                context.Response.Close();
            }
        });
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Reading", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];

        var url = address + "tomatoes";
        var attached = await brain.AttachPathsToExistingEntityAsync(thought, BrainContext.GetAttachmentsDispositionDictionary(AttachmentDisposition.External, url),
            AttachmentConflictResolution.KeepBoth, false, false, url);

        Assert.True(attached.IsSuccess());
        await TestEnvironment.WaitForAsync(async () => (await brain.GetThoughtAsync(thought.Id, false)).Thought.Name == "Growing tomatoes");
        Assert.Equal("Growing tomatoes", (await brain.GetAttachmentsByLocationAsync(AttachmentType.ExternalUrl, url)).Item.Single().Name);
    }

    [Fact]
    public async Task TextOutline_ImportsIntoTheOpenBrain_UnderItsActiveThought()
    {
        var services = await App.GetValueAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Kitchen");
        await brain.ActivateThoughtAsync(brain.Brain.HomeThoughtId);
        var path = Path.Combine(Directory.CreateTempSubdirectory("deku-outline-").FullName, "plan.txt");
        await File.WriteAllTextAsync(path, "Garden\n\tTomatoes\n\tBeans\n");

        services.GetRequiredService<Importer>().QueueImports(services.GetRequiredService<VulcanClientInfo>().ClientId, Account.LOCAL_USER_ID,
            ImportType.TextFile, null, brain, [path], services.GetRequiredService<ILocalizerSingleton>());

        await TestEnvironment.WaitForAsync(async () => (await brain.GetThoughtGraphAsync(brain.Brain.HomeThoughtId)).Data.Children.Any(t => t.Name == "Garden"));
        var garden = (await brain.GetThoughtGraphAsync(brain.Brain.HomeThoughtId)).Data.Children.Single(t => t.Name == "Garden");
        Assert.Equal(["Beans", "Tomatoes"], (await brain.GetThoughtGraphAsync(garden.Id)).Data.Children.Select(t => t.Name).Order());
    }

    // The window that started the import has closed (its client is no longer known) when the
    // import fails: the uploaded file is still deleted.
    [Fact]
    public async Task FailedImport_OfAClosedWindow_StillDeletesTheUploadedFile()
    {
        var services = await App.GetValueAsync();
        var path = Path.Combine(Directory.CreateTempSubdirectory("deku-upload-").FullName, "Garden.brz");
        await File.WriteAllTextAsync(path, "not an archive");

        services.GetRequiredService<Importer>().QueueImports(Guid.NewGuid(), Account.LOCAL_USER_ID, ImportType.BrainArchive, null, null, [path],
            services.GetRequiredService<ILocalizerSingleton>());

        await TestEnvironment.WaitForAsync(() => Task.FromResult(!File.Exists(path)));
    }

    [Fact]
    public async Task ClosingABrain_EmptiesItsTrashFolder()
    {
        var services = await App.GetValueAsync();
        var brain = await TestEnvironment.OpenNewBrainAsync(services, "Attic");
        var trash = services.GetRequiredService<CoreFilePathResolver>().ResolveBrainTrashDirectory(brain.BrainId);
        Directory.CreateDirectory(Path.Combine(trash, "Old notes"));
        await File.WriteAllTextAsync(Path.Combine(trash, "Old notes", "notes.md"), "draft");

        brain.Dispose();

        await TestEnvironment.WaitForAsync(() => Task.FromResult(!Directory.Exists(trash)));
    }

    [Fact]
    public async Task LaterPageOfAReport_ReadsTheSortedIdsKeptUnderItsReportId()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Fruit");
        foreach (var name in new[] { "Cherry", "Apple", "Banana" })
            await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false);
        var reportId = Guid.NewGuid();

        var firstPage = await brain.GetThoughtsByFilterAsync(reportId, [], [], [], DateTime.MinValue, DateTime.MinValue, ReportTimeFilterType.None,
            1, ReportSortOrder.Name, ReportThoughtAccessType.All, "");
        var laterPage = await brain.GetThoughtListRangeAsync(reportId, 1, 10);

        Assert.Equal(4, firstPage.Total);
        Assert.Equal("Apple", (await brain.GetThoughtAsync(firstPage.Thoughts.Single(), false)).Thought.Name);
        Assert.Equal(["Banana", "Cherry", "Fruit"], laterPage.Thoughts.Select(t => t.Name));
    }

    [Fact]
    public async Task ResumedIndexing_RemovesTheDocumentsOfAThoughtDeletedMeanwhile()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var garden = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var tomatoes = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        Task IndexAsync() => searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });
        int DocumentsOfTomatoes()
        {
            using var reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(services.GetRequiredService<WelreLio.Core.CoreConfiguration>().SearchIndexDirectory));
            var index = new IndexSearcher(reader);
            return index.Search(new MatchAllDocsQuery(), reader.MaxDoc).ScoreDocs.Count(hit => index.Doc(hit.Doc).Get(LuceneSearcher.IdField).EndsWith(tomatoes.Id.ToString()));
        }
        await IndexAsync();
        await brain.DeleteThoughtAsync(tomatoes.Id);
        Assert.NotEqual(0, DocumentsOfTomatoes());

        // An indexing run that stopped after Garden resumes from there.
        await services.GetRequiredService<IClientLogic>().SetPendingBrainIndexStateAsync(brain.BrainId, brain.Brain.UserId,
            new PendingBrainIndexState { LastIndexedThoughtId = garden.Id }.ToJson());
        await IndexAsync();

        Assert.Equal(0, DocumentsOfTomatoes());
    }
}
