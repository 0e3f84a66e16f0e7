using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Client;

public class CoreSettingsTests
{
    [Fact]
    public async Task AcceptedEula_IsStoredInTheClientDatabaseAndReadOnTheNextStart()
    {
        var configuration = TestEnvironment.CreateConfiguration();
        var platform = TestEnvironment.Platform;
        var database = new SqliteClientDataConnectionManager(configuration, platform, new EventBus());
        await database.EnsureSchemaCreatedAsync();

        var firstRun = new CoreSettings(database);
        Assert.False(firstRun.DidAcceptEula);
        firstRun.DidAcceptEula = true;
        await firstRun.FlushAsync();

        Assert.True(new CoreSettings(new SqliteClientDataConnectionManager(configuration, platform, new EventBus())).DidAcceptEula);
    }
}
