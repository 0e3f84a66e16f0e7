using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.VulcanShared;

public class ShortUseBrainContextCacheTests
{
    // A brain cached for the signed-in user and for callers without a user is deleted: neither
    // caller gets the deleted brain's context again.
    [Fact]
    public async Task DeletedBrain_IsNotReturnedAgain_ToAnyUserItWasCachedFor()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var brain = (await ((ClientLogic)services.GetRequiredService<IClientLogic>()).CreateBrainAsync(Account.LOCAL_USER_ID, "Garden"))!;
        var cache = services.GetRequiredService<ShortUseBrainContextCache>();
        var forUser = (await cache.TryGetBrainContextAsync(brain.Id, Account.LOCAL_USER_ID))!;
        var forNoUser = (await cache.TryGetBrainContextAsync(brain.Id, null))!;
        await cache.ReleaseBrainContextAsync(forUser);
        await cache.ReleaseBrainContextAsync(forNoUser);

        Assert.True((await services.GetRequiredService<BrainProvider>().DeleteLocalBrainAsync(brain.Id, Account.LOCAL_USER_ID)).IsSuccess());

        Assert.Null(await cache.TryGetBrainContextAsync(brain.Id, Account.LOCAL_USER_ID));
        Assert.Null(await cache.TryGetBrainContextAsync(brain.Id, null));
    }
}
