using System.Reflection;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Client.Model.ActivityLogging;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using Xunit;

namespace Deku.Tests.VulcanShared;

/// <summary>
/// The brain view: the graph the plex draws (NavState's zones and zone ranges) and the thought
/// jobs the plex's script starts through PlexControl's callbacks.
/// </summary>
public class BrainViewTests
{
    // Stands in for the page (BrainPage) and the activity log: answers the brain, records calls.
    public class Recorder : DispatchProxy
    {
        public BrainContext Brain = null!;
        public NavState? NavState;
        public List<(string Method, object?[] Args)> Calls = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == "get_BrainContext") return Brain;
            if (method.Name == "get_NavState") return NavState;
            Calls.Add((method.Name, args ?? []));
            var type = method.ReturnType;
            return type == typeof(Task) ? Task.CompletedTask : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    // The page's stand-in that also answers the brain's settings, for controls drawn in its colours.
    public class RecorderWithSettings : Recorder
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_BrainSettings" ? Brain.BrainGraph.BrainSettings : base.Invoke(method, args);
    }

    private static T Fake<T>(BrainContext brain, out Recorder recorder)
    {
        var proxy = DispatchProxy.Create<T, Recorder>();
        recorder = (Recorder)(object)proxy!;
        recorder.Brain = brain;
        return proxy;
    }

    private static async Task<Thought> CreateAsync(BrainContext brain, Guid from, LinkRelation relation, string name) =>
        (await brain.CreateThoughtAsync(from, relation, name, ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

    private static async Task<List<Guid>> ParentsOfAsync(BrainContext brain, Guid id) =>
        (await brain.GetThoughtGraphAsync(id)).Data.Parents.Select(t => t.Id).ToList();

    // The app's services for a brain tab's page. As MauiProgram: the widget provider, the templates,
    // the reminders dialog and the app rating service; no window: the native shell's calls (system
    // bars) answer and do nothing.
    private static Task<BunitContext> CreateBrainPageContextAsync() => TestEnvironment.CreateAppContextAsync(services =>
    {
        services.AddSingleton<IDekuWidgetProvider, global::Deku.Services.DekuWidgetProvider>();
        services.AddSingleton<IFileTypeAccessor, DefaultFileTypeAccessor>();
        services.AddSingleton<TemplateService>();
        services.AddSingleton<global::Deku.Services.RemindersDialogService>();
        services.AddSingleton(sp => new AppRatingService(sp.GetRequiredService<WelreLio.Core.CoreConfiguration>()));
        services.AddSingleton(Fake<IDekuBridge>(null!, out _));
    });

    // The page of a brain tab, showing a new brain.
    private static async Task<(IRenderedComponent<BrainPage> Page, ClientLogic ClientLogic)> RenderBrainPageAsync(BunitContext context, string brainName)
    {
        var clientLogic = (ClientLogic)context.Services.GetRequiredService<IClientLogic>();
        var brain = (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, brainName))!;
        var page = context.Render<BrainPage>(p => p.Add(x => x.BrainIdString, brain.Id.ToString()).AddCascadingValue(new MainLayout()));
        page.WaitForAssertion(() => Assert.NotNull(page.Instance.BrainContext?.ActiveThought), TimeSpan.FromSeconds(20));
        return (page, clientLogic);
    }

    [Fact]
    public async Task PageOpenedForAnEventWhoseLinkWasDeleted_ShowsTheBrain()
    {
        await using var context = await CreateBrainPageContextAsync();
        var (page, _) = await RenderBrainPageAsync(context, "Garden");
        var brain = page.Instance.BrainContext!;
        var home = brain.Brain.HomeThoughtId;
        var roses = await CreateAsync(brain, home, LinkRelation.Child, "Roses");
        var link = (await brain.GetThoughtGraphAsync(roses.Id)).Data.Links.Single(l => l.ThoughtIdB == roses.Id);
        var calendarEvent = CalendarEvent.CreateNew(Guid.NewGuid(), brain.BrainId);
        (calendarEvent.Summary, calendarEvent.SourceId, calendarEvent.SourceType) = ("Water the roses", link.Id, CalendarEvent.EntityType.Link);
        (calendarEvent.LocalStartDateTime, calendarEvent.LocalEndDateTime) = (DateTime.Today.AddHours(9), DateTime.Today.AddHours(10));
        await brain.CreateCalendarEventAsync(calendarEvent);
        await brain.DeleteLinkAsync(link.Id);

        page.Render(p => p.Add(x => x.EventIdString, calendarEvent.Id.ToString()));

        page.WaitForAssertion(() => Assert.Equal(home, page.Instance.BrainContext?.ActiveThoughtId), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task NavPlacedBelowAndNotYetSaved_StaysBelow_WhenTheKeyboardAsksTheContentToFit()
    {
        await using var context = await CreateBrainPageContextAsync();
        var (page, _) = await RenderBrainPageAsync(context, "Garden");
        context.Services.GetRequiredService<global::Venus.VenusSession>().OnResize(1280, 900);
        var plexSize = page.Instance.BrainSettings.PlexPlexSize;

        await page.InvokeAsync(async () =>
        {
            var saving = page.Instance.SetBrainSettingAsync(WelreLio.Core.Model.BrainSettingKey.Plex_Location, NavLocation.Bottom.ToString());
            await page.Instance.EnsureContentAreaFitsKeyboardAsync(30);
            Assert.Equal(NavLocation.Bottom, page.Instance.NavLocation);
            await saving;
        });

        Assert.Equal(plexSize, page.Instance.BrainSettings.PlexPlexSize);
    }

    [Fact]
    public async Task PrivateThoughtsHiddenWhileAPrivateThoughtIsFocused_StayHiddenWhenTheTabIsOpenedAgain()
    {
        await using var context = await CreateBrainPageContextAsync();
        var (page, _) = await RenderBrainPageAsync(context, "Garden");
        var brain = page.Instance.BrainContext!;
        var diary = await CreateAsync(brain, brain.Brain.HomeThoughtId, LinkRelation.Child, "Diary");
        await brain.SetThoughtAcTypeAsync([diary.Id], (int)ACType.Private);
        // Focused as the tab's focus parameter does it, which each refresh of the page (its own
        // setup may still be running) applies again after activating the page's thought.
        page.Render(p => p.Add(x => x.FocusedIdString, diary.Id.ToString()));
        page.WaitForAssertion(() => Assert.Equal(diary.Id, page.Instance.NavState?.FocusedItem?.Id), TimeSpan.FromSeconds(20));

        await page.InvokeAsync(() => brain.SetHidePrivateThoughtsAsync(true));
        // The page answers the change by showing the brain's active thought.
        var navigation = context.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        page.WaitForAssertion(() => Assert.Contains(brain.BrainId.ToString(), navigation.Uri), TimeSpan.FromSeconds(20));
        // The tab closed and opened again (as at the app's next start): a new page with the tab's state.
        await context.DisposeComponentsAsync();
        var reopened = context.Render<BrainPage>(p => p.Add(x => x.BrainIdString, brain.BrainId.ToString()).AddCascadingValue(new MainLayout()));

        reopened.WaitForAssertion(() => Assert.NotNull(reopened.Instance.BrainContext?.ActiveThought), TimeSpan.FromSeconds(20));
        Assert.True(reopened.Instance.BrainContext!.ShouldHidePrivateThoughts);
    }

    [Fact]
    public async Task PlexGraph_PutsParentsChildrenJumpsAndSiblingsInTheirZones_AndTheReportedRangesLimitWhatIsShown()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Plex");
        var home = brain.Brain.HomeThoughtId;
        var garden = await CreateAsync(brain, home, LinkRelation.Parent, "Garden");
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        var peppers = await CreateAsync(brain, home, LinkRelation.Child, "Peppers");
        var kitchen = await CreateAsync(brain, home, LinkRelation.Jump, "Kitchen");
        var roses = await CreateAsync(brain, garden.Id, LinkRelation.Child, "Roses");
        var navState = new NavState(brain, new TabState(), Fake<IActivityLogger>(brain, out _), Guid.NewGuid());

        await navState.ActivateThoughtAsync(home);

        var node = navState.ShadowPlexNode!;
        var root = node.nodes[home.ToString()];
        Assert.Equal(home.ToString(), node.rootId);
        Assert.Equal([garden.Id.ToString()], root.parents);
        Assert.Equal(new[] { peppers.Id, tomatoes.Id }.Select(i => i.ToString()).Order(), root.children.Order());
        Assert.Equal([kitchen.Id.ToString()], root.jumps);
        Assert.Equal([roses.Id.ToString()], root.siblings);
        // Every other thought of the graph has its (empty) entry, so each id the plex meets resolves.
        Assert.All(root.parents.Concat(root.children).Concat(root.jumps).Concat(root.siblings), id => Assert.True(node.nodes.ContainsKey(id)));
        Assert.Equal(6, navState.VisibleThoughts.Count);

        // The plex reports it has room for one child only: the second child leaves the deck.
        var shown = navState.GetZoneRanges(navState.Graph!);
        shown.Children = new Range(0, 1);
        navState.SetZoneRangesAndRecomputeVisibleThoughts(shown, false, 1);

        var firstChild = navState.Graph!.Children[0].Id;
        Assert.Contains(navState.VisibleThoughts, t => t.Id == firstChild);
        Assert.DoesNotContain(navState.VisibleThoughts, t => t.Id == navState.Graph.Children[1].Id);
        Assert.Equal(5, navState.VisibleThoughts.Count);

        // Ranges reported for another thought than the active one change nothing.
        var stale = ZoneRanges.Empty(kitchen.Id);
        navState.SetZoneRangesAndRecomputeVisibleThoughts(stale, false, 2);
        Assert.Equal(5, navState.VisibleThoughts.Count);
    }

    [Fact]
    public async Task SiblingCreatedOrLinked_IsAChildOfTheThoughtsParents()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Siblings");
        var home = brain.Brain.HomeThoughtId;
        var garden = await CreateAsync(brain, home, LinkRelation.Parent, "Garden");
        var shed = await CreateAsync(brain, home, LinkRelation.Parent, "Shed");

        var roses = await CreateAsync(brain, home, LinkRelation.Sibling, "Roses");
        var tools = await CreateAsync(brain, garden.Id, LinkRelation.Jump, "Tools");
        await brain.CreateOrModifyLinkAsync(home, tools.Id, LinkRelation.Sibling);

        Assert.Equal(new[] { garden.Id, shed.Id }.Order(), (await ParentsOfAsync(brain, roses.Id)).Order());
        var siblings = (await brain.GetThoughtGraphAsync(home)).Data.Siblings.Select(t => t.Id).ToList();
        Assert.Equal(new[] { roses.Id, tools.Id }.Order(), siblings.Order());
        Assert.Empty((await brain.GetThoughtGraphAsync(home)).Data.Jumps);
    }

    [Fact]
    public async Task SiblingsThroughAParentMadeOrLinkedAtTheParentGate_ShowFromEachSide_FromTheStoreAndTheCache()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Hobbies");
        var workshop = await CreateAsync(brain, Guid.Empty, LinkRelation.NoValue, "Workshop");
        var hobbies = await CreateAsync(brain, workshop.Id, LinkRelation.Parent, "Hobbies");
        var studio = await CreateAsync(brain, workshop.Id, LinkRelation.Sibling, "Studio");
        var kiln = await CreateAsync(brain, Guid.Empty, LinkRelation.NoValue, "Kiln");
        await brain.CreateOrModifyLinkAsync(kiln.Id, hobbies.Id, LinkRelation.Parent);

        // Read from the store, then again from the cache the first reads filled.
        await services.GetRequiredService<BrainDataManager>().FlushBrainGraphAsync(brain.Brain!);
        Guid[] all = [workshop.Id, studio.Id, kiln.Id];
        foreach (var thought in all.Concat(all))
            Assert.Equal(all.Where(t => t != thought).Order(), (await brain.GetThoughtGraphAsync(thought)).Data.Siblings.Select(t => t.Id).Order());
    }

    [Fact]
    public async Task GraphOfTheActiveThought_AfterANeighbourChanged_StillHoldsTheNeighbour()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Cache");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        var compost = await CreateAsync(brain, home, LinkRelation.Jump, "Compost");
        Assert.Single((await brain.GetThoughtGraphAsync(home)).Data.Children);

        // Linking two of its neighbours changes both of them, not the active thought.
        await brain.CreateOrModifyLinkAsync(tomatoes.Id, compost.Id, LinkRelation.Child);

        var graph = (await brain.GetThoughtGraphAsync(home)).Data;
        Assert.Equal([tomatoes.Id], graph.Children.Select(t => t.Id));
        Assert.Equal([compost.Id], graph.Jumps.Select(t => t.Id));
    }

    [Fact]
    public async Task UndoOfACreatedThought_TakesItOffTheActiveThoughtsGraph_AndRedoBringsItBack()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Undo");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        Assert.Single((await brain.GetThoughtGraphAsync(home)).Data.Children);

        await brain.UndoRedoShiftAsync(-1);
        Assert.Empty((await brain.GetThoughtGraphAsync(home)).Data.Children);

        await brain.UndoRedoShiftAsync(1);
        Assert.Equal([tomatoes.Id], (await brain.GetThoughtGraphAsync(home)).Data.Children.Select(t => t.Id));
    }

    [Fact]
    public async Task DuplicatedThought_IsANewThoughtLinkedAsTheOriginalIs()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Duplicate");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");

        // As the Duplicate command does: the thought's bundle pasted back onto the thought.
        var bundle = (await brain.GetThoughtClipboardBundleAsync([tomatoes.Id], onlyTagAndTypeLinks: false)).Item!;
        var pasted = await brain.PasteThoughtsAsync(tomatoes.Id, bundle, false, wasDuplicated: true);

        Assert.False(pasted.HasErrors());
        var children = (await brain.GetThoughtGraphAsync(home)).Data.Children;
        Assert.Equal(["Tomatoes", "Tomatoes"], children.Select(t => t.Name));
        Assert.Contains(children, t => t.Id != tomatoes.Id);
    }

    [Fact]
    public async Task MergedThoughts_WithNoPrimaryChosen_BecomeTheFirstWithTheOthersLinks()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Merge");
        var home = brain.Brain.HomeThoughtId;
        var seeds = await CreateAsync(brain, home, LinkRelation.Child, "Seeds");
        var copy = await CreateAsync(brain, home, LinkRelation.Child, "Seeds");
        var trays = await CreateAsync(brain, copy.Id, LinkRelation.Child, "Trays");

        // The merge command passes no primary thought when no attribute sets the thoughts apart.
        var merged = await brain.MergeSelectedThoughtsAsync([seeds.Id, copy.Id], Guid.Empty, [], activate: true);

        Assert.False(merged.HasErrors());
        Assert.Equal([seeds.Id], (await brain.GetThoughtGraphAsync(home)).Data.Children.Select(t => t.Id));
        Assert.Equal([trays.Id], (await brain.GetThoughtGraphAsync(seeds.Id)).Data.Children.Select(t => t.Id));
    }

    [Fact]
    public void PlexGraph_FromALayoutTree_ListsEachThoughtOnce_ThoughItIsReachedTwice()
    {
        var thought = (string name) => new Thought { Id = Guid.NewGuid(), Name = name };
        var active = thought("Active");
        var child = thought("Child");
        var parent = thought("Parent");
        var root = new ThoughtRep(active, LinkRelation.NoValue, null!, false);
        var childRep = new ThoughtRep(child, LinkRelation.Child, null!, false);
        var parentRep = new ThoughtRep(parent, LinkRelation.Parent, null!, false);
        root.Children = [childRep];
        root.Parents = [parentRep];
        // The parent is also the child's parent, and the child links back to the active thought.
        childRep.Parents = [parentRep, root];

        var graph = JSPlexGraph.FromThoughtRep(root);

        Assert.Equal(3, graph.NodeCount);
        Assert.Equal([child.Id.ToString()], graph.nodes[active.Id.ToString()].children);
        Assert.Equal([parent.Id.ToString(), active.Id.ToString()], graph.nodes[child.Id.ToString()].parents);
        Assert.Empty(graph.nodes[parent.Id.ToString()].children);
    }

    // A link shown (as a report's row) after its type was deleted keeps its row, with no type name.
    [Fact]
    public async Task LinkWhoseTypeWasDeleted_StillShowsItsThoughts()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Links");
        var tomatoes = await CreateAsync(brain, brain.Brain.HomeThoughtId, LinkRelation.Child, "Tomatoes");
        var link = (await brain.GetLinkBetweenThoughtsAsync(brain.Brain.HomeThoughtId, tomatoes.Id)).link;
        var type = (await brain.CreateLinkTypeAsync("grows")).Link;
        link = (await brain.SetLinkTypeAsync(link.Id, type.Id)).Link;
        await brain.DeleteLinkTypeAsync(type.Id);
        await using var context = await TestEnvironment.CreateVenusContextAsync();
        var page = DispatchProxy.Create<IInteractionContext, RecorderWithSettings>();
        ((Recorder)(object)page).Brain = brain;

        var row = context.Render<LinkControl>(p => p.AddCascadingValue(page).Add(c => c.Link, link).Add(c => c.ShowThoughtNames, true));

        row.WaitForAssertion(() => Assert.Contains("Tomatoes", row.Markup));
        Assert.DoesNotContain("grows", row.Markup);
    }

    [Fact]
    public async Task ThoughtDraggedOntoAnother_MovesUnderIt_AndWithCtrlKeepsItsOtherParents()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Moves");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        var garden = await CreateAsync(brain, home, LinkRelation.Child, "Garden");
        var kitchen = await CreateAsync(brain, home, LinkRelation.Child, "Kitchen");
        var plex = new PlexControl { InteractionContext = Fake<IInteractionContext>(brain, out _) };

        await plex.LinkThoughts(garden.Id, tomatoes.Id, LinkRelation.Child, unlinkFromCurrentParent: true);
        Assert.Equal([garden.Id], await ParentsOfAsync(brain, tomatoes.Id));

        await plex.LinkThoughts(kitchen.Id, tomatoes.Id, LinkRelation.Child, unlinkFromCurrentParent: false);
        Assert.Equal(new[] { garden.Id, kitchen.Id }.Order(), (await ParentsOfAsync(brain, tomatoes.Id)).Order());
    }

    [Fact]
    public async Task ThoughtGivenAnExclusiveParent_AsTheCreateThoughtDialogDoesWithShift_KeepsOnlyThatParent()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Exclusive");
        var workshop = await CreateAsync(brain, brain.Brain.HomeThoughtId, LinkRelation.Child, "Workshop");
        await CreateAsync(brain, workshop.Id, LinkRelation.Parent, "Hobbies");
        var life = await CreateAsync(brain, Guid.Empty, LinkRelation.NoValue, "Life");

        await brain.ReparentThoughtAsync(workshop.Id, life.Id, LinkRelation.Parent);

        Assert.Equal([life.Id], await ParentsOfAsync(brain, workshop.Id));
        Assert.Empty(await ParentsOfAsync(brain, life.Id));
    }

    [Fact]
    public async Task GateReleasedOnNoThought_OpensTheCreateThoughtDialogThere()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Gates");
        var home = brain.Brain.HomeThoughtId;
        var plex = new PlexControl { InteractionContext = Fake<IInteractionContext>(brain, out var page) };

        await plex.LinkThoughts(home, null, LinkRelation.Child, false, 320, 240);

        var linking = Assert.Single(page.Calls, c => c.Method == nameof(IInteractionContext.StartLinkingAsync));
        Assert.Equal(new object?[] { home, LinkRelation.Child, 320d, 240d }, linking.Args);
    }

    [Fact]
    public async Task ThoughtDroppedOnAZone_TakesThatZonesRelationToTheActiveThought_AndInItsOwnZoneMovesPlace()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Zones");
        var home = brain.Brain.HomeThoughtId;
        var first = await CreateAsync(brain, home, LinkRelation.Child, "First");
        await CreateAsync(brain, home, LinkRelation.Child, "Second");
        await CreateAsync(brain, home, LinkRelation.Child, "Third");
        await brain.ActivateThoughtAsync(home);
        var navState = new NavState(brain, new TabState(), Fake<IActivityLogger>(brain, out _), Guid.NewGuid());
        var plex = new PlexControl { InteractionContext = Fake<IInteractionContext>(brain, out var page) };
        page.NavState = navState;
        // The children in the order the plex shows them.
        var shown = async () =>
        {
            await navState.ActivateThoughtAsync(home);
            return navState.ShadowPlexNode!.nodes[home.ToString()].children;
        };
        var before = await shown();

        // The last child dropped in the child zone before the first one: it is shown first now.
        Assert.True(await plex.OnThoughtDroppedInZone(Guid.Parse(before[2]), "child", "child", 0));
        Assert.Equal([before[2], before[0], before[1]], await shown());

        // Dropped in the parent zone: the active thought is its child.
        Assert.True(await plex.OnThoughtDroppedInZone(first.Id, "parent", "child", -1));
        Assert.Contains(first.Id, await ParentsOfAsync(brain, home));
        Assert.False(await plex.OnThoughtDroppedInZone(home, "jump", "", -1));
    }

    [Fact]
    public async Task SiblingMovedAmongTheSiblingsOfTheOutline_StaysUnderItsParent()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Outline");
        var home = brain.Brain.HomeThoughtId;
        var garden = await CreateAsync(brain, home, LinkRelation.Parent, "Garden");
        var roses = await CreateAsync(brain, garden.Id, LinkRelation.Child, "Roses");
        await CreateAsync(brain, garden.Id, LinkRelation.Child, "Tulips");
        await brain.ActivateThoughtAsync(home);
        var navState = new NavState(brain, new TabState(), Fake<IActivityLogger>(brain, out _), Guid.NewGuid());
        var plex = new PlexControl { InteractionContext = Fake<IInteractionContext>(brain, out var page) };
        page.NavState = navState;
        await navState.ActivateThoughtAsync(home);

        // As the outline reports a sibling row dropped below the last sibling row.
        await plex.OnThoughtReorderedInOutline(roses.Id, home, "siblings", 2);

        Assert.Equal([garden.Id], await ParentsOfAsync(brain, roses.Id));
    }

    [Fact]
    public async Task ChildCreatedSinceItsParentWasOpened_TakesItsPlaceWhenAnotherIsDroppedBeforeIt()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Peppers");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = await CreateAsync(brain, home, LinkRelation.Child, "Tomatoes");
        await brain.ActivateThoughtAsync(home);
        var jalapeno = await CreateAsync(brain, home, LinkRelation.Child, "Jalapeno");
        var bellPepper = await CreateAsync(brain, home, LinkRelation.Child, "Bell pepper");
        var navState = new NavState(brain, new TabState(), Fake<IActivityLogger>(brain, out _), Guid.NewGuid());
        var plex = new PlexControl { InteractionContext = Fake<IInteractionContext>(brain, out var page) };
        page.NavState = navState;
        await navState.ActivateThoughtAsync(home);

        // Tomatoes dropped before Bell pepper, the first child shown.
        Assert.True(await plex.OnThoughtDroppedInZone(tomatoes.Id, "child", "child", 0));

        await navState.ActivateThoughtAsync(home);
        Assert.Equal(new[] { tomatoes.Id, bellPepper.Id, jalapeno.Id }.Select(i => i.ToString()), navState.ShadowPlexNode!.nodes[home.ToString()].children);
    }

    [Fact]
    public async Task ThoughtsSelectedInOneBrain_AreNotSelectedWhenThePageShowsAnotherBrain_NorOutlinedInThePlex()
    {
        await using var context = await CreateBrainPageContextAsync();
        var plexAnimator = context.JSInterop.SetupModule("./_content/VulcanShared/js/dist/plex/plexAnimator.js");
        // The page of a brain tab, shown again for another brain's tab (a tab switch).
        var (page, clientLogic) = await RenderBrainPageAsync(context, "Garden");
        var office = (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, "Office"))!;
        var brain = page.Instance.BrainContext!;
        var home = brain.Brain.HomeThoughtId;
        var roses = await CreateAsync(brain, home, LinkRelation.Child, "Roses");
        await page.InvokeAsync(() => page.Instance.SetSelectedThoughtIdsAsync([home, roses.Id]));
        Assert.Equal(2, page.Instance.GetSelectedThoughts().Count);

        page.Render(p => p.Add(x => x.BrainIdString, office.Id.ToString()));

        page.WaitForAssertion(() => Assert.Equal(office.Id, page.Instance.BrainContext?.BrainId), TimeSpan.FromSeconds(20));
        Assert.Empty(page.Instance.GetSelectedThoughts());
        // The plex keeps a list of its own (a Ctrl-click adds to it and sends it back).
        Assert.Empty((List<Guid>)plexAnimator.Invocations["plexAnimator.setSelectedThoughtIds"].Last().Arguments[0]!);
    }

    [Fact]
    public async Task LinkTypeCreatedAndSet_IsListedAtOnceAndLabelsTheLink_AndTheThoughtKeepsItsSiblings()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Link types");
        var home = brain.Brain.HomeThoughtId;
        var roses = await CreateAsync(brain, home, LinkRelation.Child, "Roses");
        var tulips = await CreateAsync(brain, home, LinkRelation.Child, "Tulips");
        Assert.Empty((await brain.GetLinkTypeTreeAsync()).GetItems());
        var link = (await brain.GetThoughtGraphAsync(roses.Id)).Data.Links.Single(l => l.ThoughtIdA == home && l.ThoughtIdB == roses.Id);

        var type = (await brain.CreateLinkTypeAsync("grows in")).Link;
        await brain.SetLinkTypeAsync(link.Id, type.Id);

        Assert.Equal(["grows in"], (await brain.GetLinkTypeTreeAsync()).GetItems().Select(l => l.Name));
        var graph = (await brain.GetThoughtGraphAsync(roses.Id)).Data;
        Assert.Equal("grows in", graph.Links.Single(l => l.Id == link.Id).CachedLabel);
        Assert.Equal([tulips.Id], graph.Siblings.Select(t => t.Id));
    }
}
