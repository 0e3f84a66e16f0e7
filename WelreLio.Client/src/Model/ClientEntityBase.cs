using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WelreLio.Client.Model;

/// <summary>
/// Base of the rows of the client (meta) database: a Guid key named Id, stored as text on SQLite.
/// </summary>
public abstract class ClientEntityBase
{
    [Key]
    [Column("Id")]
    public Guid Id { get; set; }

    public static void BuildModel<T>(bool isSqlite, EntityTypeBuilder<T> entity) where T : ClientEntityBase
    {
        if (isSqlite)
            entity.Property(e => e.Id).HasConversion<string>().HasMaxLength(36);
    }
}
