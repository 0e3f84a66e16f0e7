using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Venus;
using Venus.Controls.Menu;
using WelreLio.Core;
using WelreLio.Sys;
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

    [Fact]
    public async Task ToolbarButton_RunsItsCommandOnlyWhileTheCommandCanExecute()
    {
        await Core.LocalizationTests.Initialized;
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        global::Venus.Startup.ConfigureServices(new ConfigurationBuilder().Build(), context.Services);
        context.Services.AddSingleton<ILocalizer>(new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()));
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
}
