using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace VulcanShared.Model;

// This wraps a LRUCache of BrainContexts but with a twist - it takes some of the responsibility away from the caller.
// With this, a caller can request a BrainContext by a Guid which first checks the LRU cache, but if it isn't found, it will
// load it via the BrainProvider:
//
// 1. First check if it's in the LRU cache, and if so, return it
// 2. If it isn't in the cache, ask the BrainProvider for it, cache it in the LRU and return it.
//
// Once the caller has finished with a BrainContext, it should "Release" it back into the cache.
//
// The thing that can happen is someone could delete welrelio after we have loaded it into the LRU cache.
// This means we would always still get the copy from the LRU cache and it would stay alive as long as
// the LRU cache is still holding onto it, even though the actual brain may have been deleted.  In order to protect
// against this, we hook onto the UpdatedBrainsListEvent and once that happens, we can see if it's a
// deleted brain and remove it from the LRU cache.  There may be cases where someone has a strong reference to it,
// but that will eventually be removed by the LRU once all of the strongly held copies go out of scope and the
// BrainContext is eventually Disposed.

public class ShortUseBrainContextCache
{
    private static readonly WelreLio.Sys.Logging.ILogger logger = LogManager.GetLogger("VulcanShared.Model.ShortUseBrainContextCache");

    private const int DEFAULT_SIZE = 50;

    private BrainProvider _brainProvider;
    private EventBus _eventBus;
    /// <summary>
    /// Keys are (brainId, userId). A null user is stored under Guid.Empty, so those callers share a
    /// single entry per brain.
    /// </summary>
    private LRUCache<(Guid, Guid), BrainContext> _lruCache = new LRUCache<(Guid, Guid), BrainContext>(DEFAULT_SIZE, true);
    // User keys each brain has been cached under, so every entry of a deleted brain can be removed.
    private readonly Dictionary<Guid, HashSet<Guid>> _cachedUserIdsByBrain = new Dictionary<Guid, HashSet<Guid>>();
    private SemaphoreSlim _lruCacheSemaphore = new SemaphoreSlim(1, 1);

    public ShortUseBrainContextCache(BrainProvider brainProvider, EventBus eventBus)
    {
        _brainProvider = brainProvider;
        _eventBus = eventBus;

        _lruCache.OnItemRemoved += OnItemRemoved;
        _eventBus.SubscribeToUpdatedBrainsList(null, OnBrainsListUpdatedAsync);
    }

    private void OnItemRemoved(object? sender, BrainContext brainContext)
    {
        // Contexts leaving the cache are disposed here, so a caller must not keep using a context
        // after it has been evicted or removed.
        brainContext.Dispose();
    }

    public async Task<BrainContext?> TryGetBrainContextAsync(Guid brainId, Guid? userId)
    {
        userId = userId ?? Guid.Empty;
        (Guid, Guid) key = (brainId, userId.Value);

        var correlationId = Guid.NewGuid();
        // The semaphore is held across the provider load, which serialises all lookups. Two
        // concurrent misses on the same key cannot load the context twice.
        await _lruCacheSemaphore.WaitAsync();
        try
        {
            BrainContext vulcanBrainContext = _lruCache.Get(key);
            if (vulcanBrainContext is null)
            {
                vulcanBrainContext = await _brainProvider.TryGetBrainContextForBackendUseAsync(userId.Value, brainId);
                if (vulcanBrainContext is not null)
                {
                    _lruCache.Add(key, vulcanBrainContext);
                    if (!_cachedUserIdsByBrain.TryGetValue(brainId, out var cachedUserIds))
                    {
                        cachedUserIds = new HashSet<Guid>();
                        _cachedUserIdsByBrain[brainId] = cachedUserIds;
                    }
                    cachedUserIds.Add(userId.Value);
                }
                else
                {
                    // A failed load is not cached, so the next request tries the provider again.
                    return null;
                }
            }

            return vulcanBrainContext;
        }
        finally
        {
            _lruCacheSemaphore.Release();
        }
    }

    public async Task ReleaseBrainContextAsync(BrainContext vulcanBrainContext)
    {
        if (vulcanBrainContext is null)
        {
            return;
        }

        var correlationId = Guid.NewGuid();
        await _lruCacheSemaphore.WaitAsync();
        try
        {
            // Release errors are logged and swallowed, so callers never see them.
            _lruCache.Release(vulcanBrainContext);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error releasing BrainContext. Exception: {ex}"));
        }
        finally
        {
            _lruCacheSemaphore.Release();
        }
    }

    private async Task OnBrainsListUpdatedAsync(object? sender, UpdatedBrainsListEventArgs e)
    {
        if (e.IsDeleted)
        {
            var correlationId = Guid.NewGuid();
            await _lruCacheSemaphore.WaitAsync();

            try
            {
                // Deleted brains are evicted, so later lookups reload from the provider rather
                // than returning a stale context.
                _lruCache.Remove((e.BrainId, e.UserId));
                if (_cachedUserIdsByBrain.Remove(e.BrainId, out var cachedUserIds))
                {
                    foreach (var cachedUserId in cachedUserIds)
                    {
                        if (cachedUserId != e.UserId)
                        {
                            _lruCache.Remove((e.BrainId, cachedUserId));
                        }
                    }
                }
            }
            finally
            {
                _lruCacheSemaphore.Release();
            }
        }
    }

    public void FlushCache()
    {
        var correlationId = Guid.NewGuid();
        // This call blocks synchronously, unlike the other members. Only unused entries are
        // flushed, so contexts still held by callers stay in the cache.
        _lruCacheSemaphore.Wait();
        try
        {
            _lruCache.FlushAllUnused();
        }
        finally
        {
            _lruCacheSemaphore.Release();
        }
    }
}
