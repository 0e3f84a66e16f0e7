using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model.Api;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// A public link to one thought, addressed by the owner's sanitized username and a slug that is
/// unique per user.
/// </summary>
public sealed class SharedThoughtLink : EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<SharedThoughtLink>();
        BuildModel(isSqlite, entity);
        entity.ToTable("SharedThoughtLinks");
        entity.HasIndex(m => new { m.SanitizedUsername, m.Slug }).IsUnique();
        entity.HasIndex(m => new { m.BrainId, m.ThoughtId });
        entity.HasIndex(m => m.UserId);
    }

    public Guid BrainId { get; set; }
    public Guid ThoughtId { get; set; }
    public Guid UserId { get; set; }
    public string Slug { get; set; }
    public string SanitizedUsername { get; set; }
    public string ThoughtName { get; set; }
    public int ViewCount { get; set; }
    public bool IsActive { get; set; }
    public bool RequiresLogin { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// The API shape; Url is left for the caller, which knows the front end address.
    /// </summary>
    public SharedThoughtLinkInfo ToApiModel()
    {
        return new SharedThoughtLinkInfo
        {
            Id = Id,
            BrainId = BrainId,
            ThoughtId = ThoughtId,
            UserId = UserId,
            Slug = Slug,
            IsActive = IsActive,
            SanitizedUsername = SanitizedUsername,
            ThoughtName = ThoughtName,
            ViewCount = ViewCount,
            RequiresLogin = RequiresLogin,
            CreatedAtUtc = CreatedAtUtc,
            UpdatedAtUtc = UpdatedAtUtc,
        };
    }
}
