using VulcanShared.Commands;
using VulcanShared.Controls;
using WelreLio.Core;
using WelreLio.Client;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// Jobs of the brain view tried through the app's own code: custom order, undo of links,
/// thought icons, the toolbar and menu definitions the brain page reads.
/// </summary>
public class BrainViewJobsTests
{
    private static async Task<Thought> CreateAsync(BrainContext brain, Guid from, LinkRelation relation, string name) =>
        (await brain.CreateThoughtAsync(from, relation, name, ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

    [Fact]
    public async Task ReorderedChildren_KeepTheirOrder_WhenAnotherThoughtIsCreated_AndADraggedOneLandsWhereDropped()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Order");
        var home = brain.Brain.HomeThoughtId;
        var beans = await CreateAsync(brain, home, LinkRelation.Child, "Beans");
        var carrots = await CreateAsync(brain, home, LinkRelation.Child, "Carrots");
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        await brain.ActivateThoughtAsync(home);
        // As the brain page makes it: once the page is laid out, graphs are asked for without siblings.
        var navState = new NavState(brain, new TabState(), BrainViewTests_Fake<IActivityLogger>(brain), Guid.NewGuid(), () => false);
        var plex = new PlexControl { InteractionContext = BrainViewTests_Fake<IInteractionContext>(brain, navState) };
        var shown = async () =>
        {
            await navState.ActivateThoughtAsync(home);
            return navState.ShadowPlexNode!.nodes[home.ToString()].children.Select(Guid.Parse).ToList();
        };
        await shown();
        Assert.True(await plex.OnThoughtDroppedInZone(tomatoes.Id, "child", "child", 0));
        Assert.Equal([tomatoes.Id, beans.Id, carrots.Id], await shown());

        var peppers = await CreateAsync(brain, home, LinkRelation.Child, "Peppers");
        // Another part of the page reads the changed thought first; the plex then finds it cached.
        await brain.GetThoughtGraphAsync(home);
        Assert.Equal([tomatoes.Id, beans.Id, carrots.Id], (await shown()).Where(id => id != peppers.Id));

        // Beans dropped above Peppers: the drop index counts in the shown order, not by name.
        Assert.True(await plex.OnThoughtDroppedInZone(beans.Id, "child", "child", 3));
        Assert.Equal([tomatoes.Id, carrots.Id, beans.Id, peppers.Id], await shown());
    }

    [Fact]
    public async Task ClickingAnEntryOfTheRedoMenu_RedoesTheStep_AndTellsTheMenu()
    {
        await Core.LocalizationTests.Initialized;
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Redo");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        await brain.UndoRedoShiftAsync(-1);
        var clicked = new List<string>();

        // As the main menu builds its redo list: the callback closes the menu.
        var items = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(brain,
            new CoreConfigurationLocalizer(TestEnvironment.CreateConfiguration()), false, clicked.Add);
        await Assert.Single(items).HandleClickAsync(new Microsoft.AspNetCore.Components.Web.MouseEventArgs());

        Assert.Single(clicked);
        Assert.Equal([tomatoes.Id], (await brain.GetThoughtGraphAsync(home)).Data.Children.Select(t => t.Id));
    }

    private static T BrainViewTests_Fake<T>(BrainContext brain, NavState? navState = null)
    {
        var proxy = System.Reflection.DispatchProxy.Create<T, BrainViewTests.Recorder>();
        ((BrainViewTests.Recorder)(object)proxy!).Brain = brain;
        ((BrainViewTests.Recorder)(object)proxy!).NavState = navState;
        return proxy;
    }
}
