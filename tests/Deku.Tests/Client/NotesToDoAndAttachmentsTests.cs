using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Client.ToDoList;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Search;
using Xunit;

namespace Deku.Tests.Client;

public class NotesToDoAndAttachmentsTests
{
    // The to-do panel after a brain's indexing: it lists the notes' open and done to-dos, and
    // each box carries the id of its line, which leads the panel's tick back to that note line.
    [Fact]
    public async Task ToDoList_ListsTheNotesToDos_AndEachBoxLeadsBackToItsNoteLine()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        // The app's defaults of WelreLio:AttachmentIndexing and WelreLio:MaxFileSizeToExtractFrom: notes are read.
        var configuration = services.GetRequiredService<CoreConfiguration>();
        (configuration.AttachmentIndexing, configuration.MaxFileSizeToExtractFrom) = (AttachmentIndexing.All, 50 * 1000 * 1000);
        var searcher = services.GetRequiredService<ISearcher>();
        await searcher.InitializeAsync(services.GetRequiredService<SearchStatusTracker>());
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        const string notes = "# Plan\n* water daily\n- Buy seeds\n+ Buy soil";
        Assert.True((await brain.SaveNotesAsync(thought.Id, Attachment.EntityType.Thought, notes, false, NoteType.MarkdownText)).IsSuccess());
        // As the brain is indexed each time it opens.
        await searcher.IndexBrainAsync(brain, brain.BrainId, _ => Task.CompletedTask, (_, _, _, _) => { }, (_, _, _, _, _) => { }, (_, _) => { });

        using var state = new ToDoListState(services.GetRequiredService<EventBus>(), searcher, configuration);
        state.Initialize(brain);
        state.EnsureQueryStarted();
        var data = state.GetInteractionData();
        for (var waited = 0; data.PendingCount + data.DoneCount < 2 && waited < 100; waited++)
        {
            await Task.Delay(100);
            data = state.GetInteractionData();
        }

        Assert.Equal((1, 1), (data.PendingCount, data.DoneCount));
        var boxIds = Regex.Matches(data.Html, "<input id=\"todo-line-num-([0-9a-f-]+)\" type=\"checkbox\"").Select(m => Guid.Parse(m.Groups[1].Value));
        var noteLines = notes.Split('\n');
        Assert.Equal(["- Buy seeds", "+ Buy soil"], boxIds.Select(id => noteLines[data.LineInfos[data.LineIdsSnapshot.IndexOf(id)].LineNum - 1]));
        Assert.Contains("<h3 id=\"todo-line-num-", data.Html);
    }

    // A note's pasted image is stored beside the notes as the note's own file: it is not one of the
    // thought's attachments, which list only what a person attaches.
    [Fact]
    public async Task NotesImage_IsStoredBesideTheNotes_AndIsNotListedAsAnAttachment()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Photos", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        const string pixel = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
        await brain.SaveNotesAsync(thought.Id, Attachment.EntityType.Thought, "Photo: ![](data:image/png;base64," + pixel + ")", false, NoteType.MarkdownText);

        await brain.ExtractBase64EmbeddedImagesFromNotesAsync(thought.Id);

        var stored = (await brain.GetMarkdownForNotesAsync(thought.Id, Attachment.EntityType.Thought)).markdown;
        Assert.Matches(@"^Photo: !\[\]\(\.data/md-images/[0-9a-f-]+\.png\)$", stored);
        Assert.Contains((await brain.GetTopLevelAttachmentsAsync(thought.Id, Attachment.EntityType.Thought, true)).Item!, a => a.Type == AttachmentType.MarkdownImage);
        Assert.Empty(await brain.GetAttachmentsForDisplayAsync(thought.Id, Attachment.EntityType.Thought));
    }
}
