using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using Venus.Controls.Dialogs;
using Venus.Controls.Menu;
using Xunit;

namespace Deku.Tests.Venus;

public class MenuToolbarTests
{
    private abstract class CountingCommand() : CommandBase(null)
    {
        public bool Enabled = true;
        public int Runs;
        public override bool CanExecute() => Enabled;
        protected override void Execute() => Runs++;
    }

    private sealed class SaveCommand : CountingCommand
    {
        static SaveCommand() => Ids[typeof(SaveCommand)] = "Save";
    }

    private sealed class UndoCommand : CountingCommand
    {
        static UndoCommand() => Ids[typeof(UndoCommand)] = "Undo";
    }

    private abstract class HidableCommand : CountingCommand
    {
        public bool Visible = true;
        public override bool IsVisibleForToolbar() => Visible;
    }

    private sealed class CutCommand : HidableCommand
    {
        static CutCommand() => Ids[typeof(CutCommand)] = "Cut";
    }

    private sealed class CopyCommand : HidableCommand
    {
        static CopyCommand() => Ids[typeof(CopyCommand)] = "Copy";
    }

    private sealed class PasteCommand : HidableCommand
    {
        static PasteCommand() => Ids[typeof(PasteCommand)] = "Paste";
    }

    // A button that is hidden leaves the toolbar's button references; those still shown stay in them.
    [Fact]
    public async Task HiddenButton_LeavesTheButtonReferences_AndTheShownOnesStay()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var cut = new CutCommand();
        var toolbar = context.Render<MenuToolbar>(p => p
            .Add(t => t.MenuData, new MenuData
            {
                MenuItems = [new() { Id = "Save" }, new() { Id = "Cut" }, new() { Id = "-----" }, new() { Id = "Copy" }, new() { Id = "Paste" }],
                Commands = new() { ["Save"] = new SaveCommand(), ["Cut"] = cut, ["Copy"] = new CopyCommand(), ["Paste"] = new PasteCommand() },
            }));

        cut.Visible = false;
        toolbar.Render(p => p.Add(t => t.ShowLabels, true));

        Assert.Equal(["Copy", "Paste", "Save"], toolbar.Instance._commandButtons.Values.Select(b => b.Command.Id).Order());
    }

    [Fact]
    public async Task ToolbarButton_RunsItsCommandOnlyWhileTheCommandCanExecute()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var save = new SaveCommand();
        var undo = new UndoCommand { Enabled = false };
        var clicked = new List<string>();
        var toolbar = context.Render<MenuToolbar>(p => p
            .Add(t => t.MenuData, new MenuData
            {
                MenuItems = [new() { Id = "Save" }, new() { Id = "-----" }, new() { Id = "Undo" }],
                Commands = new() { ["Save"] = save, ["Undo"] = undo },
            })
            .Add(t => t.ShowLabels, true)
            .Add(t => t.OnMenuItemClickedAsync, id => { clicked.Add(id); return Task.CompletedTask; }));
        AngleSharp.Dom.IElement Button(string label) => toolbar.FindAll("span.group").Single(b => b.TextContent.Contains(label));

        Button("Undo").Click();
        Button("Save").Click();
        save.Enabled = false; // the button is not rendered again, so it still looks enabled
        Button("Save").Click();

        Assert.Equal((1, 0), (save.Runs, undo.Runs));
        Assert.Equal(["Save"], clicked);
        Assert.Contains("opacity-20", Button("Undo").ClassName);
    }

    // A parent that re-renders when its StartVisible dialog reports showing (stopped after ten renders).
    private sealed class BoundDialogHost : ComponentBase
    {
        public int Shown;
        protected override bool ShouldRender() => Shown < 10;
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BaseDialog>(0);
            builder.AddComponentParameter(1, "StartVisible", true);
            builder.AddComponentParameter(2, "IsShowingChanged", EventCallback.Factory.Create<bool>(this, showing => Shown += showing ? 1 : 0));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, "Body")));
            builder.CloseComponent();
        }
    }

    [Fact]
    public async Task StartVisibleDialog_TellsABoundParentItIsShowingOnce()
    {
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        context.Services.AddScoped<global::Venus.Model.BackgroundOverlayEventManager>(); // as DekuServiceRegistration adds it
        var host = context.Render<BoundDialogHost>();
        host.Render();

        Assert.Equal(1, host.Instance.Shown);
    }
}
