using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Core.Model;

/// <summary>
/// Marks a deleted entity so that sync can pass the deletion on; it keeps the entity's id.
/// </summary>
[DataContract]
[Table("Tombstones")]
public class Tombstone : SyncEntityBase
{
    /// <summary>
    /// The same numbers as <see cref="Model.EntityType"/>.
    /// </summary>
    public enum EntityType
    {
        Unknown = -1,
        Brain = 1,
        Thought = 2,
        Link = 3,
        Attachment = 4,
        BrainSetting = 5,
        CalendarEvent = 7,
        FieldInstance = 8,
        FieldDefinition = 9,
    }

    [DataMember(Name = "Type")]
    [Column("Type")]
    public EntityType Type { get; set; }

    public static Tombstone CreateNew(SyncEntityBase entity)
    {
        var now = DateTime.UtcNow;
        return new Tombstone
        {
            Id = entity.Id,
            BrainId = entity.BrainId,
            CreationDateTime = now,
            ModificationDateTime = now,
            Type = entity switch
            {
                Thought => EntityType.Thought,
                Link => EntityType.Link,
                Attachment => EntityType.Attachment,
                BrainSetting => EntityType.BrainSetting,
                CalendarEvent => EntityType.CalendarEvent,
                FieldInstance => EntityType.FieldInstance,
                FieldDefinition => EntityType.FieldDefinition,
                _ => EntityType.Unknown,
            },
        };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder) =>
        BuildModel(isSqlite, modelBuilder.Entity<Tombstone>());
}
