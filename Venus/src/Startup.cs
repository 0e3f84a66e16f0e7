/*
 * Registers Venus services for dependency injection and builds the configuration from the two
 * Venus keys; a key that is missing leaves its property null.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Venus.CommandManager;
using Venus.Model;

namespace Venus;

public class Startup
{
    public static void ConfigureServices(IConfiguration builderConfiguration, IServiceCollection services)
    {
        var venusConfiguration = new VenusConfiguration
        {
            FaviconCachePath = builderConfiguration["Venus:FaviconCachePath"],
            FaviconServlet = builderConfiguration["Venus:FaviconServlet"]
        };
        services.AddSingleton(venusConfiguration);
        services.AddSingleton<FaviconManager>();
        // Scoped services get one instance per DI scope, while the singletons, including the
        // deletion queue, are shared by all.
        services.AddScoped<VenusSession>();
        services.AddScoped<VenusJS>();
        services.AddScoped<CommandStatusHub>();
        services.AddSingleton<TempFileDeletionHelper>();
    }
}
