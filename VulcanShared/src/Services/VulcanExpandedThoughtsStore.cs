using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Client.ShadowPlex;
using WelreLio.Sys.Logging;

namespace VulcanShared.Services
{
    /// <summary>
    /// Vulcan-platform implementation of the expanded-thoughts store.
    ///
    /// Backed by browser localStorage so slot IDs and per-slot expanded-state survive a
    /// page reload. The state isn't sensitive (just thought IDs the user expanded), so
    /// localStorage is used.
    ///
    /// All access to the in-memory state goes through the lock, which also keeps the
    /// in-memory ↔ localStorage write order deterministic.
    /// </summary>
    public class VulcanExpandedThoughtsStore : IExpandedThoughtsStore
    {
        private static readonly ILogger logger =
            LogManager.GetLogger(nameof(VulcanShared) + "." + nameof(Services) + "." + nameof(VulcanExpandedThoughtsStore));

        private const string LocalStorageKey = "tbn.expandedThoughts";

        /// <summary>
        /// Maximum number of slots retained per brain. Once exceeded, the oldest
        /// unclaimed slots are evicted.
        /// </summary>
        private const int MaxSlotsPerBrain = 16;

        /// <summary>
        /// Debounce window for localStorage flushes. Every change schedules a persist;
        /// a burst of changes within this window is coalesced into a single flush.
        /// </summary>
        private const int PersistDebounceMs = 500;

        private readonly IJSRuntime _jsRuntime;
        private readonly object _lock = new object();
        private Task _initializeTask;
        private Dictionary<Guid, List<VulcanSlot>> _slotsByBrain = new Dictionary<Guid, List<VulcanSlot>>();
        private Timer _persistDebounceTimer;
        private bool _persistDirty;

        public VulcanExpandedThoughtsStore(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        /// <summary>
        /// Eagerly load persisted state from localStorage. Subsequent calls return the same
        /// task.
        /// </summary>
        public Task InitializeAsync()
        {
            // The lock ensures that concurrent first calls start only one load.
            lock (_lock)
            {
                if (_initializeTask == null)
                {
                    _initializeTask = LoadFromLocalStorageAsync();
                }
                return _initializeTask;
            }
        }

        /// <summary>
        /// Any failure (missing JS runtime, bad JSON) is logged and leaves the store empty rather
        /// than failing initialization.
        /// </summary>
        private async Task LoadFromLocalStorageAsync()
        {
            try
            {
                string json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", LocalStorageKey);
                if (string.IsNullOrEmpty(json))
                    return;

                // A stored literal null deserializes to null, which the check below treats as no
                // saved state.
                var loaded = JsonSerializer.Deserialize<Dictionary<Guid, List<VulcanSlot>>>(json);
                if (loaded == null)
                    return;

                lock (_lock)
                {
                    // Reset every loaded slot to "unclaimed". The previous run's
                    // claims are by definition stale — nothing in the new run holds them.
                    foreach (var brainSlots in loaded)
                    {
                        foreach (VulcanSlot slot in brainSlots.Value)
                        {
                            slot.IsClaimed = false;
                        }
                    }
                    // Replaces the whole dictionary rather than merging into it.
                    _slotsByBrain = loaded;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create("Failed to load expanded-thoughts state from localStorage: " + ex.Message));
            }
        }

        public Task<ExpandedThoughtsClaim?> ClaimAsync(Guid brainId, int? preferredSlotId = null)
        {
            lock (_lock)
            {
                List<VulcanSlot> slots = GetOrCreateSlots(brainId);

                VulcanSlot slot = null;
                if (preferredSlotId.HasValue)
                {
                    slot = FindSlot(slots, preferredSlotId.Value);
                }

                // Reached when no slot was preferred or the preferred id no longer exists. A
                // preferred slot is reused even if another holder has already claimed it.
                if (slot == null)
                {
                    // Fall back to the most-recently-released unclaimed slot for this brain.
                    foreach (VulcanSlot s in slots)
                    {
                        if (s.IsClaimed)
                            continue;
                        // Strict comparison, so among equal ticks (for example several
                        // never-released slots at 0) the earliest in the list wins.
                        if (slot == null || s.LastReleasedTicks > slot.LastReleasedTicks)
                        {
                            slot = s;
                        }
                    }
                }

                // A new slot is created only when every existing slot is claimed or welrelio has
                // none. Only this path can trigger eviction.
                if (slot == null)
                {
                    slot = new VulcanSlot
                    {
                        SlotId = NextSlotId(slots),
                        ExpandedIds = new HashSet<Guid>(),
                        IsClaimed = true,
                        LastReleasedTicks = 0
                    };
                    slots.Add(slot);
                    EnforceSlotCap(slots);
                }
                else
                {
                    slot.IsClaimed = true;
                }

                SchedulePersist();

                // Defensive copy — mutations of the returned set by the caller must not
                // leak into our stored snapshot.
                var claim = new ExpandedThoughtsClaim
                {
                    SlotId = slot.SlotId,
                    ExpandedThoughtIds = new HashSet<Guid>(slot.ExpandedIds ?? new HashSet<Guid>())
                };

                return Task.FromResult<ExpandedThoughtsClaim?>(claim);
            }
        }

        /// <summary>
        /// Enforces <see cref="MaxSlotsPerBrain"/> by evicting the oldest unclaimed slots
        /// once the queue exceeds the cap. Claimed slots are never evicted (the holder
        /// would find their claim invalidated under them). Caller must hold
        /// <see cref="_lock"/>.
        /// </summary>
        private static void EnforceSlotCap(List<VulcanSlot> slots)
        {
            // The new slot is claimed, so it is never the one removed. A never-released slot has 0
            // ticks and is evicted before any released one. On equal ticks, the strict comparison
            // removes the earlier slot in the list.
            while (slots.Count > MaxSlotsPerBrain)
            {
                VulcanSlot oldestUnclaimed = null;
                foreach (VulcanSlot candidate in slots)
                {
                    if (candidate.IsClaimed)
                        continue;
                    if (oldestUnclaimed == null ||
                        candidate.LastReleasedTicks < oldestUnclaimed.LastReleasedTicks)
                    {
                        oldestUnclaimed = candidate;
                    }
                }

                // Every slot is claimed — nothing to evict. Bail rather than loop forever.
                if (oldestUnclaimed == null)
                    return;

                slots.Remove(oldestUnclaimed);
            }
        }

        /// <summary>
        /// Claims a fresh slot, seeded with <paramref name="initialExpandedThoughtIds"/>.
        /// On Vulcan this slot is in-memory plus debounced localStorage persistence — the
        /// caller is expected to flush via <see cref="SaveAsync"/> as the user expands /
        /// collapses nodes.
        /// </summary>
        public Task<ExpandedThoughtsClaim?> CreateSlotAsync(Guid brainId,
            HashSet<Guid> initialExpandedThoughtIds)
        {
            lock (_lock)
            {
                List<VulcanSlot> slots = GetOrCreateSlots(brainId);

                var slot = new VulcanSlot
                {
                    SlotId = NextSlotId(slots),
                    ExpandedIds = initialExpandedThoughtIds == null
                        ? new HashSet<Guid>()
                        : new HashSet<Guid>(initialExpandedThoughtIds),
                    IsClaimed = true,
                    LastReleasedTicks = 0
                };
                slots.Add(slot);
                EnforceSlotCap(slots);
                SchedulePersist();

                // Defensive copy — the caller mutates the returned set directly, and we
                // don't want those mutations to leak into the store's snapshot.
                var result = new ExpandedThoughtsClaim
                {
                    SlotId = slot.SlotId,
                    ExpandedThoughtIds = new HashSet<Guid>(slot.ExpandedIds)
                };
                return Task.FromResult<ExpandedThoughtsClaim?>(result);
            }
        }

        /// <summary>
        /// Read-only. It neither claims a slot nor creates an entry for an unknown brain. Unknown
        /// brains and slots give an empty set.
        /// </summary>
        public Task<HashSet<Guid>> PeekAsync(Guid brainId, int slotId)
        {
            lock (_lock)
            {
                if (!_slotsByBrain.TryGetValue(brainId, out List<VulcanSlot> slots))
                {
                    return Task.FromResult(new HashSet<Guid>());
                }

                VulcanSlot slot = FindSlot(slots, slotId);
                if (slot == null || slot.ExpandedIds == null)
                {
                    return Task.FromResult(new HashSet<Guid>());
                }

                return Task.FromResult(new HashSet<Guid>(slot.ExpandedIds));
            }
        }

        /// <summary>
        /// Unknown brains or slots are ignored silently. The claimed flag is not checked, so a
        /// released slot can still be written.
        /// </summary>
        public Task SaveAsync(Guid brainId, int slotId, HashSet<Guid> expandedThoughtIds)
        {
            lock (_lock)
            {
                if (!_slotsByBrain.TryGetValue(brainId, out List<VulcanSlot> slots))
                {
                    return Task.CompletedTask;
                }

                VulcanSlot slot = FindSlot(slots, slotId);
                if (slot == null)
                {
                    return Task.CompletedTask;
                }

                // Stores a copy, so later changes to the caller's set are not persisted until the
                // next save.
                slot.ExpandedIds = expandedThoughtIds == null
                    ? new HashSet<Guid>()
                    : new HashSet<Guid>(expandedThoughtIds);
                SchedulePersist();
            }
            return Task.CompletedTask;
        }

        public Task ReleaseAsync(Guid brainId, int slotId)
        {
            lock (_lock)
            {
                if (!_slotsByBrain.TryGetValue(brainId, out List<VulcanSlot> slots))
                {
                    return Task.CompletedTask;
                }

                VulcanSlot slot = FindSlot(slots, slotId);
                if (slot == null)
                {
                    return Task.CompletedTask;
                }

                slot.IsClaimed = false;
                // Release time drives both reuse order in ClaimAsync (newest first) and eviction
                // order (oldest first).
                slot.LastReleasedTicks = DateTime.UtcNow.Ticks;
                SchedulePersist();
            }
            return Task.CompletedTask;
        }

        private List<VulcanSlot> GetOrCreateSlots(Guid brainId)
        {
            if (!_slotsByBrain.TryGetValue(brainId, out List<VulcanSlot> slots))
            {
                slots = new List<VulcanSlot>();
                _slotsByBrain[brainId] = slots;
            }
            return slots;
        }

        private static VulcanSlot FindSlot(List<VulcanSlot> slots, int slotId)
        {
            foreach (VulcanSlot s in slots)
            {
                if (s.SlotId == slotId)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Returns one past the highest id, or 0 for an empty list. Ids 0, 3 and 7 give 8. If the
        /// slot holding the highest id is evicted, its id can be handed out again.
        /// </summary>
        private static int NextSlotId(List<VulcanSlot> slots)
        {
            int max = 0;
            foreach (VulcanSlot s in slots)
            {
                if (s.SlotId >= max)
                {
                    max = s.SlotId + 1;
                }
            }
            return max;
        }

        /// <summary>
        /// Coalesces persist writes with a one-shot debounce timer. The first dirty mark
        /// arms the timer; subsequent marks just push the flush window out, so a burst of
        /// expand / collapse commits collapses into a single <see cref="FlushToLocalStorageAsync"/>.
        /// </summary>
        private void SchedulePersist()
        {
            _persistDirty = true;
            if (_persistDebounceTimer == null)
            {
                // The timer callback discards the flush task, so a failing flush only logs. A
                // zero-length period makes it one-shot, and Change below restarts the 500 ms
                // window: three saves 200 ms apart flush once, about 900 ms after the first.
                _persistDebounceTimer = new Timer(_ => _ = FlushToLocalStorageAsync(),
                    null, PersistDebounceMs, Timeout.Infinite);
            }
            else
            {
                _persistDebounceTimer.Change(PersistDebounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread, not the caller's. Only serialization happens under the lock; the
        /// setItem round trip must stay outside it so callers never wait on JS.
        /// </summary>
        private async Task FlushToLocalStorageAsync()
        {
            string json;
            lock (_lock)
            {
                // A timer tick with nothing new to write returns here without serializing or
                // calling JS.
                if (!_persistDirty)
                    return;
                // The flag is cleared before the JS call, so a change made during the write sets
                // it again and schedules a fresh flush.
                _persistDirty = false;

                // Serialize inside the lock so the in-memory snapshot we ship to JS is
                // consistent with the latest write batch. The actual JS round trip happens
                // outside the lock below.
                try
                {
                    json = JsonSerializer.Serialize(_slotsByBrain);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create("Failed to serialize expanded-thoughts state: " + ex.Message));
                    return;
                }
            }

            try
            {
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", LocalStorageKey, json);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create("Failed to persist expanded-thoughts state to localStorage: " + ex.Message));
            }
        }

        /// <summary>
        /// Serialized as is to localStorage, so renaming a property drops previously saved state.
        /// IsClaimed is persisted but reset on load.
        /// </summary>
        private class VulcanSlot
        {
            public int SlotId { get; set; }
            public HashSet<Guid> ExpandedIds { get; set; } = new HashSet<Guid>();
            public bool IsClaimed { get; set; }
            public long LastReleasedTicks { get; set; }
        }
    }
}
