using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using Microsoft.EntityFrameworkCore;
using WelreLio.Sys;

namespace WelreLio.Core.Model;

/// <summary>
/// A user known to a brain (its owner or someone it is shared with), with the name shown for them.
/// </summary>
[DataContract]
[Table("BrainUsers")]
public class BrainUser : SyncEntityBase
{
    [DataMember(Name = "UserId")]
    [Column("UserId")]
    public Guid UserId { get; set; }

    [DataMember(Name = "OrganizationId")]
    [Column("OrganizationId")]
    public Guid? OrganizationId { get; set; }

    [DataMember(Name = "EmailAddress")]
    [Column("EmailAddress")]
    public string? EmailAddress { get; set; }

    [DataMember(Name = "Username")]
    [Column("Username")]
    public string? Username { get; set; }

    [DataMember(Name = "FirstName")]
    [Column("FirstName")]
    public string? FirstName { get; set; }

    [DataMember(Name = "LastName")]
    [Column("LastName")]
    public string? LastName { get; set; }

    [NotMapped]
    public Guid? ProfilePictureBlobId { get; set; }

    /// <summary>
    /// The id follows from the brain and the user, so a brain holds one entry per user.
    /// </summary>
    public static BrainUser CreateNew(Guid brainId, Guid userId, string emailAddress = null, string username = null,
        string firstName = null, string lastName = null, Guid? profilePictureBlobId = null)
    {
        var now = DateTime.UtcNow;
        return new BrainUser
        {
            Id = GuidUtility.Create(brainId, userId.ToString()),
            BrainId = brainId,
            UserId = userId,
            EmailAddress = emailAddress,
            Username = username,
            FirstName = firstName,
            LastName = lastName,
            ProfilePictureBlobId = profilePictureBlobId,
            CreationDateTime = now,
            ModificationDateTime = now,
        };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var builder = modelBuilder.Entity<BrainUser>();
        BuildModel(isSqlite, builder);
        if (isSqlite)
        {
            builder.Property(u => u.UserId).HasConversion<string>();
            builder.Property(u => u.OrganizationId).HasConversion<string>();
        }
    }
}
