/*
 * Size-bounded cache that evicts in rounds by age instead of per entry. Every Set, Get or
 * successful TryGetValue tags its key with the current generation. After generationSize Set calls,
 * the generation advances, wrapping after numGenerations. All keys tagged with the generation that
 * follows next in the ring, the oldest one, are then removed and disposed if disposable. Keys read
 * since then have been re-tagged, so they survive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using WelreLio.Sys.Logging;

namespace Keza.View
{
    public class SimpleCache<TKey, TValue>
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.SimpleCache");

        private ConcurrentDictionary<TKey, TValue> dictionary;
        private ConcurrentDictionary<TKey, int> generationLookup;
        private readonly int numGenerations;
        private readonly int generationSize;
        private int currentGeneration;
        private int currentGenerationInsertCount;

        public SimpleCache(int generationSize, int numGenerations = 1)
        {
            dictionary = new ConcurrentDictionary<TKey, TValue>();
            generationLookup = new ConcurrentDictionary<TKey, int>();
            this.generationSize = generationSize;
            this.numGenerations = numGenerations;
        }

        public List<TKey> GetKeysList()
        {
            return new List<TKey>(dictionary.Keys);
        }

        /// <summary>
        /// Renames a key, keeping its value and generation; nothing is disposed.
        /// </summary>
        public void Move(TKey from, TKey to)
        {
            if (dictionary.TryRemove(from, out TValue value))
            {
                dictionary[to] = value;
            }
            if (generationLookup.TryRemove(from, out int generation))
            {
                generationLookup[to] = generation;
            }
        }

        /// <summary>
        /// Reading refreshes the key's generation. A missing key makes the dictionary indexer
        /// throw.
        /// </summary>
        public TValue Get(TKey key)
        {
            generationLookup[key] = currentGeneration;
            return dictionary[key];
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (!dictionary.TryGetValue(key, out value))
                return false;
            generationLookup[key] = currentGeneration;
            return true;
        }

        /// <summary>
        /// Overwriting an existing key counts as an insert and does not dispose the value it
        /// replaces.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            dictionary[key] = value;
            generationLookup[key] = currentGeneration;
            currentGenerationInsertCount++;

            if (currentGenerationInsertCount >= generationSize)
                GenerationCrossed();
        }

        internal void Remove(TKey key)
        {
            dictionary.TryRemove(key, out TValue value);
            if (value is IDisposable)
                ((IDisposable)value).Dispose();
            generationLookup.TryRemove(key, out int prevGen);
        }

        /// <summary>
        /// Disposes every disposable value, then resets to an empty cache at generation 0.
        /// </summary>
        public void Clear()
        {
            foreach (TValue value in dictionary.Values)
            {
                if (value is IDisposable)
                    ((IDisposable)value).Dispose();
            }

            dictionary.Clear();
            generationLookup.Clear();
            currentGeneration = 0;
            currentGenerationInsertCount = 0;
        }

        /// <summary>
        /// Example with three generations: moving from 0 to 1 removes keys last tagged 2, which are
        /// two rounds old. With one generation, the current and evicted tags are both 0, so every
        /// round empties the whole cache, including the entry just set.
        /// </summary>
        private void GenerationCrossed()
        {
            currentGeneration++;
            currentGenerationInsertCount = 0;
            if (currentGeneration == numGenerations)
                currentGeneration = 0;

            int cachedGeneration = currentGeneration + 1;
            if (cachedGeneration == numGenerations)
                cachedGeneration = 0;

            List<TKey> toRemove = new List<TKey>();
            foreach (TKey key in generationLookup.Keys)
            {
                if (generationLookup[key] == cachedGeneration)
                    toRemove.Add(key);
            }
            foreach (TKey key in toRemove)
            {
                Remove(key);
            }
        }
    }
}
