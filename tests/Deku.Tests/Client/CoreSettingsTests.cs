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

    // A user's setting read again and again while the user's settings store is still being made and
    // seeded, as the settings load and the settings sync do at once on sign-in: every read waits for
    // the store and finds the seeded setting (empty text), none finds the store without its tables
    // or the setting.
    [Fact]
    public async Task UserSettingReadWhileTheUsersStoreIsSeeded_FindsTheSeededSetting()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var userMetaData = services.GetRequiredService<UserMetaDataManager>();
        Task<string?> Read() => Task.Run(() => userMetaData.GetUserSettingAsync(Account.LOCAL_USER_ID, UserSettingType.AutoDetectLanguage));
        var reads = new List<Task<string?>> { Read() };
        while (!reads[0].IsCompleted)
        {
            reads.Add(Read());
            await Task.Delay(1);
        }

        Assert.All(await Task.WhenAll(reads), value => Assert.Equal("", value));
    }

    // Pins and a brain's own settings changed as the first call for a user (its store not yet
    // opened this run, or unloaded on sign-out) open the user's store first and do their work.
    [Fact]
    public async Task PinsAndBrainSettingsChangedFirstForAUser_OpenTheUsersStore()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var userMetaData = services.GetRequiredService<UserMetaDataManager>();
        var (user, brain, thought) = (Account.LOCAL_USER_ID, Guid.NewGuid(), Guid.NewGuid());

        await userMetaData.CreateCustomPinAsync(brain, user, thought);
        Assert.Equal([new CustomPin(brain, thought, false)], await userMetaData.GetCustomPinsAsync(brain, user));
        userMetaData.UnloadUserMetaBrain(user);
        await userMetaData.ResetCustomPinsAsync(brain, user);
        Assert.Empty(await userMetaData.GetCustomPinsAsync(brain, user));
        userMetaData.UnloadUserMetaBrain(user);
        await userMetaData.RemoveCustomPinAsync(brain, user, thought);
        userMetaData.UnloadUserMetaBrain(user);
        await userMetaData.SetCustomBrainSettingsAsync(brain, user, new CustomBrainSettings { BrainId = brain });
        Assert.Equal(brain, (await userMetaData.GetCustomBrainSettingsAsync(brain, user))?.BrainId);
    }

    // The first brain made a favourite for a user, whose favourites setting is still the seeded
    // empty text, is stored as the one favourite.
    [Fact]
    public async Task FirstFavoriteBrain_IsStored()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var userMetaData = services.GetRequiredService<UserMetaDataManager>();
        var brain = Guid.NewGuid();

        await userMetaData.ToggleFavoriteBrainAsync(brain, Account.LOCAL_USER_ID);

        Assert.Equal($"[\"{brain}\"]", await userMetaData.GetUserSettingAsync(Account.LOCAL_USER_ID, UserSettingType.FavoriteBrainsIdsList));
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
