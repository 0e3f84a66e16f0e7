/*
 * Supplies activity database contexts that all point at the same application data directory,
 * creating one whenever GetDbContext is called.
 */
using VulcanShared.Model.ActivityLogging;

namespace Deku.Services.Model.ActivityLogging;

public sealed class DekuActivityDbContextFactory : IActivityDbContextFactory
{
    private readonly string _applicationDataDirectory;

    public DekuActivityDbContextFactory(string applicationDataDirectory)
    {
        _applicationDataDirectory = applicationDataDirectory;
    }

    public ActivityDbContext GetDbContext()
    {
        // Each call builds a new context, so no context is cached or shared between callers.
        return new DekuActivityDbContext(_applicationDataDirectory);
    }

}
