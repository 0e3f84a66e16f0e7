using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelreLio.Client.Model;

/// <summary>
/// The past thoughts list of a user's brain; the thought ids are kept as one comma-separated text column.
/// </summary>
[Table("BrainPastThoughtsLists")]
public class BrainPastThoughtsList : ClientEntityBase
{
    public Guid BrainId { get; set; }
    public Guid UserId { get; set; }

    [NotMapped]
    public List<Guid> ThoughtIds { get; set; } = new();

    [Column("PastThoughtsList")]
    public string? SerializedPastThoughtsList
    {
        get => string.Join(",", ThoughtIds);
        set => ThoughtIds = string.IsNullOrEmpty(value) ? new() : value.Split(',').Select(Guid.Parse).ToList();
    }

    public static BrainPastThoughtsList Create(Guid brainId, Guid userId, List<Guid> thoughtIds)
    {
        return new BrainPastThoughtsList { Id = Guid.NewGuid(), BrainId = brainId, UserId = userId, ThoughtIds = thoughtIds };
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<BrainPastThoughtsList>();
        BuildModel(isSqlite, entity);
        if (isSqlite)
        {
            entity.Property(e => e.BrainId).HasConversion<string>().HasMaxLength(36);
            entity.Property(e => e.UserId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
