/*
 * Stores one value of a field definition for an entity, linking the field definition to its owner
 * through SourceId and SourceType. The value is kept as text and as a decimal in indexed columns,
 * and the class adds the field-specific columns to the shared SyncEntityBase model.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using WelreLio.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using IndexAttribute = WelreLio.Core.Data.IndexAttribute;

namespace WelreLio.Core.Model;

[DataContract]
[Table("FieldInstances")]
public sealed class FieldInstance : SyncEntityBase
{
    /// <summary>
    /// Kinds of owner an instance can belong to, persisted in SourceType as these numbers.
    /// </summary>
    public enum EntityType
    {
        Brain = 1,
        Thought = 2,
        Link = 3
    }

    /// <summary>
    /// Runs the shared registration first; under SQLite both Guid columns are stored as text.
    /// </summary>
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var model = modelBuilder.Entity<FieldInstance>();
        SyncEntityBase.BuildModel(isSqlite, model);

        if (isSqlite)
        {
            model.Property(i => i.FieldDefinitionId)
                .HasConversion<string>()
            ;
            model.Property(i => i.SourceId)
                .HasConversion<string>()
            ;
        }
    }

    [Index]
    [Column("FieldDefinitionId")]
    [DataMember(Name = "FieldDefinitionId")]
    public Guid FieldDefinitionId { get; set; }

    [Index]
    [Column("SourceId")]
    [DataMember(Name = "SourceId")]
    public Guid SourceId { get; set; }

    [Column("SourceType")]
    [DataMember(Name = "SourceType")]
    public EntityType SourceType { get; set; }

    [Index]
    [Column("TextValue")]
    [DataMember(Name = "TextValue")]
    public string? TextValue { get; set; }

    [Index]
    [Column("DecimalValue")]
    [DataMember(Name = "DecimalValue")]
    public decimal DecimalValue { get; set; }
}
