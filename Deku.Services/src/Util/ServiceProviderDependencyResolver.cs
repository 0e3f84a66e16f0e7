using WelreLio.Core;

namespace Deku.Services.Util;

/// <summary>
/// IDependencyResolver over the app's service provider: Core services resolve what they need
/// mid-flow from the same container that built them.
/// </summary>
public class ServiceProviderDependencyResolver : IDependencyResolver
{
    private readonly IServiceProvider _serviceProvider;

    public ServiceProviderDependencyResolver(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public T Resolve<T>() where T : class => _serviceProvider.GetRequiredService<T>();

    public object Resolve(Type type) => _serviceProvider.GetRequiredService(type);
}
