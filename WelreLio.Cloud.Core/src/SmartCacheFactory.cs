using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using WelreLio.Core;
using WelreLio.Sys;

namespace WelreLio.Cloud.Core;

/// <summary>
/// Factory class for creating SmartCache instances with dependencies resolved from IServiceProvider.
/// </summary>
public class SmartCacheFactory
{
    private readonly IServiceProvider _serviceProvider;

    public SmartCacheFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Creates a SmartCache instance with dependencies resolved from the IServiceProvider.
    /// </summary>
    public ISmartCache GetSmartCache(bool enableEncryption, int maxSize, TimeSpan maxAge)
    {
        // Resolved on every call rather than in the constructor. GetRequiredService throws
        // InvalidOperationException when either service is not registered.
        var distributedCache = _serviceProvider.GetRequiredService<IDistributedCache>();
        var configuration = _serviceProvider.GetRequiredService<CoreConfiguration>();

        // Each call returns a new instance. maxSize and maxAge are passed through unchecked.
        return new SmartCache(distributedCache, configuration, enableEncryption, maxSize, maxAge);
    }
}
