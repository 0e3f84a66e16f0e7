using Microsoft.Extensions.DependencyInjection;
using WelreLio.Client;
using WelreLio.Client.Data;
using WelreLio.Client.Migration;
using WelreLio.Client.Model;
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

    // The upgrade at start (DekuStartup's MigratePart2) on the app's platform runs the steps above
    // the stored schema version to their end, then stores the new version: from 41, step 42 has
    // removed the stored sync jobs by the time it returns.
    [Fact]
    public async Task UpgradeAtStart_RunsTheStepsAboveTheStoredVersion_AndStoresTheNewVersion()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var settings = services.GetRequiredService<CoreSettings>();
        settings.SchemaVersion = 41;
        var database = services.GetRequiredService<IClientDataConnectionManager>();
        await using (var conn = database.GetConnection())
        {
            await conn.InsertAsync(new PersistedClientSyncJob { Id = Guid.NewGuid(), Data = "{}" });
            await conn.SaveChangesAsync();
        }

        services.GetRequiredService<Migrator>().MigratePart2();

        Assert.Equal(42, settings.SchemaVersion);
        await using (var conn = database.GetConnection())
            Assert.Empty(await conn.GetAllAsync<PersistedClientSyncJob>());
    }
}
