using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Shared cache for shared thought link IDs, accessible from both server and client code.
/// Vulcan uses database, fat clients use remote API.
/// Both use the same refresh logic and caching strategy.
/// </summary>
public class SharedThoughtCache
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.SharedThoughtCache");

    private readonly IServiceProvider _serviceProvider;
    private readonly VulcanClientInfo _clientInfo;
    private readonly BackendPlatformInfo _backendPlatformInfo;

    private HashSet<Guid> _sharedThoughtIds = new();
    private Guid _loadedBrainId = Guid.Empty;
    private DateTime _lastLoadedUtc = DateTime.MinValue;

    // Vulcan: short cache (DB isn't hit anyway)
    private static readonly TimeSpan VulcanCacheDuration = TimeSpan.FromSeconds(10);
    // Fat client: longer cache to avoid hammering the remote server
    private static readonly TimeSpan FatClientCacheDuration = TimeSpan.FromMinutes(5);

    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public SharedThoughtCache(IServiceProvider serviceProvider, VulcanClientInfo clientInfo, BackendPlatformInfo backendPlatformInfo)
    {
        _serviceProvider = serviceProvider;
        _clientInfo = clientInfo;
        _backendPlatformInfo = backendPlatformInfo;
    }

    /// <summary>
    /// Fired when the cache is invalidated. Subscribers can use this to trigger UI updates.
    /// </summary>
    public event Action? Invalidated;

    /// <summary>
    /// Checks if a thought is shared (has active shared thought links).
    /// This takes advantage of the caching strategy - much faster than querying links on-demand.
    /// </summary>
    public async Task<bool> IsThoughtSharedAsync(Guid brainId, Guid thoughtId)
    {
        await EnsureLoadedAsync(brainId);
        // A result is only returned for welrelio that is currently loaded; if loading failed or
        // another brain replaced it, the thought counts as not shared.
        return brainId == _loadedBrainId && _sharedThoughtIds.Contains(thoughtId);
    }

    public async Task<HashSet<Guid>> GetSharedThoughtIdsAsync(Guid brainId)
    {
        await EnsureLoadedAsync(brainId);
        // The live set is returned, not a copy, so callers must not modify it; a reload swaps in a
        // new set rather than changing this one.
        return brainId == _loadedBrainId ? _sharedThoughtIds : [];
    }

    /// <summary>
    /// Invalidates the cache so the next call will reload data.
    /// </summary>
    public void Invalidate()
    {
        // Setting the last load time to MinValue makes the age check fail on the next call,
        // whatever brain is loaded. The set itself is kept until that reload.
        _lastLoadedUtc = DateTime.MinValue;
        Invalidated?.Invoke();
    }

    private async Task EnsureLoadedAsync(Guid brainId)
    {
        // For example, on a fat client a load made at 12:00:00 is reused until 12:05:00, while a
        // database backend reloads after 10 seconds.
        TimeSpan cacheDuration = _backendPlatformInfo.IsVulcan ? VulcanCacheDuration : FatClientCacheDuration;

        // This fast path reads the state without the semaphore, so a concurrent reload may be seen
        // half-done; the check is repeated under the lock before loading.
        if (brainId == _loadedBrainId && (DateTime.UtcNow - _lastLoadedUtc) < cacheDuration)
        {
            return; // Cache is fresh
        }

        // The one-slot semaphore lets only one caller load at a time; callers waiting behind it
        // then find the cache fresh and skip their own load.
        await _semaphore.WaitAsync();
        try
        {
            // Double-check after acquiring lock
            if (brainId == _loadedBrainId && (DateTime.UtcNow - _lastLoadedUtc) < cacheDuration)
            {
                return;
            }

            await LoadAsync(brainId);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task LoadAsync(Guid brainId)
    {
        try
        {
            List<SharedThoughtLinkInfo>? links;
            // A backend that holds links directly is preferred; without one, the links are fetched
            // remotely through the client logic as the current user.
            ISharedThoughtLinkManager? backend = _serviceProvider.GetService<ISharedThoughtLinkManager>();
            if (backend != null)
            {
                List<SharedThoughtLink>? coreLinks = await backend.GetLinksByBrainAsync(brainId);
                links = coreLinks?.Select(l => l.ToApiModel()).ToList();
            }
            else
            {
                IClientLogic clientLogic = _serviceProvider.GetRequiredService<IClientLogic>();
                WelreLio.Client.Connectors.ServerLogicConnectorBase connector = await clientLogic.GetServerLogicConnectorAsync(_clientInfo.UserId);
                links = (await connector.GetSharedThoughtLinksByBrainAsync(brainId))?.Item;
            }

            // A new set is assigned instead of clearing the old one, so a set already handed out
            // by GetSharedThoughtIdsAsync stays unchanged.
            _sharedThoughtIds = new HashSet<Guid>();
            if (links != null)
            {
                foreach (SharedThoughtLinkInfo link in links)
                {
                    // Inactive links are left out, so a thought counts as shared only while at
                    // least one of its links is active.
                    if (link.IsActive)
                    {
                        _sharedThoughtIds.Add(link.ThoughtId);
                    }
                }
            }

            // Welrelio id and the time are stamped only after a successful load. If loading
            // throws, both stay as they were, so an older result for the same brain is still
            // served until it ages out.
            _loadedBrainId = brainId;
            _lastLoadedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // Errors are only logged and never reach the caller. When the requested brain never
            // loads, callers get false or an empty set.
            logger.Error(LogMessage.Create($"Failed to load shared thought links: {ex}"));
        }
    }
}
