using System.Text;
using Microsoft.Extensions.DependencyInjection;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using Xunit;

namespace Deku.Tests.Core;

public class SyncDataStoreTests
{
    /// <summary>A sync file unpacked again, now shorter, as a retried sync job does.</summary>
    [Fact]
    public async Task FileWrittenAgain_HoldsOnlyTheNewContent()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var store = services.GetRequiredService<ISyncDataStore>();
        var syncId = Guid.NewGuid();

        foreach (var content in new[] { "Apple trees\nPear trees\n", "Apple trees\n" })
        {
            await using var stream = await store.GetStreamAsync(syncId, SyncDataType.Remote, "thoughts.json", FileAccess.Write, 0, 0);
            await stream.WriteAsync(Encoding.UTF8.GetBytes(content));
        }

        using var reader = await store.GetReaderAsync(syncId, SyncDataType.Remote, "thoughts.json");
        Assert.Equal("Apple trees\n", await reader.ReadToEndAsync());
    }
}
