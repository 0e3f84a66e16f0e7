/*
 * Entity for an invitation to join an organization. BuildModel maps it to the TeamBrainInvitations
 * table with length limits and a unique index on Token. Create issues a pending invitation whose
 * token is freshly generated and which expires seven days after creation.
 */
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
 
namespace WelreLio.Cloud.Core.Model;
 
[DataContract]
public class TeamBrainInvitation : EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        EntityTypeBuilder<TeamBrainInvitation> entity = modelBuilder.Entity<TeamBrainInvitation>();
        // Applies the shared EntityBase mapping before the table-specific settings below.
        BuildModel(isSqlite, entity);
        entity.ToTable("TeamBrainInvitations");

        // Guid
        if (isSqlite)
            entity.Property(m => m.Id).HasConversion<string>();

        entity.Property(m => m.Email).IsRequired().HasMaxLength(255);
        entity.Property(m => m.Role).IsRequired().HasMaxLength(50);
        entity.Property(m => m.Token).IsRequired().HasMaxLength(255);
        entity.Property(m => m.Created).IsRequired();
        entity.Property(m => m.Expires).IsRequired();
        entity.Property(m => m.Status).IsRequired();

        // A second invitation with an equal token fails at save time.
        entity.HasIndex(m => m.Token).IsUnique();
        entity.HasIndex(m => m.Email);
    }
 
    [DataMember]
    public Guid OrganizationId { get; set; }
 
    [DataMember]
    public string? Email { get; set; }
 
    [DataMember]
    public OrganizationRole Role { get; set; }
 
    [DataMember]
    public string? Token { get; set; }
 
    [DataMember]
    public DateTime Created { get; set; }
 
    [DataMember]
    public DateTime Expires { get; set; }
 
    [DataMember]
    public InvitationStatus Status { get; set; }
 
    [DataMember]
    public DateTime? AcceptedAt { get; set; }
 
    public static TeamBrainInvitation Create(Guid organizationId, string email, OrganizationRole role)
    {
        // Created and Expires each read UtcNow separately, so Expires can differ from Created plus
        // seven days by a few ticks.
        return new TeamBrainInvitation
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Email = email,
            Role = role,
            Token = GenerateInvitationToken(),
            Created = DateTime.UtcNow,
            Expires = DateTime.UtcNow.AddDays(7),
            Status = InvitationStatus.Pending
        };
    }
 
    private static string GenerateInvitationToken()
    {
        // A 36-character Guid, a dash and up to 19 tick digits give at most 56 characters, within
        // the 255 limit on Token.
        return $"{Guid.NewGuid()}-{DateTime.UtcNow.Ticks}";
    }
}
