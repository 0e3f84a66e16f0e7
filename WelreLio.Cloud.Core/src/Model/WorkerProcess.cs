using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// <para>
/// A task worker process may have one or more threads (our tasks workers),<br/>
/// each running exactly one background task at a time.
/// </para>
/// </summary>
public sealed class WorkerProcess : SyncDataEntity
{
    /// <summary>
    /// <para>Main entry-point.</para>
    /// </summary>
    /// <param name="isSqlite">From Configuration.DatabaseKind.</param>
    /// <param name="modelBuilder">The builder.</param>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        // Maps WorkerProcesses, with the same SyncDataEntity base handling as TaskWorker.
        EntityTypeBuilder<WorkerProcess> entity = modelBuilder.Entity<WorkerProcess>();
        // The base mapping runs before the table name and converters.
        BuildModel(isSqlite, entity);
        entity.ToTable("WorkerProcesses");

        // On SQLite both timestamps are stored as ticks. HeartbeatDateTime is non-nullable, unlike
        // the worker's heartbeat, so it always has a value.
        if (isSqlite)
        {
            //DateTime
            entity.Property(m => m.InitializationDateTime).HasConversion<long>(new DateTimeToTicksConverter());

            //DateTime
            entity.Property(m => m.HeartbeatDateTime).HasConversion<long>(new DateTimeToTicksConverter());
        }
    }

    /// <summary>
    /// <para>
    /// What kind of process is this?<br/>
    /// This is just for debugging purpose.
    /// </para>
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// <para>When this process started.</para>
    /// </summary>
    public DateTime InitializationDateTime { get; set; }

    /// <summary>
    /// <para>Latest UTC time on heartbeat.</para>
    /// </summary>
    public DateTime HeartbeatDateTime { get; set; }

    /// <summary>
    /// <para>Indicates whether the sub-processes are accepting work.</para>
    /// </summary>
    public bool IsAcceptingWork { get; set; }
}
