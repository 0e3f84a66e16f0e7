using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// The row's existence means all attachments of a user's brain are synced in full.
/// </summary>
[Table("BrainAttachmentsFullSync")]
public class BrainAttachmentsFullSync : ClientEntityBase
{
    public bool FullSync { get; set; }
    public Guid BrainId { get; set; }
    public Guid UserId { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<BrainAttachmentsFullSync>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(a => a.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.UserId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
