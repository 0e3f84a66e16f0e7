using System;
using System.Collections.Generic;

namespace WelreLio.Client
{
    /// <summary>
    /// Per-brain sorted snapshot of thought
    /// names used by <see cref="VulcanUI.IsEligibleForSearchResultsCache"/> to answer
    /// "first match starting with a given prefix" queries in O(log N) instead of a full O(N)
    /// regex scan of ActiveThoughtMap.Values on every keystroke.
    ///
    /// Built off the UI thread by <c>OnThoughtsLoaded</c> and stored on <see cref="VulcanUI"/>,
    /// keyed by brain id. Lookups take a snapshot of the entry list reference; rebuilds replace
    /// the list reference atomically (no in-place mutation), so concurrent readers always see a
    /// consistent snapshot. Invalidation just clears the cached entry for the affected brain — the
    /// next query falls through to the regex path and triggers a rebuild in the background.
    /// </summary>
    internal sealed class ThoughtNameIndex
    {
        /// <summary>
        /// Lightweight match returned by <see cref="GetFirstStartingWith"/>.
        /// </summary>
        public readonly struct IndexMatch
        {
            public readonly Guid Id;
            public readonly string Name;

            public IndexMatch(Guid id, string name)
            {
                Id = id;
                Name = name;
            }
        }

        /// <summary>
        /// One row in the snapshot. <see cref="LowerName"/> is precomputed once at build time
        /// so prefix queries do a single StartsWith per candidate without lowercasing again.
        /// </summary>
        private readonly struct Entry
        {
            public readonly Guid Id;
            public readonly string Name;
            public readonly string LowerName;
            public readonly int ACType;
            public readonly bool IsForgotten;

            public Entry(Guid id, string name, int acType, bool isForgotten)
            {
                Id = id;
                Name = name;
                // Lowercasing here uses the invariant culture, and the query prefix is lowercased
                // the same way, so both sides compare consistently.
                LowerName = name.ToLowerInvariant();
                ACType = acType;
                IsForgotten = isForgotten;
            }
        }

        // Null until built. Set only via Rebuild(); replaced atomically so concurrent readers
        // either see the old snapshot or the new one — never a partially-built list.
        private volatile List<Entry> _entries;

        public bool IsBuilt => _entries != null;

        /// <summary>
        /// Build a fresh snapshot from the supplied (id, name, acType, isForgotten) tuples and
        /// store it as the current index for this brain. Caller pre-extracts these tuples off the
        /// UI thread, so this method does only a single linear walk plus one sort.
        /// </summary>
        public void Rebuild(List<(Guid Id, string Name, int ACType, bool IsForgotten)> source)
        {
            // Capacity is set to the full source size even though entries with empty names are
            // skipped and may leave it larger than needed.
            var entries = new List<Entry>(source.Count);
            foreach (var (id, name, acType, isForgotten) in source)
            {
                // Null or empty names are dropped because they can't match a non-empty prefix and
                // would break ToLowerInvariant.
                if (string.IsNullOrEmpty(name))
                    continue;
                entries.Add(new Entry(id, name, acType, isForgotten));
            }

            // Ordinal comparison matches what the regex path does (case-insensitive on the
            // already-lowercased LowerName), which keeps both code paths producing identical
            // results for the same prefix.
            entries.Sort((a, b) => string.CompareOrdinal(a.LowerName, b.LowerName));

            // Published only after sorting is done, so a reader never sees an unsorted list.
            // volatile makes the new reference visible to other threads.
            _entries = entries;
        }

        /// <summary>
        /// Clear the snapshot so the next query falls through to the regex path. Background
        /// rebuild is left to the caller (typically VulcanUI.HandleThoughtChange) so this stays
        /// a cheap synchronous "drop stale data" call.
        /// </summary>
        public void Invalidate()
        {
            _entries = null;
        }

        /// <summary>
        /// Find the shortest non-forgotten thought whose lowercased name starts with the given
        /// prefix, returning null if no match exists or the index hasn't been built yet.
        /// Binary search bisects to the first candidate; walks forward while the prefix still
        /// matches, tracking the shortest Name.Length.
        /// </summary>
        public IndexMatch? GetFirstStartingWith(string prefix, bool includeForgottenThoughts, bool shouldHidePrivateThoughts)
        {
            // An empty prefix returns null instead of matching every entry.
            if (string.IsNullOrEmpty(prefix))
                return null;

            var entries = _entries; // snapshot reference — safe even if Rebuild swaps mid-call
            if (entries == null || entries.Count == 0)
                return null;

            string lowerPrefix = prefix.ToLowerInvariant();
            // The entries are sorted by ordinal LowerName, so every name with this prefix sits in
            // one contiguous run starting at i. For example, with a b c d and prefix b, i is 1.
            int i = LowerBound(entries, lowerPrefix);

            int bestIdx = -1;
            int bestLen = int.MaxValue;

            for (int k = i; k < entries.Count; k++)
            {
                var e = entries[k];
                // The first entry that doesn't start with the prefix ends the run, so the scan
                // covers only matching rows plus one.
                if (!e.LowerName.StartsWith(lowerPrefix, StringComparison.Ordinal))
                    break;
                if (!includeForgottenThoughts && e.IsForgotten)
                    continue;
                if (shouldHidePrivateThoughts && e.ACType == 1)
                    continue;
                // A strict less-than means that among names of equal length, the first one in
                // sorted order wins. For example, "Ab" beats "Ac" for prefix "a".
                if (e.Name.Length < bestLen)
                {
                    bestLen = e.Name.Length;
                    bestIdx = k;
                }
            }

            // Still -1 when every match was filtered out by the forgotten or private flags.
            if (bestIdx < 0)
                return null;

            var best = entries[bestIdx];
            return new IndexMatch(best.Id, best.Name);
        }

        // Lower-bound search: returns the first index whose LowerName is >= `key` (ordinal).
        private static int LowerBound(List<Entry> list, string key)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi)
            {
                // Shifting the difference avoids the overflow that (lo + hi) / 2 could cause. The
                // result stays in [lo, hi).
                int mid = lo + ((hi - lo) >> 1);
                if (string.CompareOrdinal(list[mid].LowerName, key) < 0)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            // Returns list.Count when every name sorts before key, and then the caller's loop runs
            // zero times.
            return lo;
        }
    }
}
