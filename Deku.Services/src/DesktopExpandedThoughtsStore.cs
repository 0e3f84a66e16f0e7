/*
 * Keeps, for each brain id, a list of numbered slots in DesktopSettings, where each slot holds a
 * set of expanded thought ids and a claimed flag. Callers claim or create a slot, read it with
 * PeekAsync, write it with SaveAsync and finally release it. Every public method works under one
 * shared lock, and the mutating ones assign the dictionary back through the settings setter.
 * Construction first resets claim flags to match the slot ids recorded on persisted tabs. Sets
 * handed in or out are copied, so a caller's edits reach stored state only through SaveAsync.
 */
using WelreLio.Client.ShadowPlex;

namespace Deku.Services;

/// <summary>
/// Desktop implementation of IExpandedThoughtsStore that persists slots to DesktopSettings.
/// This allows desktop clients to maintain per-brain expand/collapse state across restarts.
/// </summary>
public class DesktopExpandedThoughtsStore : IExpandedThoughtsStore {
    private readonly DesktopSettings _settings;
    private readonly object _lock = new();
    /// <summary>
    /// Caps the slots kept per brain, but claimed slots are never evicted, so a list can stay above
    /// this count when every slot is claimed.
    /// </summary>
    private const int MaxSlotsPerBrain = 16;

    public DesktopExpandedThoughtsStore(DesktopSettings settings) {
        _settings = settings;
        // Runs before any claim can happen, so claim flags left over from an earlier run reflect
        // only the tabs that were actually saved.
        ReconcileClaimsWithPersistedTabs();
        }

    /// <summary>
    /// On startup, sync claimed slots with tabs that were actually persisted to disk.
    /// This ensures that if the app crashed before tabs were saved, orphaned claimed slots
    /// don't persist with phantom expanded IDs, and slots for persisted tabs are properly claimed.
    /// </summary>
    private void ReconcileClaimsWithPersistedTabs() {
        lock (_lock) {
            // Collect all slotIds that are actually persisted in PersistentTabState
            HashSet<(Guid brainId, int slotId)> persistedSlots = new HashSet<(Guid, int)>();
            if (_settings.PersistentApplicationState != null) {
                foreach (var window in _settings.PersistentApplicationState) {
                    if (window?.TabStates != null) {
                        foreach (var tab in window.TabStates) {
                            // Tabs without a slot id or with an empty brain id are skipped. Keying
                            // on the (brain, slot) pair keeps equal slot ids under different
                            // brains distinct.
                            if (tab != null && tab.ExpandedThoughtsSlotId.HasValue && tab.BrainId != Guid.Empty) {
                                persistedSlots.Add((tab.BrainId, tab.ExpandedThoughtsSlotId.Value));
                            }
                        }
                    }
                }
            }

            // Reconcile: only keep claims for slots that are actually persisted
            var slottesByBrain = _settings.ExpandedThoughtsSlotsByBrain;
            bool changed = false;
            // All slots released in this pass share one timestamp.
            long now = DateTime.UtcNow.Ticks;
            
            // Example: brain A has claimed slots 0 and 1, and only (A, 1) is on a persisted tab,
            // so slot 0 is released and stamped while slot 1 stays claimed. Claimed slots of a
            // brain with no persisted tab are all released.
            foreach (var kvp in slottesByBrain) {
                var brainId = kvp.Key;
                var slots = kvp.Value;
                
                foreach (var slot in slots) {
                    bool isActuallyPersisted = persistedSlots.Contains((brainId, slot.SlotId));
                    if (isActuallyPersisted && !slot.IsClaimed) {
                        // Slot is persisted but not claimed—claim it now
                        slot.IsClaimed = true;
                        changed = true;
                    } else if (!isActuallyPersisted && slot.IsClaimed) {
                        // Free stale claims for non-persisted slots (legacy/incomplete data)
                        // Release and timestamp them for dormancy-based eviction
                        slot.IsClaimed = false;
                        slot.LastReleasedTicks = now;
                        changed = true;
                    }
                }
            }

            // The dictionary goes back to settings only when some flag actually changed.
            if (changed) {
                _settings.ExpandedThoughtsSlotsByBrain = slottesByBrain;
            }
        }
    }

    /// <summary>
    /// Nothing to load here, because the constructor has already read and reconciled the settings.
    /// </summary>
    public Task InitializeAsync() {
        return Task.CompletedTask;
    }

    /// <summary>
    /// A preferred id that matches an existing slot is taken whether or not that slot is already
    /// claimed. A preferred id with no match falls through to the search below.
    /// </summary>
    public Task<ExpandedThoughtsClaim?> ClaimAsync(Guid brainId, int? preferredSlotId = null) {
        lock (_lock) {
            var slotsByBrain = _settings.ExpandedThoughtsSlotsByBrain;
            // An unknown brain gets an empty list stored under its key, so any claim adds that
            // brain to the dictionary.
            if (!slotsByBrain.TryGetValue(brainId, out var slots)) {
                slots = new List<ExpandedThoughtsSlot>();
                slotsByBrain[brainId] = slots;
            }

            // Try preferred slot first
            ExpandedThoughtsSlot? preferred = preferredSlotId.HasValue
                ? FindSlot(slots, preferredSlotId.Value)
                : null;
            
            // Choose a slot: the preferred one, otherwise the unclaimed slot that was
            // released most recently (by LastReleasedTicks).
            var availableSlot = preferred;
            if (availableSlot == null) {
                foreach (var slot in slots) {
                    if (slot.IsClaimed) continue;
                    // The strict comparison keeps the earliest slot among equal timestamps.
                    // Example: unclaimed slot 2 with ticks 0 and slot 0 with ticks 500 gives slot
                    // 0.
                    if (availableSlot == null || slot.LastReleasedTicks > availableSlot.LastReleasedTicks) {
                        availableSlot = slot;
                    }
                }
            }
            
            // If no unclaimed slot found, create a new one
            if (availableSlot == null) {
                // The new id is the highest existing id plus one, so gaps are never reused. Ids 0,
                // 1 and 5 give 6, and an empty list gives 0.
                int nextSlotId = 0;
                foreach (var slot in slots) {
                    if (slot.SlotId >= nextSlotId) nextSlotId = slot.SlotId + 1;
                }
                availableSlot = new ExpandedThoughtsSlot { SlotId = nextSlotId, ExpandedIds = new HashSet<Guid>(), IsClaimed = true, LastReleasedTicks = 0 };
                slots.Add(availableSlot);
                // The cap is applied after adding, and the new slot is already claimed, so it
                // cannot be the one evicted.
                EnforceSlotCap(slots);
            }
            else {
                availableSlot.IsClaimed = true;
            }

            _settings.ExpandedThoughtsSlotsByBrain = slotsByBrain;

            // The caller receives a copy. A null ExpandedIds on the stored slot comes back as an
            // empty set.
            return Task.FromResult<ExpandedThoughtsClaim?>(new ExpandedThoughtsClaim {
                SlotId = availableSlot.SlotId,
                ExpandedThoughtIds = new HashSet<Guid>(availableSlot.ExpandedIds ?? new HashSet<Guid>())
                });
            }
        }

    /// <summary>
    /// Unlike ClaimAsync, this always adds a fresh slot and ignores existing unclaimed ones. The
    /// initial ids are copied in, and null becomes empty.
    /// </summary>
    public Task<ExpandedThoughtsClaim?> CreateSlotAsync(Guid brainId, HashSet<Guid>? initialExpandedThoughtIds) {
        lock (_lock) {
            var slotsByBrain = _settings.ExpandedThoughtsSlotsByBrain;
            if (!slotsByBrain.TryGetValue(brainId, out var slots)) {
                slots = new List<ExpandedThoughtsSlot>();
                slotsByBrain[brainId] = slots;
            }

            int nextSlotId = 0;
            foreach (var slot in slots) {
                if (slot.SlotId >= nextSlotId) nextSlotId = slot.SlotId + 1;
            }

            var newSlot = new ExpandedThoughtsSlot {
                SlotId = nextSlotId,
                ExpandedIds = initialExpandedThoughtIds == null ? new HashSet<Guid>() : new HashSet<Guid>(initialExpandedThoughtIds),
                IsClaimed = true,
                LastReleasedTicks = 0
                };
            slots.Add(newSlot);
            EnforceSlotCap(slots);

            _settings.ExpandedThoughtsSlotsByBrain = slotsByBrain;

            return Task.FromResult<ExpandedThoughtsClaim?>(new ExpandedThoughtsClaim {
                SlotId = newSlot.SlotId,
                ExpandedThoughtIds = new HashSet<Guid>(newSlot.ExpandedIds)
                });
            }
        }

    /// <summary>
    /// Does not look at the claim flag. An unknown brain or slot, or a null id set, yields a new
    /// empty set rather than null.
    /// </summary>
    public Task<HashSet<Guid>> PeekAsync(Guid brainId, int slotId) {
        lock (_lock) {
            if (!_settings.ExpandedThoughtsSlotsByBrain.TryGetValue(brainId, out var slots)) {
                return Task.FromResult(new HashSet<Guid>());
            }

            var slot = FindSlot(slots, slotId);
            if (slot == null || slot.ExpandedIds == null) {
                return Task.FromResult(new HashSet<Guid>());
            }

            return Task.FromResult(new HashSet<Guid>(slot.ExpandedIds));
        }
    }

    /// <summary>
    /// An unknown brain or slot is ignored without error, and the claim flag is not checked. The
    /// stored set is a copy, with null saved as empty.
    /// </summary>
    public Task SaveAsync(Guid brainId, int slotId, HashSet<Guid>? expandedThoughtIds) {
        lock (_lock) {
            var slotsByBrain = _settings.ExpandedThoughtsSlotsByBrain;
            if (!slotsByBrain.TryGetValue(brainId, out var slots)) return Task.CompletedTask;

            var slot = FindSlot(slots, slotId);
            if (slot == null) return Task.CompletedTask;

            slot.ExpandedIds = expandedThoughtIds == null
                ? new HashSet<Guid>()
                : new HashSet<Guid>(expandedThoughtIds);

            _settings.ExpandedThoughtsSlotsByBrain = slotsByBrain;
        }

        return Task.CompletedTask;
    }

    public Task ReleaseAsync(Guid brainId, int slotId) {
        lock (_lock) {
            var slotsByBrain = _settings.ExpandedThoughtsSlotsByBrain;
            if (!slotsByBrain.TryGetValue(brainId, out var slots)) return Task.CompletedTask;

            var slot = FindSlot(slots, slotId);
            if (slot == null) return Task.CompletedTask;

            slot.IsClaimed = false;
            // Stamping the current time makes this slot the first one ClaimAsync reuses and the
            // last one EnforceSlotCap evicts.
            slot.LastReleasedTicks = DateTime.UtcNow.Ticks;

            _settings.ExpandedThoughtsSlotsByBrain = slotsByBrain;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Linear scan that returns the first slot with a matching id.
    /// </summary>
    private static ExpandedThoughtsSlot? FindSlot(List<ExpandedThoughtsSlot> slots, int slotId) {
        foreach (var slot in slots) {
            if (slot.SlotId == slotId) return slot;
        }

        return null;
    }

    private static void EnforceSlotCap(List<ExpandedThoughtsSlot> slots) {
        // Each pass removes one slot. Example: 18 slots with unclaimed ticks 10, 20 and 30 lose
        // the 10 slot and then the 20 slot, stopping at 16.
        while (slots.Count > MaxSlotsPerBrain) {
            ExpandedThoughtsSlot? evictionCandidate = null;
            foreach (var slot in slots) {
                if (slot.IsClaimed) continue;

                // Pick the unclaimed slot released longest ago. Claimed slots still hold
                // live state and are never evicted.
                if (evictionCandidate == null || slot.LastReleasedTicks < evictionCandidate.LastReleasedTicks) {
                    evictionCandidate = slot;
                }
            }

            // Every slot is claimed — nothing to evict.
            if (evictionCandidate == null) return;

            slots.Remove(evictionCandidate);
        }
    }
}
