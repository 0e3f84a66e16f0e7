using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// Controls of the brains list and the brain page, drawn with the app's services.
/// </summary>
public class ControlsTests
{
    // The brain page's stand-in for the cards view: its cards mode and detail level, the page's
    // own eviction event, which the page raises after it has handled the brain's change, and its
    // state change event.
    public class CardsPage : BrainViewTests.Recorder
    {
        public CardsViewMode Mode;
        public CardsDetailLevel DetailLevel;
        public Func<object, DataChangedEventArgs, Task>? DataEvicted;
        public EventHandler? CascadingStateChange;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "get_CardsViewMode": return Mode;
                case "get_CardsDetailLevel": return DetailLevel;
                case "get_CascadingStateChange": return CascadingStateChange;
                case "set_CascadingStateChange": CascadingStateChange = (EventHandler?)args![0]; return null;
                case "add_DataEvicted": DataEvicted += (Func<object, DataChangedEventArgs, Task>)args![0]!; return null;
            }
            return base.Invoke(method, args);
        }
    }

    private static async Task<Thought> CreateAsync(BrainContext brain, string name) =>
        (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, name, ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

    // On Deku the brains list tells a brain that is only on this device from one that is only in
    // the cloud: the status hint of a new local brain reads Local.
    [Fact]
    public async Task BrainsListRow_StatusHintOfALocalBrain_ReadsLocal()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var clientLogic = (ClientLogic)context.Services.GetRequiredService<IClientLogic>();
        var brain = (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, "Garden"))!;
        var localizer = context.Services.GetRequiredService<ILocalizer>();

        // As the brains list draws a row, with the status cell the Deku page supplies.
        var row = context.Render<BrainIconListViewControl>(p => p.Add(r => r.Brain, brain)
            .Add(r => r.BrainStatusCustomRenderFragment, b => builder => builder.AddContent(0, b.Name)));

        Assert.Equal(BrainStatus.Local, brain.BrainStatus);
        Assert.Contains(localizer["BrainPage.Local"], row.FindComponents<global::Venus.Controls.HintDecorator>().Select(h => h.Instance.Text));
        Assert.DoesNotContain(localizer["BrainPage.Remote"], row.FindComponents<global::Venus.Controls.HintDecorator>().Select(h => h.Instance.Text));
    }

    // The cards view of recently opened thoughts keeps showing them when the open one, stamped
    // as opened again, is renamed and so moves past the newest card; it does not turn into the
    // list of recently modified thoughts.
    [Fact]
    public async Task CardsViewOfOpenedThoughts_StillShowsThem_WhenTheOpenOneIsRenamed()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        var beans = await CreateAsync(brain, "Beans");
        var carrots = await CreateAsync(brain, "Carrots");
        var peppers = await CreateAsync(brain, "Peppers");
        await brain.ActivateThoughtAsync(carrots.Id);
        var onions = await CreateAsync(brain, "Onions");
        // The times the brain stamps on thoughts as they are opened.
        foreach (var opened in new[] { beans, onions, carrots })
            await brain.SetThoughtActivatedAsync(DateTime.UtcNow, opened.Id);
        var page = DispatchProxy.Create<IInteractionContext, CardsPage>();
        var cardsPage = (CardsPage)(object)page;
        (cardsPage.Brain, cardsPage.Mode) = (brain, CardsViewMode.Accessed);
        var handled = new List<Guid>();
        // As the brain page passes the brain's changes on to the cards view.
        brain.BrainGraph.DataEvicted += async (sender, e) =>
        {
            await cardsPage.DataEvicted!(sender, e);
            lock (handled) handled.AddRange(e.Evictor.Thoughts.Select(t => t.Id));
        };
        var cards = context.Render<CardsView>(p => p.AddCascadingValue(page));
        List<Guid> Shown() => cards.FindComponents<ThoughtOrLinkCard>().Select(c => ((Thought)c.Instance.Source).Id).Order().ToList();
        cards.WaitForAssertion(() => Assert.Contains(carrots.Id, Shown()));
        var shownBefore = Shown();
        Assert.DoesNotContain(peppers.Id, shownBefore);

        await brain.SetThoughtNameAsync("Purple carrots", carrots.Id);

        await TestEnvironment.WaitForAsync(() => { lock (handled) return Task.FromResult(handled.Contains(carrots.Id)); });
        cards.WaitForAssertion(() => Assert.Equal(shownBefore, Shown()));
    }

    // The cards view of recently created thoughts, switched to a detail level with a larger batch,
    // is topped up with the next created thoughts, not with the next modified ones: the first beds,
    // renamed last, are shown beside the later ones.
    [Fact]
    public async Task CardsViewOfCreatedThoughts_FillsUpWithTheNextCreated_WhenTheDetailLevelGrows()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        var beds = new List<Thought>();
        for (var i = 0; i < 25; i++)
            beds.Add(await CreateAsync(brain, "Bed " + i));
        foreach (var bed in beds.Take(5))
            await brain.SetThoughtNameAsync(bed.Name + " sown", bed.Id);
        var page = DispatchProxy.Create<IInteractionContext, CardsPage>();
        var cardsPage = (CardsPage)(object)page;
        (cardsPage.Brain, cardsPage.Mode, cardsPage.DetailLevel) = (brain, CardsViewMode.Created, CardsDetailLevel.Full);
        var cards = context.Render<CardsView>(p => p.AddCascadingValue(page));
        List<Guid> Shown() => cards.FindComponents<ThoughtOrLinkCard>().Select(c => ((Thought)c.Instance.Source).Id).ToList();
        cards.WaitForAssertion(() => Assert.Equal(20, Shown().Count));

        cardsPage.DetailLevel = CardsDetailLevel.Basic;
        await cards.InvokeAsync(() => cardsPage.CascadingStateChange!(page, EventArgs.Empty));

        cards.WaitForAssertion(() => Assert.Subset(Shown().ToHashSet(), beds.Select(b => b.Id).ToHashSet()));
    }

    // Right-clicking the links and mentions panel under a note opens the panel's own menu, not the
    // menu of the thought's properties.
    [Fact]
    public async Task LinksAndMentionsPanel_RightClicked_OpensTheLinksAndMentionsMenu()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        var page = DispatchProxy.Create<IInteractionContext, BrainViewTests.RecorderWithSettings>();
        ((BrainViewTests.Recorder)(object)page).Brain = brain;
        // The panel with the thought's mapped links only.
        (brain.BrainGraph.BrainSettings.ShowBacklinks, brain.BrainGraph.BrainSettings.ShowUnlinkedMentions) = (false, false);
        var panel = context.Render<LinksAndMentionsDisplay>(p => p.AddCascadingValue(page)
            .Add(d => d.BrainId, brain.Brain.Id).Add(d => d.ThoughtId, brain.Brain.HomeThoughtId));

        panel.Find(".mentions-section").ParentElement!.ContextMenu();

        panel.WaitForAssertion(() => Assert.NotEmpty(panel.FindComponents<LinksAndMentionsContextMenuControl>()));
        Assert.Empty(panel.FindComponents<global::VulcanShared.Controls.Menus.ThoughtPropertiesContextMenuControl>());
    }

    // The link editor hears of a change of the brain while it has no links yet (they are loaded
    // only after its first render, and none were given here): the change is no failure, and the
    // links given next still load.
    [Fact]
    public async Task LinkEditor_BrainChangedBeforeItHasLinks_IsNoFailure()
    {
        await using var context = await TestEnvironment.CreateAppContextAsync();
        var brain = await TestEnvironment.OpenNewBrainAsync(context.Services, "Garden");
        var beans = await CreateAsync(brain, "Beans");
        var link = (await brain.GetThoughtGraphAsync(beans.Id)).Data.Links.Single(l => l.ThoughtIdB == beans.Id);
        var page = DispatchProxy.Create<IInteractionContext, BrainViewTests.RecorderWithSettings>();
        var recorder = (BrainViewTests.Recorder)(object)page;
        recorder.Brain = brain;
        var editor = context.Render<LinkEditControl>(p => p.AddCascadingValue(page));
        var evicted = (Func<object, DataChangedEventArgs, Task>)recorder.Calls.First(c => c.Method == "add_DataEvicted").Args[0]!;

        await editor.InvokeAsync(() => evicted(page, new DataChangedEventArgs(Evictor.Create(brain.BrainId, Guid.Empty))));
        await editor.InvokeAsync(() => editor.Instance.SetLinkIdsAsync([link.Id]));

        Assert.Equal(1, editor.Instance.LinkCount);
    }
}
