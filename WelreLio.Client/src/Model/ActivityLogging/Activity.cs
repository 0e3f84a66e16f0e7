using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model.ActivityLogging;

/// <summary>
/// One logged user or system activity. Activities without a user, brain or client leave those ids null.
/// </summary>
[Table("Activities")]
public class Activity : ClientEntityBase
{
    public ActivityType ActivityType { get; set; }
    public DateTime DateTime { get; set; }
    public Guid? BrainId { get; set; }
    public Guid? ObjectId { get; set; }
    public Guid? UserId { get; set; }
    public Guid? ClientId { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<Activity>();
        BuildModel(isSqlite, entity);
        entity.Property(a => a.ActivityType).HasConversion<int>();
        if (isSqlite)
        {
            entity.Property(a => a.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.ObjectId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.UserId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.ClientId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
