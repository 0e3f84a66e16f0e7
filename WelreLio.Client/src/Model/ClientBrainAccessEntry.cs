using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Data;
using WelreLio.Core.Model;

namespace WelreLio.Client.Model;

/// <summary>
/// The access one accessor (user or group) has to a brain, as last told by the server.
/// </summary>
[Table("BrainAccessEntries")]
public class ClientBrainAccessEntry : ClientEntityBase
{
    public AccessType AccessType { get; set; }
    public Guid AccessorId { get; set; }
    public Guid BrainId { get; set; }

    public ClientBrainAccessEntry()
    {
    }

    public ClientBrainAccessEntry(Guid brainId, Guid accessorId, AccessType accessType)
    {
        Id = Guid.NewGuid();
        BrainId = brainId;
        AccessorId = accessorId;
        AccessType = accessType;
    }

    public static explicit operator CoreBrainAccessEntry(ClientBrainAccessEntry entry)
    {
        return new CoreBrainAccessEntry(entry.BrainId, entry.AccessorId, entry.AccessType);
    }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ClientBrainAccessEntry>();
        BuildModel(isSqlite, entity);
        entity.Property(e => e.AccessType).HasConversion<int>();
        if (isSqlite)
        {
            entity.Property(e => e.AccessorId).HasConversion<string>().HasMaxLength(36);
            entity.Property(e => e.BrainId).HasConversion<string>().HasMaxLength(36);
        }
    }
}
