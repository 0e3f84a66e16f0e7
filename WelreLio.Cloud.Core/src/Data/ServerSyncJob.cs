using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Model;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// One sync of one brain for one client machine: its status, which worker holds it and the sizes
/// moved each way. SyncDataConnection updates the columns by SQL.
/// </summary>
public sealed class ServerSyncJob : SyncDataEntity
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ServerSyncJob>();
        BuildModel(isSqlite, entity);
        entity.ToTable("ServerSyncJobs");
        entity.Property(j => j.JobStatus).HasConversion<int>();
    }

    public Guid BrainId { get; set; }
    public Guid UserId { get; set; }
    public Guid ClientMachineId { get; set; }
    public SyncJobStatus JobStatus { get; set; }
    public bool IsLightSync { get; set; }
    public DateTime LocalSyncInitializationTime { get; set; }
    public Guid? CurrentWorkerId { get; set; }
    public DateTime? CurrentWorkerHeartbeatDateTime { get; set; }
    public long TotalBytesReceived { get; set; }
    public long TotalBytesSent { get; set; }
    public long ClientDeltaLength { get; set; }
    public bool MergeHasStarted { get; set; }
    public bool IsReadyToFinalize { get; set; }
    public bool IsServerDeltaReady { get; set; }
    public long ServerDeltaCompressedLength { get; set; }
    public long ServerDeltaUncompressedLength { get; set; }
    public DateTime? SuccessfulCompletionDateTime { get; set; }
}
