using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Core.Model;

/// <summary>
/// Base of the entities of a brain that take part in sync (thoughts, links, attachments, settings,
/// ...): the brain they belong to, their creation and modification times, and the sync
/// bookkeeping.
/// </summary>
[DataContract]
public abstract class SyncEntityBase : EntityBase
{
    [DataMember(Name = "BrainId")]
    [Column("BrainId")]
    public Guid BrainId { get; set; }

    [DataMember(Name = "CreationDateTime")]
    [Column("CreationDateTime")]
    public DateTime CreationDateTime { get; set; }

    [DataMember(Name = "ModificationDateTime")]
    [Column("ModificationDateTime")]
    public DateTime ModificationDateTime { get; set; }

    /// <summary>
    /// The sync that last brought this entity in. It and SyncUpdateDateTime are written into the
    /// files of an import, so the stamps the import's preprocessing puts on reach the store.
    /// </summary>
    [DataMember(Name = "SyncReceivedId")]
    [Column("SyncUpdateId")]
    public Guid? SyncReceivedId { get; set; }

    /// <summary>
    /// The sync that last sent this entity out.
    /// </summary>
    [Column("SyncSentId")]
    public Guid? SyncSentId { get; set; }

    [DataMember(Name = "SyncUpdateDateTime")]
    [Column("SyncUpdateDateTime")]
    public DateTime? SyncUpdateDateTime { get; set; }

    /// <summary>
    /// The mapping every sync entity shares. SQLite keeps Guids as text and dates as ticks.
    /// </summary>
    public static void BuildModel<T>(bool isSqlite, EntityTypeBuilder<T> builder) where T : SyncEntityBase
    {
        if (!isSqlite)
            return;

        builder.Property(e => e.Id).HasConversion<string>();
        builder.Property(e => e.BrainId).HasConversion<string>();
        builder.Property(e => e.SyncReceivedId).HasConversion<string>();
        builder.Property(e => e.SyncSentId).HasConversion<string>();
        builder.Property(e => e.CreationDateTime).HasConversion(new DateTimeToTicksConverter());
        builder.Property(e => e.ModificationDateTime).HasConversion(new DateTimeToTicksConverter());
        builder.Property(e => e.SyncUpdateDateTime).HasConversion(new DateTimeToTicksConverter());
    }
}
