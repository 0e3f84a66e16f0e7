namespace WelreLio.Cloud.Core
{
    /// <summary>
    /// Defines a contract for a smart caching service that extends distributed caching 
    /// with in-memory optimizations and optional encryption for sensitive data
    /// </summary>
    public interface ISmartCache : IDisposable
    {
        /// <summary>
        /// Sets a value in both local and distributed cache synchronously - A helper function to force synchronous operation
        /// Good enough for simple cache stores, use asynchronous pattern by default if possible
        /// </summary>
        /// <param name="key">The key to store the value under</param>
        /// <param name="value">The value to store in the cache</param>
        /// <param name="category">The category for the data (used for encryption keys and distribution group)</param>
        void Set(string key, object value, string category);

        /// <summary>
        /// Asynchronously sets a value in both local and distributed cache
        /// </summary>
        /// <param name="key">The key to store the value under</param>
        /// <param name="value">The value to store in the cache</param>
        /// <param name="category">The category for the data (used for encryption keys and distribution group)</param>
        /// <returns>A task representing the asynchronous operation</returns>
        Task SetAsync(string key, object value, string category);

        /// <summary>
        /// Removes a value from both local and distributed cache synchronously - A helper function to force synchronous operation
        /// Good enough for simple cache stores, use asynchronous pattern by default if possible
        /// </summary>
        /// <param name="key">The key to remove</param>
        /// <param name="category">The category for distribution group identification</param>
        void Remove(string key, string category);

        /// <summary>
        /// Asynchronously removes a value from both local and distributed cache
        /// </summary>
        /// <param name="key">The key to remove</param>
        /// <param name="category">The category for distribution group identification</param>
        /// <returns>A task representing the asynchronous operation</returns>
        Task RemoveAsync(string key, string category);

        /// <summary>
        /// Gets a value with optional priority for peek local cache
        /// </summary>
        /// <typeparam name="T">The type of value to retrieve</typeparam>
        /// <param name="key">The key of the value to retrieve</param>
        /// <param name="category">The category for decryption keys and distribution group identification</param>
        /// <param name="useLocalCache">Whether to prioritize local cache</param>
        /// <returns>The cached value if found; otherwise, default value of type T</returns>
        T? Get<T>(string key, string category, bool useLocalCache = true);

        /// <summary>
        /// Asynchronously gets a value with optional priority for local cache
        /// </summary>
        /// <typeparam name="T">The type of value to retrieve</typeparam>
        /// <param name="key">The key of the value to retrieve</param>
        /// <param name="category">The category for decryption keys and distribution group identification</param>
        /// <param name="useLocalCache">Whether to prioritize local cache</param>
        /// <returns>
        /// A task representing the asynchronous operation, returning the cached value if found; 
        /// otherwise, default value of type T
        /// </returns>
        Task<T?> GetAsync<T>(string key, string category, bool useLocalCache = true);

        /// <summary>
        /// Gets a value indicating whether local caching is enabled
        /// </summary>
        /// <value>True if local caching is enabled; otherwise, false</value>
        bool IsLocalCacheEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether encryption is enabled
        /// </summary>
        /// <value>True if encryption is enabled; otherwise, false</value>
        bool IsEncryptionEnabled { get; }

        /// <summary>
        /// Gets the maximum age for items in the local cache
        /// </summary>
        /// <value>The maximum age as a TimeSpan</value>
        TimeSpan LocalCacheMaxAge { get; }

        /// <summary>
        /// Gets the maximum number of items allowed in the local cache
        /// </summary>
        /// <value>The maximum size of the local cache</value>
        int LocalCacheMaxSize { get; }
    }
}
