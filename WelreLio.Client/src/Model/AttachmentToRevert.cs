using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using WelreLio.Sys;

namespace WelreLio.Client.Model;

/// <summary>
/// An attachment of a user's brain to be reverted to its server state on the next sync. The Id is derived from the three ids.
/// </summary>
[Table("AttachmentsToRevert")]
public class AttachmentToRevert : ClientEntityBase
{
    public Guid AttachmentId { get; set; }
    public Guid BrainId { get; set; }
    public Guid UserId { get; set; }

    public static Guid GetId(Guid userId, Guid brainId, Guid attachmentId)
    {
        return GuidUtility.Create(userId, $"{brainId:D}{attachmentId:D}");
    }

    public static AttachmentToRevert Create(Guid userId, Guid brainId, Guid attachmentId)
    {
        return new AttachmentToRevert { Id = GetId(userId, brainId, attachmentId), UserId = userId, BrainId = brainId, AttachmentId = attachmentId };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<AttachmentToRevert>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(a => a.AttachmentId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.UserId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
