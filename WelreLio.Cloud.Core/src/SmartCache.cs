using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Core.FileSystem;

namespace WelreLio.Cloud.Core;

/// <summary>
/// ISmartCache over an IDistributedCache: values are stored as JSON under "category:key", and
/// with encryption on, AES-encrypted with a key derived from the category and a random install key
/// kept in the SmartCache directory. A bounded local copy (max size, max age) serves repeated reads.
/// </summary>
public sealed class SmartCache : ISmartCache
{
    private readonly IDistributedCache distributedCache;
    private readonly CoreConfiguration configuration;
    private readonly ConcurrentDictionary<string, (DateTime stored, object value)> localCache = new();
    private byte[]? installKey;

    public SmartCache(IDistributedCache distributedCache, CoreConfiguration configuration, bool enableEncryption, int maxSize, TimeSpan maxAge)
    {
        this.distributedCache = distributedCache;
        this.configuration = configuration;
        IsEncryptionEnabled = enableEncryption;
        LocalCacheMaxSize = maxSize;
        LocalCacheMaxAge = maxAge;
    }

    public bool IsLocalCacheEnabled => LocalCacheMaxSize > 0;
    public bool IsEncryptionEnabled { get; }
    public TimeSpan LocalCacheMaxAge { get; }
    public int LocalCacheMaxSize { get; }

    public void Set(string key, object value, string category) => SetAsync(key, value, category).GetAwaiter().GetResult();

    public async Task SetAsync(string key, object value, string category)
    {
        string fullKey = category + ":" + key;
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        if (IsEncryptionEnabled)
            bytes = Encrypt(bytes, category);
        await distributedCache.SetAsync(fullKey, bytes, new DistributedCacheEntryOptions());
        SetLocal(fullKey, value);
    }

    public void Remove(string key, string category) => RemoveAsync(key, category).GetAwaiter().GetResult();

    public async Task RemoveAsync(string key, string category)
    {
        string fullKey = category + ":" + key;
        localCache.TryRemove(fullKey, out _);
        await distributedCache.RemoveAsync(fullKey);
    }

    public T? Get<T>(string key, string category, bool useLocalCache = true) => GetAsync<T>(key, category, useLocalCache).GetAwaiter().GetResult();

    public async Task<T?> GetAsync<T>(string key, string category, bool useLocalCache = true)
    {
        string fullKey = category + ":" + key;
        if (useLocalCache && localCache.TryGetValue(fullKey, out var local) && DateTime.UtcNow - local.stored < LocalCacheMaxAge && local.value is T cached)
            return cached;

        byte[]? bytes = await distributedCache.GetAsync(fullKey);
        if (bytes == null)
            return default;
        if (IsEncryptionEnabled)
            bytes = Decrypt(bytes, category);
        T? value = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        if (value != null)
            SetLocal(fullKey, value);
        return value;
    }

    /// <summary>
    /// Keeps at most LocalCacheMaxSize entries; when full, the oldest one is dropped first.
    /// </summary>
    private void SetLocal(string fullKey, object value)
    {
        if (!IsLocalCacheEnabled)
            return;
        localCache[fullKey] = (DateTime.UtcNow, value);
        while (localCache.Count > LocalCacheMaxSize)
        {
            var oldest = localCache.OrderBy(e => e.Value.stored).First();
            localCache.TryRemove(oldest.Key, out _);
        }
    }

    private byte[] GetKey(string category)
    {
        if (installKey == null)
        {
            string directory = Path.Combine(configuration.ApplicationDataDirectory, CoreFilePathResolver.SMART_CACHE_DIRECTORY_NAME);
            string path = Path.Combine(directory, "cache.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            installKey = File.ReadAllBytes(path);
        }
        return HMACSHA256.HashData(installKey, Encoding.UTF8.GetBytes(category));
    }

    /// <summary>
    /// Output is the 16-byte IV followed by the AES-CBC cipher text.
    /// </summary>
    private byte[] Encrypt(byte[] plain, string category)
    {
        using Aes aes = Aes.Create();
        aes.Key = GetKey(category);
        aes.GenerateIV();
        return aes.IV.Concat(aes.EncryptCbc(plain, aes.IV)).ToArray();
    }

    private byte[] Decrypt(byte[] data, string category)
    {
        using Aes aes = Aes.Create();
        aes.Key = GetKey(category);
        return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
    }

    public void Dispose()
    {
        localCache.Clear();
    }
}
