using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Client;

public class BrainAccessEntryCacheTests
{
    // The brain's access entries as the client database holds them; a read takes what the database
    // holds when it begins, then waits at the gate while it is open.
    private sealed class Store : IBrainAccessEntryDataStore
    {
        public List<CoreBrainAccessEntry> Entries = [];
        public TaskCompletionSource? Gate;

        public async Task<List<CoreBrainAccessEntry>> GetBrainAccessEntriesForBrainAsync(Guid brainId)
        {
            var entries = Entries.ToList();
            if (Gate != null)
                await Gate.Task;
            return entries;
        }

        public async Task<CoreBrainAccessEntry> GetBrainAccessEntryAsync(Guid brainId, Guid accessorId) =>
            (await GetBrainAccessEntriesForBrainAsync(brainId)).Single(e => e.AccessorId == accessorId);

        public Task AddBrainAccessEntriesAsync(List<CoreBrainAccessEntry> brainAccessEntries) => Task.CompletedTask;
    }

    // A reader of a shared brain is made a writer while the cache loads the brain's entries after a
    // miss: that load answers what it read, and the next read, by brain, by user or by user and
    // groups, answers the change.
    [Theory]
    [InlineData("brain")]
    [InlineData("user")]
    [InlineData("groups")]
    public async Task AccessChangedWhileTheEntriesLoad_TheNextReadHasTheChange(string readBy)
    {
        var (brainId, userId) = (Guid.NewGuid(), Guid.NewGuid());
        var store = new Store { Entries = [new(brainId, userId, AccessType.Reader)], Gate = new() };
        var eventBus = new EventBus();
        var cache = new BrainAccessEntryCache(store, eventBus);
        Func<Task<AccessType>> readAccess = readBy switch
        {
            "brain" => async () => (await cache.GetBrainAccessEntriesForBrainAsync(brainId)).Single().AccessType,
            "user" => async () => (await cache.GetBrainAccessEntryAsync(brainId, userId)).AccessType,
            _ => async () => (await cache.GetBrainAccessEntryAsync(brainId, userId, [])).AccessType,
        };

        var loading = readAccess();
        store.Entries = [new(brainId, userId, AccessType.Writer)];
        await eventBus.FireBrainAccessEntriesChangedAsync(new(brainId));
        store.Gate.SetResult();
        Assert.Equal(AccessType.Reader, await loading);

        store.Gate = null;
        Assert.Equal(AccessType.Writer, await readAccess());
    }
}
