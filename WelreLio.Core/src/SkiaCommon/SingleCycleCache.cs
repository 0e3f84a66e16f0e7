using System;
using System.Collections.Generic;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its caller (SkiaSharpGraphics' background cache): values are
    /// made by the factory on first Get and kept while each drawing cycle (BeginCycle..EndCycle)
    /// still asks for them; EndCycle drops, and disposes, every value the cycle did not use.
    /// </summary>
    public sealed class SingleCycleCache<TKey, TValue>
    {
        private readonly Func<TKey, TValue> factory;
        private readonly Dictionary<TKey, TValue> values = new();
        private readonly HashSet<TKey> usedThisCycle = new();

        public SingleCycleCache(Func<TKey, TValue> factory)
        {
            this.factory = factory;
        }

        public void BeginCycle()
        {
            usedThisCycle.Clear();
        }

        public TValue Get(TKey key)
        {
            usedThisCycle.Add(key);
            if (!values.TryGetValue(key, out var value))
            {
                value = factory(key);
                values[key] = value;
            }
            return value;
        }

        public void EndCycle()
        {
            var unused = new List<TKey>();
            foreach (var key in values.Keys)
            {
                if (!usedThisCycle.Contains(key))
                {
                    unused.Add(key);
                }
            }
            foreach (var key in unused)
            {
                (values[key] as IDisposable)?.Dispose();
                values.Remove(key);
            }
            usedThisCycle.Clear();
        }
    }
}
