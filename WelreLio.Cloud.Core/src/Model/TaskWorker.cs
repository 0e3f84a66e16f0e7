using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// <para><b>Role:</b> One single worker that process one task at a time.</para>
/// </summary>
public sealed class TaskWorker : SyncDataEntity
{
    /// <summary>
    /// <para>Main entry-point.</para>
    /// </summary>
    /// <param name="isSqlite">From Configuration.DatabaseKind.</param>
    /// <param name="modelBuilder">The builder.</param>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        // Maps the worker entity; the base-class overload must run before the worker-specific
        // properties are configured.
        var entity = modelBuilder.Entity<TaskWorker>();
        // Applies the shared SyncDataEntity mapping for the same entity, so base columns follow
        // the same SQLite rules as this class.
        BuildModel(isSqlite, entity);
        // The table name is fixed here; renaming it changes the schema.
        entity.ToTable("TaskWorkers");

        //TaskWorkerState
        entity.Property(w => w.State).HasConversion<byte>();

        //TaskWorkerType
        entity.Property(w => w.Type).HasConversion<byte>();

        //TimeSpan
        entity.Property(w => w.TotalWorkingTime).HasConversion<long>(new TimeSpanToTicksConverter());

        // On SQLite both timestamps are stored as ticks, for example 1 second = 10,000,000 ticks,
        // so ordering and comparison work on an integer column. On other providers the native date
        // type is used. The nullable heartbeat stays null in the column when unset.
        if (isSqlite)
        {
            //DateTime
            entity.Property(w => w.InitializationDateTime).HasConversion<long>(new DateTimeToTicksConverter());

            //DateTime?
            entity.Property(w => w.WorkingHeartbeatDateTime).HasConversion(new DateTimeToTicksConverter());
        }
    }

    /// <summary>
    /// <para>Guid of the parent processs.</para>
    /// </summary>
    public Guid ProcessId { get; set; }

    /// <summary>
    /// <para>The task worker type.</para>
    /// </summary>
    public TaskWorkerType Type { get; set; }

    /// <summary>
    /// <para>When the thread start.</para>
    /// </summary>
    public DateTime InitializationDateTime { get; set; }

    /// <summary>
    /// <para>Total time processing a job.</para>
    /// </summary>
    public TimeSpan TotalWorkingTime { get; set; }

    /// <summary>
    /// <para>The current state.</para>
    /// </summary>
    public TaskWorkerState State { get; set; }

    /// <summary>
    /// <para>Initialized to null at start and to UtcNow when start working on a job.</para>
    /// </summary>
    public DateTime? WorkingHeartbeatDateTime { get; set; }

    /// <summary>
    /// <para>The sync job being worked on; null when idle.</para>
    /// </summary>
    public Guid? CurrentJobId { get; set; }
}
