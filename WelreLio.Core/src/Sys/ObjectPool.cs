using System.Collections.Concurrent;

namespace WelreLio.Sys;

/// <summary>
/// Keeps objects that are done with so they can be handed out again instead of new ones.
/// </summary>
public class ObjectPool<T> where T : class, new()
{
    private readonly ConcurrentBag<T> _items = new();

    public T Get() => _items.TryTake(out var item) ? item : new T();

    public void Put(T item) => _items.Add(item);
}
