using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Core.Model;

/// <summary>
/// A named field that thoughts and links of a brain can carry values for (see
/// <see cref="FieldInstance"/>).
/// </summary>
[DataContract]
[Table("FieldDefinitions")]
public class FieldDefinition : SyncEntityBase
{
    [DataMember(Name = "Name")]
    [Column("Name")]
    public string? Name { get; set; }

    [DataMember(Name = "DataType")]
    [Column("DataType")]
    public FieldDataType DataType { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder) =>
        BuildModel(isSqlite, modelBuilder.Entity<FieldDefinition>());
}
