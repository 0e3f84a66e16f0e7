using Deku.Services;
using WelreLio.Client.Data;
using WelreLio.Core;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Services;

public class DekuAllowProProviderTests
{
    [Fact]
    public async Task StoredLicenceDates_GrantNoProWithoutAValidLicenceCheck()
    {
        var configuration = TestEnvironment.CreateConfiguration();
        var platform = TestEnvironment.Platform;
        var database = new SqliteClientDataConnectionManager(configuration, platform, new EventBus());
        await database.EnsureSchemaCreatedAsync();
        var settings = new DesktopSettings(database, platform);
        var provider = new DekuAllowProProvider(settings, platform);

        Assert.False(provider.AllowPro);

        settings.LVUntil = DateTime.UtcNow.AddYears(1);
        settings.LVer = 0;
        settings.LHCheck = "not-a-licence";
        settings.AccountType = AccountType.TeamBrain;
        await settings.FlushAsync();

        Assert.False(provider.AllowPro);
        Assert.False(provider.GetAllowPro(Guid.NewGuid()));
        Assert.False(provider.AllowTeamBrain);
    }
}
