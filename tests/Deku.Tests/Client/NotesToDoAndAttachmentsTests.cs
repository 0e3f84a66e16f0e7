using System.Reflection;
using System.Text.RegularExpressions;
using Bunit;
using Deku.Tests.VulcanShared;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Venus.Controls;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Pages.BrainView;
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

    // A note being edited is never replaced by a failed read, and its own save does not make it read
    // itself again: evictions of the note while its file is held by a writer (the blob store writes
    // with FileShare.None), its own save's and one from elsewhere, leave the typed text in the editor,
    // and the next save stores all of it.
    [Fact]
    public async Task NoteBeingEdited_KeepsWhatWasTyped_WhenItsNotesAreEvictedWhileTheFileIsBeingWritten()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Herbs", ThoughtKind.Normal, null, false, false, false)).Thoughts[0];
        await brain.SaveNotesAsync(thought.Id, Attachment.EntityType.Thought, "First part.", false, NoteType.MarkdownText);
        var evictorIds = new List<Guid>();
        // As AttachmentsAndNoteSection hears of each change and passes its evictor on.
        brain.BrainGraph.DataEvicted += (_, e) => { evictorIds.Add(e.Evictor.Id); return Task.CompletedTask; };
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        context.Services.AddFallbackServiceProvider(services);
        var page = DispatchProxy.Create<IInteractionContext, BrainViewTests.Recorder>();
        ((BrainViewTests.Recorder)(object)page).Brain = brain;
        var entity = new ContentEntityContext(thought, thought.Name, null, null, Guid.Empty, [], null, Guid.Empty, null, [], true);
        var note = context.Render<NoteEditControl>(p => p.AddCascadingValue(page).Add(c => c.EntityContext, entity).Add(c => c.IsEditing, true));
        var editor = note.FindComponent<NotesEditor>();
        editor.WaitForAssertion(() => Assert.Equal("First part.", editor.Instance.Markdown));
        var file = Directory.GetFiles(services.GetRequiredService<CoreConfiguration>().BrainDataDirectory!, "Notes.md", SearchOption.AllDirectories)
            .Single(f => f.Contains(thought.Id.ToString()));

        await note.InvokeAsync(() => editor.Instance.OnContentChanged("First part. Second part."));
        await note.InvokeAsync(note.Instance.SaveIfDirtyAsync);
        using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            foreach (var evictorId in new[] { evictorIds.Last(), Guid.NewGuid() })
                await note.InvokeAsync(() => note.Instance.SetParametersAsync(ParameterView.FromDictionary(new Dictionary<string, object?> { ["EvictorId"] = evictorId })));
            Assert.Equal("First part. Second part.", editor.Instance.Markdown);
        }
        await note.InvokeAsync(() => editor.Instance.OnContentChanged("First part. Second part. Third part."));
        await note.InvokeAsync(note.Instance.SaveIfDirtyAsync);

        Assert.Equal("First part. Second part. Third part.", await File.ReadAllTextAsync(file));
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
