using WelreLio.Core;
using WelreLio.Core.Model;

namespace Deku.Tests;

/// <summary>
/// The configuration and platform the app builds at start, pointed at a new temporary directory.
/// </summary>
internal static class TestEnvironment
{
    public static BackendPlatformInfo Platform { get; } =
        BackendPlatformInfo.Create("test-machine", new Version(1, 0), EnvironmentType.DekuClient, OsType.Unknown, new Version(1, 0), "test", "test");

    public static CoreConfiguration CreateConfiguration()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        return new CoreConfiguration
        {
            ApplicationDataDirectory = directory, ExtractedResourcesDirectory = directory, BrainDataDirectory = directory, SearchIndexDirectory = directory,
        };
    }
}
