namespace WelreLio.Sys;

/// <summary>
/// A cache of at most <c>capacity</c> items that drops the least recently used one when full.
/// With reference counting, <see cref="Get"/> and <see cref="Add"/> mark an item in use until it
/// is handed back with <see cref="Release"/>, and only items nobody uses are dropped (the cache
/// may then hold more than its capacity for a while). <see cref="OnItemRemoved"/> tells about
/// each dropped item. Not thread-safe: callers serialise access.
/// </summary>
public class LRUCache<TKey, TValue> where TKey : notnull
{
    private sealed class Entry
    {
        public required TKey Key { get; init; }
        public required TValue Value { get; init; }
        public int UseCount { get; set; }
    }

    private readonly int capacity;
    private readonly bool referenceCounted;
    private readonly Dictionary<TKey, LinkedListNode<Entry>> map = new();
    // Most recently used first.
    private readonly LinkedList<Entry> order = new();

    public event EventHandler<TValue>? OnItemRemoved;

    public LRUCache(int capacity, bool referenceCounted = false)
    {
        this.capacity = Math.Max(1, capacity);
        this.referenceCounted = referenceCounted;
    }

    public int Count => map.Count;

    /// <summary>The cached value (now in use, when counting), or default when absent.</summary>
    public TValue? Get(TKey key)
    {
        if (!map.TryGetValue(key, out var node))
            return default;
        order.Remove(node);
        order.AddFirst(node);
        if (referenceCounted)
            node.Value.UseCount++;
        return node.Value.Value;
    }

    public bool ContainsKey(TKey key) => map.ContainsKey(key);

    /// <summary>Adds (or replaces) the value, in use when counting, and drops unused old items beyond capacity.</summary>
    public void Add(TKey key, TValue value)
    {
        if (map.TryGetValue(key, out var existing))
        {
            order.Remove(existing);
            map.Remove(key);
            if (!ReferenceEquals(existing.Value.Value, value))
                OnItemRemoved?.Invoke(this, existing.Value.Value);
        }
        var node = order.AddFirst(new Entry { Key = key, Value = value, UseCount = referenceCounted ? 1 : 0 });
        map[key] = node;
        Trim();
    }

    /// <summary>Hands back a value got from the cache; once unused it may be dropped.</summary>
    public void Release(TValue value)
    {
        if (!referenceCounted)
            return;
        var node = order.First;
        while (node != null)
        {
            if (EqualityComparer<TValue>.Default.Equals(node.Value.Value, value))
            {
                if (node.Value.UseCount > 0)
                    node.Value.UseCount--;
                break;
            }
            node = node.Next;
        }
        Trim();
    }

    /// <summary>
    /// Takes the key's item out of the cache. An unused item is reported removed; one still in
    /// use is only forgotten (its users keep it).
    /// </summary>
    public bool Remove(TKey key)
    {
        if (!map.Remove(key, out var node))
            return false;
        order.Remove(node);
        if (node.Value.UseCount == 0)
            OnItemRemoved?.Invoke(this, node.Value.Value);
        return true;
    }

    /// <summary>Drops every item nobody uses.</summary>
    public void FlushAllUnused()
    {
        foreach (var node in EnumerateNodesFromOldest().Where(n => n.Value.UseCount == 0).ToList())
            Drop(node);
    }

    private void Trim()
    {
        if (map.Count <= capacity)
            return;
        foreach (var node in EnumerateNodesFromOldest().ToList())
        {
            if (map.Count <= capacity)
                break;
            if (node.Value.UseCount == 0)
                Drop(node);
        }
    }

    private IEnumerable<LinkedListNode<Entry>> EnumerateNodesFromOldest()
    {
        for (var node = order.Last; node != null; node = node.Previous)
            yield return node;
    }

    private void Drop(LinkedListNode<Entry> node)
    {
        order.Remove(node);
        map.Remove(node.Value.Key);
        OnItemRemoved?.Invoke(this, node.Value.Value);
    }
}
