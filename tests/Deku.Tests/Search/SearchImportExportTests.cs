using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Search;
using Xunit;

namespace Deku.Tests.Search;

public class SearchImportExportTests
{
    [Fact]
    public async Task IndexedBrain_FindsAThoughtByItsNoteText()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        // As the app's configuration has it by default: every attachment indexed, text read from files up to 50 MB.
        var configuration = services.GetRequiredService<WelreLio.Core.CoreConfiguration>();
        configuration.AttachmentIndexing = AttachmentIndexing.All;
        configuration.MaxFileSizeToExtractFrom = 50 * 1000 * 1000;
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Orchard");
        var apples = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Apple trees", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.SaveNotesAsync(apples.Id, Attachment.EntityType.Thought, "Prune in late winter before the buds swell.", false, NoteType.MarkdownText);

        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });

        var results = await searcher.PerformSearchInCurrentBrainAsync("buds", 10, brain, null, new CancellationTokenSource());
        Assert.Contains(results.SearchResults, r => r.SourceId == apples.Id);
    }
}
