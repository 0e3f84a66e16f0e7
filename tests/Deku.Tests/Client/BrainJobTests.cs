using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Client.ShadowPlex;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Client;

public class BrainJobTests
{
    [Fact]
    public async Task ThoughtLinkedAsChild_IsReadBackAmongTheParentsChildren()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var home = brain.Brain.HomeThoughtId;
        var parent = (await brain.CreateThoughtAsync(home, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        var child = (await brain.CreateThoughtAsync(home, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

        Assert.True((await brain.CreateOrModifyLinkAsync(parent.Id, child.Id, LinkRelation.Child)).IsSuccess());

        var graph = (await brain.GetThoughtGraphAsync(parent.Id)).Data;
        Assert.Contains(graph.Children, t => t.Id == child.Id);
        Assert.DoesNotContain(graph.Parents, t => t.Id == child.Id);
    }

    [Fact]
    public async Task UndoAfterARename_UndoesTheRename_AndTheNextUndoTheThoughtCreatedBefore()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Garden");
        var home = brain.Brain.HomeThoughtId;
        var tomatoes = (await brain.CreateThoughtAsync(home, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        await brain.SetThoughtNameAsync("Vegetable garden", home);

        Assert.Equal("Rename thought", (await brain.GetUndoRedoStackAsync()).UndoItems.Last().ActionName);
        await brain.UndoRedoShiftAsync(-1);
        Assert.Equal("Garden", (await brain.GetThoughtAsync(home, false)).Thought!.Name);
        Assert.Contains((await brain.GetThoughtGraphAsync(home)).Data.Children, t => t.Id == tomatoes.Id);

        await brain.UndoRedoShiftAsync(1);
        Assert.Equal("Vegetable garden", (await brain.GetThoughtAsync(home, false)).Thought!.Name);
    }

    [Fact]
    public async Task CreateBrain_TrimsTheName_AndCreatesNothingForABlankOne()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var clientLogic = services.GetRequiredService<IClientLogic>();

        Assert.Equal("Garden", (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, "  Garden "))!.Name);
        Assert.Null(await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, "   "));
        Assert.Single(clientLogic.ClientBrains);
    }

    // Select Related from a thought that has a parent, asking for its children without thoughts
    // that have other parents, and for the thought itself: the thought is in the result.
    [Fact]
    public async Task RelatedThoughts_WithoutThoughtsOfOtherParents_KeepTheStartingThoughtWhenAskedFor()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var garden = (await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        var tomatoes = (await brain.CreateThoughtAsync(garden.Id, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();

        var related = await brain.GetRelatedThoughtIdsAsync(garden.Id, child: true, parent: false, jump: false, excludeWithOtherParents: true, includeActive: true, includeTags: false, includeTypes: false, maxDistance: 1);

        Assert.Equal(new HashSet<Guid> { garden.Id, tomatoes.Id }, related);
    }

    // A brain given a new id is listed among the local brains under that id, as a brain that is
    // ready to open.
    [Fact]
    public async Task BrainGivenANewId_IsListedUnderIt()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var clientLogic = (ClientLogic)services.GetRequiredService<IClientLogic>();
        var brain = (await clientLogic.CreateBrainAsync(Account.LOCAL_USER_ID, "Garden"))!;

        Assert.True((await clientLogic.AssignNewGuidAsync(brain.AccessContext, _ => { })).IsSuccess());

        var listed = Assert.Single(await clientLogic.GetLocalBrainsListAsync(Account.LOCAL_USER_ID, true, false));
        Assert.NotEqual(brain.Id, listed.Id);
        Assert.Equal("Garden", listed.Name);
    }

    // A brain whose database file is damaged is reported as corrupt, not as an empty brain that
    // would be set up anew.
    [Fact]
    public async Task BrainWithADamagedDatabaseFile_IsReportedCorrupt()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        AccessContext accessContext;
        using (var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects"))
        {
            await brain.CreateThoughtAsync(brain.Brain.HomeThoughtId, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false);
            accessContext = brain.Brain.AccessContext;
        }
        SqliteConnection.ClearAllPools();
        var file = Directory.GetFiles(services.GetRequiredService<CoreConfiguration>().BrainDataDirectory!, "Brain.db", SearchOption.AllDirectories).Single();
        File.Delete(file + "-wal");
        File.Delete(file + "-shm");
        // Every page but the first, which holds the header and the table list, is overwritten.
        var bytes = await File.ReadAllBytesAsync(file);
        var pageSize = bytes[16] << 8 | bytes[17];
        Array.Fill(bytes, (byte)0x5A, pageSize, bytes.Length - pageSize);
        await File.WriteAllBytesAsync(file, bytes);

        Assert.Equal(BrainDatabaseState.Corrupt, await services.GetRequiredService<IBrainDataConnectionManager>().GetBrainDatabaseStateAsync(accessContext));
    }

    // The plex's Normal Plus One layout of a thought with a parent and a child but no jumps places
    // the parent and the child.
    [Fact]
    public async Task NormalPlusOneLayout_OfAThoughtWithAParentAndNoJumps_PlacesItsParentAndChild()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        using var brain = await TestEnvironment.OpenNewBrainAsync(services, "Projects");
        var home = brain.Brain.HomeThoughtId;
        var garden = (await brain.CreateThoughtAsync(home, LinkRelation.Child, "Garden", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        var tomatoes = (await brain.CreateThoughtAsync(garden.Id, LinkRelation.Child, "Tomatoes", ThoughtKind.Normal, null, false, false, false)).Thoughts.Single();
        var graph = (await brain.GetThoughtGraphAsync(garden.Id)).Data;

        // As NavState lays out the plex.
        var layout = await WelreLio.Client.ShadowPlex.Layout.FromThoughtGraphAsync(PlexLayout.NormalPlusOne, new LayoutContext(new NavSnapshot { Graph = graph }, brain, null),
            graph, 1, SortMethod.Name, await brain.GetThoughtTypeTreeAsync());

        Assert.Subset(layout.ThoughtReps.Select(r => r.Id).ToHashSet(), new HashSet<Guid> { garden.Id, home, tomatoes.Id });
    }
}
