using Bunit;
using Venus.Controls.Toolbar;
using Venus.Services;
using Xunit;

namespace Deku.Tests.Venus;

public class NotesEditorToolbarTests
{
    // The notes toolbar, connected to an editor's bus as NotesEditor.SetToolbar connects it: its
    // paragraph style menu (ParagraphStyleDialog) and its Insert and copy menus reach the editor.
    [Fact]
    public async Task ToolbarMenus_SendTheChosenStyleAndCommandsToTheEditorsBus()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var bus = new NotesEditorEventBus();
        var styles = new List<string>();
        var commands = new List<string>();
        bus.OnParagraphStyleChangeRequested += style => { styles.Add(style); return Task.CompletedTask; };
        bus.OnExecuteCommandRequested += id => { commands.Add(id); return Task.CompletedTask; };
        var toolbar = context.Render<VenusEditorToolbar>();
        await toolbar.InvokeAsync(() => toolbar.Instance.Connect(bus));

        toolbar.Find("#ParagraphStyle").Click();
        toolbar.FindAll("[role=menuitem]").Single(item => item.TextContent.Trim() == "Heading 2").Click();
        toolbar.Find("[id='VenusEditor.Insert']").Click();
        toolbar.FindAll("[role=menuitem]").Single(item => item.TextContent == "Insert Table").Click();
        toolbar.Find("[id='VenusEditor.Copy']").Click();
        toolbar.FindAll("[role=menuitem]").Single(item => item.TextContent == "Copy as Markdown").Click();

        Assert.Equal(["heading2"], styles);
        Assert.Equal(["Notes.InsertTable", "Notes.CopyAsMarkdown"], commands);
        Assert.Empty(toolbar.FindAll("[role=menu]"));
    }
}
