using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Client.Model;

/// <summary>
/// A brain of one user on this client. Its folder under the user's folder is named after BrainKey ("B" + BrainKeyInt).
/// </summary>
[Table("ClientBrains")]
public class ClientBrain : ClientEntityBase
{
    /// <summary>How long a cached brain thumbnail is used before it is made again.</summary>
    public static readonly TimeSpan THUMBNAIL_EXPIRATION = TimeSpan.FromDays(1);

    public bool AutoSync { get; set; }
    public Guid BrainId { get; set; }

    /// <summary>Unique across the client: a new brain's key is retried until its insert no longer
    /// breaks this index (ClientLogic.CreateBrainAsync, InitializeNewBrainBeforeImportAsync).</summary>
    [Column("BrainKey")]
    [WelreLio.Core.Data.Index(IsUnique = true)]
    public int BrainKeyInt { get; set; }

    [NotMapped]
    public string BrainKey => $"B{BrainKeyInt:D2}";

    public BrainStatus BrainStatus { get; set; }
    public int ConsecutiveSyncFailureCount { get; set; }
    public DateTime LastSyncDate { get; set; }
    public Guid UserId { get; set; }

    public static ClientBrain CreateNew(Guid brainId, Guid userId)
    {
        return new ClientBrain { Id = Guid.NewGuid(), BrainId = brainId, UserId = userId, LastSyncDate = DateTime.MinValue };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ClientBrain>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(b => b.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(b => b.UserId).HasConversion<string>().HasMaxLength(36);
            entity.Property(b => b.LastSyncDate).HasConversion(new DateTimeToTicksConverter());
        }
    }
}
