/*
 * Supplies message-of-the-day entries for one UI destination and hides the ones the user has
 * dismissed. Messages come from a locally registered manager if there is one, or else from a
 * per-user server connector. Both public methods share an in-memory set of "Id:UpdatedAt"
 * dismissal keys. The set is filled once from page local storage, on the first fetch that finds
 * storage available, and each dismissal writes the whole set back. Callers fetch first, then pass
 * the fetched list to the dismiss method, which edits that list in place.
 */
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Cloud.Core;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.AI;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Sys.Logging;
using VulcanShared.Control;
using Venus.Services;
 
namespace VulcanShared.Model
{
    public class MotdService
    {
        /// <summary>
        /// The whole dismissed set is stored as a single value under this key.
        /// </summary>
        private const string DismissedStorageKey = "motd-dismissed";
        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Model.MotdService");
 
        private readonly IServiceProvider _services;
        private readonly BackendPlatformInfo _platformInfo;
        private readonly PageContainerLocator _pageContainerLocator;
        /// <summary>
        /// Being a set, dismissing the same message version twice leaves one key.
        /// </summary>
        private readonly HashSet<string> _dismissedKeys = new();
        /// <summary>
        /// Stays false until a fetch runs while storage is present, so loading is retried on later
        /// fetches instead of being skipped for good.
        /// </summary>
        private bool _loadedFromStorage;
 
        public MotdService(IServiceProvider services, BackendPlatformInfo platformInfo, PageContainerLocator pageContainerLocator)
        {
            _services = services;
            _platformInfo = platformInfo;
            _pageContainerLocator = pageContainerLocator;
        }
 
        // Get LocalStorage from the current PageContainer
        private LocalStorage GetLocalStorage()
        {
            // Yields null when the locator or its current container is null, and the callers treat
            // that as storage not being ready yet.
            return _pageContainerLocator?.Current?.LocalStorage;
        }
 
        // Derive the current platform from BackendPlatformInfo
        private AiPlatform GetPlatform()
        {
            // Electron (Dekutron) is checked before Deku; anything else counts as the web app (Vulcan).
            if (_platformInfo.IsElectron) return AiPlatform.Dekutron;
            if (_platformInfo.IsDeku) return AiPlatform.Deku;
            return AiPlatform.Vulcan;
        }
 
        // Fetch the messages, then filter them by destination and dismissal
        public async Task<List<MotdMessageInfo>> FetchAndFilterAsync(MotdDestination destination, Guid userId)
        {
            // Any exception from either source or from storage is logged and turned into null, the
            // same result as having no source at all.
            try
            {
                var localStorage = GetLocalStorage();
                logger.Debug($"[MOTD] FetchAndFilterAsync: destination={destination}, localStorage={localStorage != null}, dismissedKeys={_dismissedKeys.Count}, loadedFromStorage={_loadedFromStorage}");
                List<MotdMessageInfo> messages = null;

                // Use IMotdManager if registered
                var localMotd = _services.GetService<IMotdManager>();
                if (localMotd != null)
                {
                    var platform = GetPlatform();
                    messages = localMotd.GetActiveMessages(platform, _platformInfo.ApplicationVersion);
                    logger.Debug($"[MOTD] Fetched {messages?.Count ?? 0} messages from IMotdManager (platform={platform})");
                }
                else
                {
                    // Otherwise fetch via ServerLogicConnector
                    var clientLogic = _services.GetService<IClientLogic>();
                    // With no client logic or an empty user id, no fetch happens, messages stays
                    // null and the method returns null rather than an empty list.
                    if (clientLogic != null && userId != Guid.Empty)
                    {
                        var connector = await clientLogic.GetServerLogicConnectorAsync(userId);
                        if (connector != null)
                        {
                            var response = await connector.GetMotdMessagesAsync();
                            messages = response?.Item;
                            logger.Debug($"[MOTD] Fetched {messages?.Count ?? 0} messages from ServerLogicConnector");
                        }
                    }
                }
 
                // Returning here also skips loading from storage, so the dismissed keys stay
                // unloaded until a fetch actually yields messages.
                if (messages == null)
                    return null;
 
                // Load dismissed keys from localStorage on first access
                if (!_loadedFromStorage && localStorage != null)
                {
                    var stored = await localStorage.GetAsync<HashSet<string>>(DismissedStorageKey);
                    if (stored != null)
                    {
                        // Stored keys are merged into the set, so keys dismissed in memory before
                        // storage was ready are kept.
                        foreach (var key in stored)
                            _dismissedKeys.Add(key);
                    }
                    _loadedFromStorage = true;
                    logger.Debug($"[MOTD] Loaded {_dismissedKeys.Count} dismissed keys from localStorage");
                }
                else if (!_loadedFromStorage && localStorage == null)
                {
                    logger.Debug($"[MOTD] localStorage not yet available — will retry on next poll");
                    // Don't set _loadedFromStorage — retry on next poll when localStorage may be ready
                }
 
                // HasFlag keeps a message only if its flags contain every bit of the requested
                // destination. A message marked for two destinations passes a request for either
                // one, but a request combining two flags passes only messages carrying both.
                var filtered = messages
                    .Where(m => m.Destination.HasFlag(destination))
                    .ToList();
 
                var beforeDismiss = filtered.Count;
                // The key must match the one built in DismissAsync. When a message is saved again
                // its UpdatedAt changes, which gives a new key, so the message shows again.
                var result = filtered
                    .Where(m => !_dismissedKeys.Contains(m.Id + ":" + m.UpdatedAt))
                    .ToList();
                logger.Debug($"[MOTD] Filter: {messages.Count} total → {beforeDismiss} for {destination} → {result.Count} after dismiss exclusion");
                return result;
            }
            catch (Exception ex)
            {
                logger.Error($"[MOTD] FetchAndFilterAsync failed ({destination}): {ex.Message}");
                return null;
            }
        }
 
        // Dismiss by composite key (Id:UpdatedAt) so resaved messages reappear
        public async Task DismissAsync(string messageId, List<MotdMessageInfo> messages)
        {
            // Matches on Id alone and takes the first entry with it.
            var msg = messages.FirstOrDefault(m => m.Id == messageId);
            if (msg == null)
            {
                logger.Warn($"[MOTD] DismissAsync: message {messageId} not found in list of {messages.Count} messages");
                return;
            }
 
            var key = msg.Id + ":" + msg.UpdatedAt;
            // The key is added before persisting, so the message stays hidden for this session
            // even when storage is unavailable.
            _dismissedKeys.Add(key);
            logger.Debug($"[MOTD] DismissAsync: added key '{key}', total dismissed={_dismissedKeys.Count}");
 
            var localStorage = GetLocalStorage();
            if (localStorage != null)
            {
                await localStorage.SetAsync(DismissedStorageKey, _dismissedKeys);
                logger.Debug($"[MOTD] DismissAsync: persisted {_dismissedKeys.Count} keys to localStorage");
            }
            else
            {
                logger.Warn($"[MOTD] DismissAsync: localStorage not available — dismiss NOT persisted");
            }
 
            // Removing the entry from the caller's list lets the UI drop it without fetching
            // again.
            messages.Remove(msg);
        }
    }
}
