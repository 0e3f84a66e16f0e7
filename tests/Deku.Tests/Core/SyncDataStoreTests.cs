using System.Text;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;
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

    /// <summary>
    /// A sync job changed twice at the same time, as the upload's byte count and a status change
    /// during a sync: the job keeps both changes, and so does the database it is read back from.
    /// </summary>
    [Fact]
    public async Task SyncJobChangedTwiceAtOnce_KeepsBothChanges()
    {
        await using var services = await TestEnvironment.StartClientAsync();
        var created = (await services.GetRequiredService<IClientLogic>().CreateBrainAsync(Account.LOCAL_USER_ID, "Garden"))!;
        var brain = (await services.GetRequiredService<BrainProvider>().TryGetBrainsAsync(Account.LOCAL_USER_ID, false)).Single(b => b.Id == created.Id);
        var store = services.GetRequiredService<ClientSyncJobDataStore>();
        await store.InitializeAsync();
        var (_, job) = await store.TryInsertNewAsync(brain, SyncJobType.ClientUpload, false, false);

        for (var round = 1; round <= 20; round++)
        {
            var (bytes, status) = ((long)round, round % 2 == 0 ? ClientSyncJobStatus.UploadingLocalDelta : ClientSyncJobStatus.CreatingLocalDelta);
            await Task.WhenAll(Task.Run(() => store.UpdateBytesUploadedAsync(job, bytes)), Task.Run(() => store.UpdateJobStatusAsync(job, status, ClientSyncJobStatus.Pending)));
            Assert.Equal((bytes, status), (store.GetJob(brain).BytesUploaded, store.GetJob(brain).Status));
        }
        await store.InitializeAsync();
        Assert.Equal((20L, ClientSyncJobStatus.UploadingLocalDelta), (store.GetJob(brain).BytesUploaded, store.GetJob(brain).Status));
    }
}
