using Microsoft.EntityFrameworkCore;

namespace WelreLio.Cloud.Core.Model;

/// <summary>
/// A sign-in remembered for one machine; a new session is started from it while MachineId matches.
/// </summary>
public sealed class AuthenticationToken : EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<AuthenticationToken>();
        BuildModel(isSqlite, entity);
        entity.ToTable("AuthenticationTokens");
        entity.HasIndex(m => m.UserId);
    }

    public Guid MachineId { get; set; }
    public Guid UserId { get; set; }
    public DateTime CreationDateTime { get; set; }
    public DateTime LastUsedDateTime { get; set; }
}
