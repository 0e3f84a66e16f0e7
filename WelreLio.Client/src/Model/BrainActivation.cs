using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WelreLio.Client.Model;

/// <summary>
/// When a user last opened a brain on this client (Accessed is stored as ticks).
/// </summary>
[Table("BrainActivations")]
public class BrainActivation : ClientEntityBase
{
    public DateTime Accessed { get; set; }
    public Guid BrainId { get; set; }
    public Guid UserId { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<BrainActivation>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(a => a.Accessed).HasConversion(new DateTimeToTicksConverter());
            entity.Property(a => a.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.UserId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
