using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// A queued sync job kept across restarts; Id is the job key and Data the serialized job.
/// </summary>
[Table("ClientSyncJobs")]
public class PersistedClientSyncJob : ClientEntityBase
{
    public string? Data { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        BuildModel(isSqlite, modelBuilder.Entity<PersistedClientSyncJob>());
    }
}
