using Lucene.Net.Documents;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Search;
using Xunit;

namespace Deku.Tests.Search;

public class LuceneSearchTests
{
    [Fact]
    public async Task IndexedBrain_FindsAThoughtByName()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var home = brain.Brain.HomeThoughtId;
        var garden = (await brain.CreateThoughtAsync(home, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        var tomatoes = (await brain.CreateThoughtAsync(home, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];

        string? incomplete = null;
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, error) => incomplete = error);
        Assert.Null(incomplete);

        var results = await searcher.PerformSearchInCurrentBrainAsync("tomatoes", 10, brain, null, new CancellationTokenSource());
        Assert.Equal(tomatoes.Id, results.SearchResults[0].SourceId);
        Assert.DoesNotContain(results.SearchResults, r => r.SourceId == garden.Id);
        Assert.NotEmpty(Directory.EnumerateFiles(services.GetRequiredService<WelreLio.Core.CoreConfiguration>().SearchIndexDirectory));
    }

    [Fact]
    public async Task CompletedIndex_ReportsTheThoughtsAndLinksItIndexed()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apple trees", ThoughtKind.Normal, null, false, false, false);
        await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Pear trees", ThoughtKind.Normal, null, false, false, false);

        int[]? reported = null;
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, events, thoughts, links) => reported = [events, thoughts, links], (_, _, _, _, _) => { }, (_, _) => { });

        // Events, thoughts, links: at least the home thought and its two children, and the two
        // links that join them.
        Assert.NotNull(reported);
        Assert.True(reported[1] >= 3 && reported[2] >= 2, "Reported " + string.Join(", ", reported));
    }

    // As the thought selector looks up thoughts by name: a query of excluded words only lists the
    // thoughts without them.
    [Fact]
    public async Task ThoughtNameSearchOfOnlyExcludedWords_FindsTheThoughtsWithoutThem()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        foreach (var name in new[] { "Tomatoes", "Beans", "Peas" })
            await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false);
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });

        var withoutTomatoes = (await brain.SearchForThoughtsAsync("-tomatoes", false, 20)).Select(t => t.Name).ToList();
        var withoutEither = (await brain.SearchForThoughtsAsync("-tomatoes -beans", false, 20)).Select(t => t.Name).ToList();

        Assert.Contains("Peas", withoutTomatoes);
        Assert.DoesNotContain("Tomatoes", withoutTomatoes);
        Assert.Contains("Peas", withoutEither);
        Assert.DoesNotContain("Tomatoes", withoutEither);
        Assert.DoesNotContain("Beans", withoutEither);
    }

    // As the search box at the top searches the current brain: a query of excluded words only
    // lists, in every stage, the thoughts without them.
    [Fact]
    public async Task SearchOfOnlyExcludedWords_ListsTheThoughtsWithoutThem()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        foreach (var name in new[] { "Roses", "Tulips" })
            await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false);
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });

        async Task<List<string>> SearchAsync(string query) =>
            (await searcher.PerformSearchInCurrentBrainAsync(query, 1000, brain, _ => { }, new CancellationTokenSource(), SearchMode.Default, null, null))
                .SearchResults.Select(r => r.Source).OfType<Thought>().Select(t => t.Name).ToList();
        var withoutRoses = await SearchAsync("-roses");
        var withoutEither = await SearchAsync("-roses -tulips");

        Assert.Contains("Garden", withoutRoses);
        Assert.Contains("Tulips", withoutRoses);
        Assert.DoesNotContain("Roses", withoutRoses);
        Assert.Contains("Garden", withoutEither);
        Assert.DoesNotContain("Roses", withoutEither);
        Assert.DoesNotContain("Tulips", withoutEither);
    }

    [Fact]
    public void Hits_AreOrderedExactNameFirst_ThenNameStart_WordStart_AndContaining()
    {
        var names = new[] { "Seed potato", "Potatoes", "Sweetpotato", "Potato", "Potato Salad" };
        var documents = names.Select(n => new Document { new StringField("name", n, Field.Store.YES) }).ToList();

        documents.Sort(new DocumentsComparer("potato*"));

        Assert.Equal(new[] { "Potato", "Potatoes", "Potato Salad", "Seed potato", "Sweetpotato" }, documents.Select(d => d.Get("name")));
    }
}
