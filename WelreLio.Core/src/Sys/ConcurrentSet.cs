using System.Collections;
using System.Collections.Concurrent;

namespace WelreLio.Sys;

/// <summary>
/// A thread-safe set, kept as the keys of a concurrent dictionary.
/// </summary>
public class ConcurrentSet<T> : IEnumerable<T> where T : notnull
{
    private readonly ConcurrentDictionary<T, byte> _items = new();

    public int Count => _items.Count;

    public bool TryAdd(T item) => _items.TryAdd(item, 0);

    public bool TryRemove(T item) => _items.TryRemove(item, out _);

    public bool Contains(T item) => _items.ContainsKey(item);

    public void Clear() => _items.Clear();

    public IEnumerator<T> GetEnumerator() => _items.Keys.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
