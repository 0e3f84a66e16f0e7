using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Core.Model;

/// <summary>
/// A point in a brain's history that two sides of a sync have both seen: changes after its time
/// are what the next sync exchanges.
/// </summary>
[DataContract]
[Table("SyncPoints")]
public class SyncPoint : SyncEntityBase
{
    [DataMember(Name = "SyncPointDateTime")]
    [Column("SyncPointDateTime")]
    public DateTime? NullableSyncPointDateTime { get; set; }

    [NotMapped]
    public DateTime SyncPointDateTime
    {
        get => NullableSyncPointDateTime ?? DateTime.MinValue;
        set => NullableSyncPointDateTime = value;
    }

    public static SyncPoint CreateNew(Guid id, Guid brainId, DateTime syncPointDateTime)
    {
        var now = DateTime.UtcNow;
        return new SyncPoint
        {
            Id = id,
            BrainId = brainId,
            CreationDateTime = now,
            ModificationDateTime = now,
            NullableSyncPointDateTime = syncPointDateTime,
        };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var builder = modelBuilder.Entity<SyncPoint>();
        BuildModel(isSqlite, builder);
        if (isSqlite)
            builder.Property(s => s.NullableSyncPointDateTime).HasConversion(new DateTimeToTicksConverter());
    }
}
