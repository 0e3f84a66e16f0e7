using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// The row's existence means auto-sync is on for a user's brain.
/// </summary>
[Table("BrainAutoSync")]
public class BrainAutoSync : ClientEntityBase
{
    public bool AutoSync { get; set; }
    public Guid BrainId { get; set; }
    public Guid UserId { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<BrainAutoSync>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(a => a.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.UserId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
