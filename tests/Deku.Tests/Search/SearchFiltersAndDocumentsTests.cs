using Microsoft.Extensions.DependencyInjection;
using Venus.Model;
using VulcanShared.Commands;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using Xunit;

namespace Deku.Tests.Search;

public class SearchFiltersAndDocumentsTests
{
    [Fact]
    public async Task TypedKindFilter_AfterAFullIndex_FindsOnlyThoughtsOfThatKind()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var trees = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apple trees", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var tag = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apple harvest", ThoughtKind.Tag, null, false, false, false)).Thoughts[0];
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });
        // As the toolbar search converts what is typed.
        var converter = new SearchQueryConverter(() => brain.BrainGraph?.ThoughtTypeTree, () => [], () => [],
            new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()), () => DateTime.Today);

        var tags = await searcher.PerformSearchInCurrentBrainAsync(converter.ConvertDisplayQueryToInternalQuery("kind:tag"), 10, brain, null, new CancellationTokenSource());
        var withWord = await searcher.PerformSearchInCurrentBrainAsync(converter.ConvertDisplayQueryToInternalQuery("apple kind:tag"), 10, brain, null, new CancellationTokenSource());

        Assert.Equal(tag.Id, Assert.Single(tags.SearchResults).SourceId);
        Assert.Contains(withWord.SearchResults, r => r.SourceId == tag.Id);
        Assert.DoesNotContain(tags.SearchResults, r => r.SourceId == trees.Id);
    }

    [Fact]
    public async Task RangeFilters_FindNoThoughtWhoseNameStartsWithTheirRangeKeyword()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false);
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });
        var converter = new SearchQueryConverter(() => brain.BrainGraph?.ThoughtTypeTree, () => [], () => [],
            new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()), () => DateTime.Today);

        // "thoughtkind:[4 TO 4]" and "creationdate:[... TO ...]": the range's TO is no word to look for.
        var tags = await searcher.PerformSearchInCurrentBrainAsync(converter.ConvertDisplayQueryToInternalQuery("kind:tag"), 10, brain, null, new CancellationTokenSource());
        var created = await searcher.PerformSearchInCurrentBrainAsync(converter.ConvertDisplayQueryToInternalQuery("created:\"1/1/2025 1/2/2025\""), 10, brain, null, new CancellationTokenSource());

        Assert.Empty(tags.SearchResults);
        Assert.Empty(created.SearchResults);
    }

    [Fact]
    public async Task CreateDocumentPdf_IsSavedWhereTheDocumentPickerAnswers_AndReadsBack()
    {
        var app = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        // The launcher activity, as Android starts it (examples/DekuHost does the same).
        _ = new global::Deku.Platforms.Android.MainActivity();
        var name = "Orchard " + Guid.NewGuid().ToString("N")[..8];

        var saved = await app.GetRequiredService<IDekuBridge>().ExportNotesToPdfAsync(
            "<html><body><h1>Orchard</h1><p>Prune in late winter.</p></body></html>", name, new NoteExportOptions { PageSize = "A4" });

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(new Uri(saved!).LocalPath);
        Assert.Equal(name + ".pdf", Path.GetFileName(new Uri(saved!).LocalPath));
        Assert.Contains("Prune in late winter.", string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text)));
    }

    [Fact]
    public async Task LinkActionsMenu_OffersTheLinksCommands()
    {
        var app = await Deku.ShareImportAndCleanupTests.App.GetValueAsync();
        await using var scope = app.CreateAsyncScope();
        // As DekuStartup readies the command manager.
        var configuration = TestEnvironment.CreateConfiguration();
        var manager = new VulcanCommandManager(new global::Venus.Services.IconProvider(), new WelreLio.Client.ApplicationFilePathResolver(configuration,
            new WelreLio.Core.FileSystem.CoreFilePathResolver(TestEnvironment.Platform, configuration)), TestEnvironment.Platform, new KeyboardShortcutMapper());
        manager.Initialize(typeof(global::Deku.Services.Commands.MainMenu.File.ManageEndpointsCommand).Assembly);

        // As the link's "More actions" button (LinkActionsButton) asks for it.
        using var menu = manager.GetMenuData("LinkActionsMenu", scope.ServiceProvider.GetRequiredService<VulcanInteractionManager>());

        Assert.Contains("Link.Unlink", menu.Commands.Keys);
        Assert.All(menu.MenuItems, item => Assert.Contains(item.Id, menu.Commands.Keys));
    }
}
