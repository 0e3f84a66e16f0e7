using Microsoft.EntityFrameworkCore;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// Access to a brain offered to an email address that has no account yet; it becomes an access
/// entry when that address creates its account. Its Id is BrainAccessor.ForInvitation's AccessorId.
/// </summary>
public sealed class Invitation : EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<Invitation>();
        BuildModel(isSqlite, entity);
        entity.ToTable("Invitations");
        entity.HasIndex(m => m.BrainId);
        entity.HasIndex(m => m.EmailAddress);
    }

    public Guid BrainId { get; set; }
    public string EmailAddress { get; set; }
    public DateTime CreationDateTime { get; set; }
}
