using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// A user account on one endpoint. Its folder in the brains directory is named after AccountKey ("U" + AccountKeyInt).
/// </summary>
[Table("Accounts")]
public class Account : ClientEntityBase
{
    /// <summary>The offline local user, whose folder is "U00".</summary>
    public static readonly Guid LOCAL_USER_ID = new Guid("00000000-0000-0000-0000-000000000001");

    [Column("AccountKey")]
    public int AccountKeyInt { get; set; }

    [NotMapped]
    public string AccountKey => $"U{AccountKeyInt:D2}";

    public Guid AuthenticationTokenId { get; set; }
    public string? EmailAddress { get; set; }
    public Guid EndpointId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool IsAuthenticated { get; set; }
    public bool? IsTwoFactorAuthEnabled { get; set; }
    public string? OfflineAccessToken { get; set; }
    public Guid? SessionId { get; set; }
    public Guid UserId { get; set; }
    public string? Username { get; set; }

    [NotMapped]
    public List<Guid> GroupIds { get; set; } = new();

    /// <summary>GroupIds as one comma-separated text column.</summary>
    [Column("GroupIds")]
    public string? GroupIdsSerialized
    {
        get => string.Join(",", GroupIds);
        set => GroupIds = string.IsNullOrEmpty(value) ? new() : value.Split(',').Select(Guid.Parse).ToList();
    }

    [NotMapped]
    public bool IsVerified { get; set; }

    [NotMapped]
    public bool UseTwoFactorAuthentication => IsTwoFactorAuthEnabled == true;

    [NotMapped]
    public bool IsWelreLioInternalUser { get; set; }

    [NotMapped]
    public string FullName => $"{FirstName} {LastName}".Trim();

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<Account>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(a => a.AuthenticationTokenId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.EndpointId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.SessionId).HasConversion<string>().HasMaxLength(36);
            entity.Property(a => a.UserId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
