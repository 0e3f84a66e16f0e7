using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// A brain access entry as the server stores it, keyed by brain and accessor (a user or a group).
/// </summary>
public sealed class ServerBrainAccessEntry : CoreBrainAccessEntry
{
    public ServerBrainAccessEntry()
    {
    }

    public ServerBrainAccessEntry(Guid brainId, Guid accessorId, AccessType accessType) : base(brainId, accessorId, accessType)
    {
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ServerBrainAccessEntry>();
        entity.ToTable("ServerBrainAccessEntries");
        entity.HasKey(e => new { e.BrainId, e.AccessorId });
        entity.HasIndex(e => e.AccessorId);
        if (isSqlite)
        {
            entity.Property(e => e.BrainId).HasConversion<string>();
            entity.Property(e => e.AccessorId).HasConversion<string>();
        }
    }

    /// <summary>
    /// The entry that gives this user the most access, directly or through one of the groups.
    /// </summary>
    public static CoreBrainAccessEntry? GetBest(IEnumerable<ServerBrainAccessEntry> entries, CommonUser user, List<Guid> groupIds)
    {
        return CoreBrainAccessEntry.GetBest(entries, user.Id, groupIds);
    }
}
