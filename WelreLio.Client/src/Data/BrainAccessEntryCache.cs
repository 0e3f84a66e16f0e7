/*
 * Caches brain access entries in memory in front of an IBrainAccessEntryDataStore, using two maps:
 * full entry lists per brain, and single resolved entries keyed by brain, user and optional group
 * ids. Each read checks the maps under one lock and releases it for the store call. It then stores
 * the result only if the brain's invalidation count has not changed. A brain-access-changed event
 * from the EventBus drops that brain's cached data and bumps its count; the handler is subscribed
 * in the constructor and removed in Dispose. Hit and miss counts are logged about once a minute
 * and on each invalidation.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.Data
{
    public class BrainAccessEntryCache : IDisposable
    {
        private readonly IBrainAccessEntryDataStore _brainAccessEntryDataStore;
        private readonly EventBus _eventBus;

        /// <summary>
        /// Keys start with welrelio id text, which Invalidate relies on to find every key for a
        /// brain by prefix.
        /// </summary>
        private Dictionary<string, CoreBrainAccessEntry> entriesByBrainAndUser = [];
        /// <summary>
        /// Full entry lists per brain, filled by GetBrainAccessEntriesForBrainAsync; the grouped
        /// lookup and AddBrainAccessEntriesAsync both read through this map.
        /// </summary>
        private Dictionary<Guid, List<CoreBrainAccessEntry>> entriesByBrain = [];

        /// <summary>
        /// Counts the invalidations of each brain, so a load that began before one does not
        /// store what it read.
        /// </summary>
        private Dictionary<Guid, int> invalidationsByBrain = [];

        /// <summary>
        /// One lock guards all three maps, and it is never held across an await.
        /// </summary>
        private object lockObject = new();

        /// <summary>
        /// Status logs once more than this many milliseconds have passed since its last log.
        /// </summary>
        private const int CACHE_STATUS_DELAY = 60000; //1 minute
        private Stopwatch brainAccessEntryCacheStatusTimer = Stopwatch.StartNew();
        private int brainAccessEntryCacheHits = 0;
        private int brainAccessEntryCacheMisses = 0;

        public BrainAccessEntryCache(IBrainAccessEntryDataStore brainAccessEntryDataStore, EventBus eventBus)
        {
            _brainAccessEntryDataStore = brainAccessEntryDataStore;
            _eventBus = eventBus;
            _eventBus.SubscribeToBrainAccessEntriesChanged(BrainAccessEntriesChangedHandler!);
        }

        private async Task BrainAccessEntriesChangedHandler(object sender, BrainAccessEntriesChangedEventArgs e)
        {
            Invalidate(e.BrainId);
        }

        private void Invalidate(Guid brainId)
        {
            lock (lockObject)
            {
                // Combined size of both maps before removal, so the log can report how many cached
                // items were dropped.
                var beforeMax = entriesByBrain.Count + entriesByBrainAndUser.Count;

                // Cache for brain
                entriesByBrain.Remove(brainId);
                // Bumping the count makes any load that read the old count skip its store; for
                // example, a load that snapshotted 0 and finishes after this sets 1 returns its
                // result without caching it.
                invalidationsByBrain[brainId] = invalidationsByBrain.GetValueOrDefault(brainId) + 1;

                // Cache for user+brain
                entriesByBrainAndUser = entriesByBrainAndUser.Where(x => !x.Key.StartsWith(brainId.ToString())).ToDictionary(x => x.Key, x => x.Value);

                var afterMax = entriesByBrain.Count + entriesByBrainAndUser.Count;

                logger.Info(LogMessage.Create($"BrainAccessEntryCache invalidated for BrainId: {brainId}. Entries removed: { beforeMax - afterMax }."));

                Status(true);
            }
        }

        public async Task<CoreBrainAccessEntry> GetBrainAccessEntryAsync(Guid brainId, Guid userId)
        {
            Status();

            // With no group part, this key never matches one built by the group overload, even for
            // an empty group list, which gives "B_U_" instead of "B_U".
            var key = GetKey(brainId, userId, null);
            int invalidations;
            lock (lockObject)
            {
                if (entriesByBrainAndUser.TryGetValue(key, out var entry))
                {
                    brainAccessEntryCacheHits++;
                    return entry;
                }
                // Snapshot of the brain's invalidation count, compared again after the load.
                invalidations = invalidationsByBrain.GetValueOrDefault(brainId);
            }
            // The lock is released before the store call, so two callers missing at once both load
            // and the later write wins; a load that an invalidation overtook is not stored.
            brainAccessEntryCacheMisses++;

            // This overload asks the store for the single entry directly, without going through
            // the per-brain list.
            var newEntry = await _brainAccessEntryDataStore.GetBrainAccessEntryAsync(brainId, userId);
            lock (lockObject)
            {
                // The loaded entry is returned either way; it is only left uncached.
                if (invalidationsByBrain.GetValueOrDefault(brainId) == invalidations)
                {
                    entriesByBrainAndUser[key] = newEntry;
                }
            }
            return newEntry;
        }

        private void Status(bool force = false)
        {
            // The timer restarts after each log, so a forced log also pushes back the next timed
            // one.
            if (brainAccessEntryCacheStatusTimer.ElapsedMilliseconds > CACHE_STATUS_DELAY || force)
            {
                logger.Info(LogMessage.Create($"BrainAccessEntryCache status: Size: {entriesByBrain.Count + entriesByBrainAndUser.Count:N0}. Hits: {brainAccessEntryCacheHits:N0}. Misses: {brainAccessEntryCacheMisses:N0}."));
                brainAccessEntryCacheStatusTimer.Restart();
            }
        }

        /// <summary>
        /// Resolves the entry for a user and their groups by loading or reusing the brain's full
        /// list and letting CoreBrainAccessEntry.GetBest pick one. The key holds the group ids in
        /// the given order, so the same groups in another order are cached separately.
        /// </summary>
        public async Task<CoreBrainAccessEntry> GetBrainAccessEntryAsync(Guid brainId, Guid userId, List<Guid> groupIds)
        {
            Status();

            var key = GetKey(brainId, userId, groupIds);
            int invalidations;
            lock (lockObject)
            {
                if (entriesByBrainAndUser.TryGetValue(key, out var entry) )
                {
                    brainAccessEntryCacheHits++;
                    return entry;
                }
                invalidations = invalidationsByBrain.GetValueOrDefault(brainId);
            }
            brainAccessEntryCacheMisses++;
            // The per-brain lookup counts its own hit or miss, on top of the miss counted above.
            var entriesForbrain = await GetBrainAccessEntriesForBrainAsync(brainId);

            var bestEntry = CoreBrainAccessEntry.GetBest(entriesForbrain, userId, groupIds);

            lock (lockObject)
            {
                if (invalidationsByBrain.GetValueOrDefault(brainId) == invalidations)
                {
                    entriesByBrainAndUser[key] = bestEntry;
                }
            }
            return bestEntry;
        }
        /// <summary>
        /// Example: brain B, user U and groups [G1, G2] give "B_U_G1_G2", while null groups give
        /// "B_U"; both start with the brain id text.
        /// </summary>
        private string GetKey(Guid brainId, Guid userId, List<Guid>? groupIds)
        {
            if (groupIds == null)
            {
                return $"{brainId}_{userId}";
            }
            else
            {
                return $"{brainId}_{userId}_{string.Join("_", groupIds)}";
            }
        }

        public async Task<List<CoreBrainAccessEntry>> GetBrainAccessEntriesForBrainAsync(Guid brainId)
        {
            Status();

            int invalidations;
            lock (lockObject)
            {
                if (entriesByBrain.TryGetValue(brainId, out var entries))   // We could lock it more granularly by brainId, but this is simpler and probably fine
                {
                    brainAccessEntryCacheHits++;
                    // Callers receive the same list instance that the cache holds.
                    return entries;
                }
                invalidations = invalidationsByBrain.GetValueOrDefault(brainId);
            }
            brainAccessEntryCacheMisses++;

            var newEntries = await _brainAccessEntryDataStore.GetBrainAccessEntriesForBrainAsync(brainId);
            lock (lockObject)
            {
                if (invalidationsByBrain.GetValueOrDefault(brainId) == invalidations)
                {
                    entriesByBrain[brainId] = newEntries;
                }
            }

            return newEntries;
        }

        public async Task AddBrainAccessEntriesAsync(IEnumerable<CoreBrainAccessEntry> brainAccessEntries)
        {

            var brainAccessEntriesList = brainAccessEntries.ToList();

            // Empty input returns before any store or cache access.
            if (!brainAccessEntriesList.Any())
            {
                return;
            }

            var brainId = brainAccessEntriesList.First().BrainId;

            // Entries naming more than one brain throw before anything is read or written.
            if (brainAccessEntriesList.Any(bae => bae.BrainId != brainId))
            {
                throw new ArgumentException("All BrainAccessEntries must be for the same Brain");
            }

            // Read through the cache, so this may be a list cached by an earlier call.
            var existingEntries = await GetBrainAccessEntriesForBrainAsync(brainId);

            // Drops entries whose accessor already has an entry for welrelio; duplicates within the
            // input itself are not filtered here.
            List<CoreBrainAccessEntry> entriesToAdd = brainAccessEntriesList
                .Where(bae => !existingEntries.Any(ee => ee.BrainId == bae.BrainId && ee.AccessorId == bae.AccessorId))
                .ToList();

            // If filtering leaves nothing, an empty list is passed on, and the store returns early
            // on an empty list.
            await _brainAccessEntryDataStore.AddBrainAccessEntriesAsync(entriesToAdd);
        }

        public void Dispose()
        {
            // Removes the handler added in the constructor, so later events no longer reach this
            // cache.
            _eventBus.UnsubscribeFromBrainAccessEntriesChanged(BrainAccessEntriesChangedHandler!);
        }

        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.Data.BrainAccessEntryCache");
    }
}
