using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.FileSystem;

namespace VulcanShared.Model;

/// <summary>
/// Marks a <see cref="ClientInfo"/> property whose value lives in the client's cache (read and
/// written through <see cref="ClientInfo.Get{T}"/> and <see cref="ClientInfo.Set"/>); Clear
/// removes them all.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CachedPropertyAttribute : Attribute
{
}

/// <summary>
/// State of one client (a browser circuit, or the app itself), kept in an encrypted SmartCache so
/// that it outlives the component that set it. In the app there is one client, so its values are
/// kept under one fixed category and survive restarts; on a server each client has its own.
/// </summary>
public abstract class ClientInfo : IDisposable
{
    private static readonly ConcurrentDictionary<Guid, ClientInfo> _clients = new();

    private readonly ISmartCache _cache;
    private readonly string _category;

    protected ClientInfo(
        IHttpContextAccessor httpContextAccessor,
        SmartCacheFactory smartCacheFactory,
        BackendPlatformInfo backendPlatformInfo,
        CoreFilePathResolver coreFilePathResolver,
        VulcanConfiguration vulcanConfiguration)
    {
        _cache = smartCacheFactory.GetSmartCache(enableEncryption: true, maxSize: 1000, maxAge: TimeSpan.FromDays(365));
        _category = backendPlatformInfo.IsDeku ? "ClientInfo" : "ClientInfo." + ClientId;
        _clients[ClientId] = this;
    }

    public Guid ClientId { get; } = Guid.NewGuid();

    /// <summary>Null when no client with that id is alive.</summary>
    public static ClientInfo? ForClientId(Guid clientId) => _clients.TryGetValue(clientId, out var clientInfo) ? clientInfo : null;

    protected T Get<T>(string name, bool useLocalCache = true) => _cache.Get<T>(name, _category, useLocalCache);

    /// <summary>A null value removes the entry.</summary>
    protected void Set(string name, object value)
    {
        if (value == null)
            _cache.Remove(name, _category);
        else
            _cache.Set(name, value, _category);
    }

    /// <summary>Removes every [CachedProperty] value of this client.</summary>
    protected virtual void Clear()
    {
        foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (property.IsDefined(typeof(CachedPropertyAttribute)))
                _cache.Remove(property.Name, _category);
        }
    }

    public virtual void Dispose()
    {
        _clients.TryRemove(ClientId, out _);
        _cache.Dispose();
    }
}
