using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace WelreLio.Sys;

/// <summary>
/// A thread-safe store that keeps each value as JSON, so what comes out is a copy of what was put
/// in: later changes on either side do not reach the other.
/// </summary>
public class ConcurrentSerializedKeyStore<TKey, TValue> where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, string> _items = new();

    public void Set(TKey key, TValue value) => _items[key] = JsonConvert.SerializeObject(value);

    /// <summary>
    /// Throws <see cref="KeyNotFoundException"/> for a key that was never set.
    /// </summary>
    public TValue Get(TKey key) => JsonConvert.DeserializeObject<TValue>(_items[key])!;

    public TValue? GetOrDefault(TKey key) =>
        _items.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<TValue>(json) : default;

    public bool Remove(TKey key) => _items.TryRemove(key, out _);
}
