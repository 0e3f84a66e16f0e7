using Keza;
using Keza.Model;
using WelreLio.Client.Model;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Venus;

/// <summary>
/// The notes editor (venus-editor.js) writes Keza's notes markdown; these notes are as it writes
/// them for a note with each kind of content.
/// </summary>
public class NotesMarkdownTests
{
    const string EditorNote =
        "# Plan\n" +
        "Some **bold** and *italic* text\n" +
        "* one\n" +
        "- open task\n" +
        "+ done task\n" +
        "1. first\n" +
        "|a|b|\n" +
        "|c|d|\n" +
        "```\n" +
        "let x = 1\n" +
        "```\n" +
        "---\n" +
        "See [site](https://example.com) and [[Garden]] and $$x^2$$";

    [Fact]
    public async Task NoteAsTheEditorWritesIt_IsStoredUnchanged_AndKezaReadsEachLineAsMeant()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Notes");
        var thought = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

        Assert.True((await brain.SaveNotesAsync(thought.Id, Attachment.EntityType.Thought, EditorNote, false, NoteType.MarkdownText)).IsSuccess());
        var stored = (await brain.GetMarkdownForNotesAsync(thought.Id, Attachment.EntityType.Thought)).markdown;
        Assert.Equal(EditorNote, stored);

        var lines = stored.Split('\n');
        ParagraphType TypeOf(int line) => MarkdownParseUtilities.GetParagraphType(lines[line], false, out _, out _, out _, out _);
        Assert.Equal(ParagraphType.H1, TypeOf(0));
        Assert.Equal(ParagraphType.BulletUnordered, TypeOf(2));
        Assert.Equal(ParagraphType.BulletTodo, TypeOf(3));
        Assert.Equal(ParagraphType.BulletDone, TypeOf(4));
        Assert.Equal(ParagraphType.BulletOrdered, TypeOf(5));
        Assert.True(MarkdownParseUtilities.IsPartOfTable(lines[6], out var columns) && columns == 4);
        Assert.True(MarkdownParseUtilities.IsCodeRegionBorder(lines[8]) && MarkdownParseUtilities.IsCodeRegionBorder(lines[10]));
        Assert.True(lines[11].IsHorizontalRule());
        Assert.Equal("Some bold and italic text", KezaUtilities.ConvertMarkdownToText(lines[1]));
        Assert.Equal("See site and Garden and x^2", KezaUtilities.ConvertMarkdownToText(lines[12], ignoreBrainLinks: true));
    }
}
