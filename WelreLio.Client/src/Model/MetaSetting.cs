using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// A named value of the client database, keyed by Name.
/// </summary>
[Table("MetaSettings")]
public class MetaSetting
{
    [Key]
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MetaSetting>();
    }
}
