using Microsoft.EntityFrameworkCore;
using WelreLio.Cloud.Core.Model;
using WelreLio.Core.Model;

namespace WelreLio.Cloud.Core.Data;

/// <summary>
/// The server's record of one brain: its state (with a state-dependent context text) and server
/// bookkeeping.
/// </summary>
public sealed class ServerBrain : Model.EntityBase
{
    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<ServerBrain>();
        BuildModel(isSqlite, entity);
        entity.ToTable("ServerBrains");
    }

    public BrainState BrainState { get; set; }
    public string BrainStateContext { get; set; }
    public DateTime? LastIndexIntegrityCheck { get; set; }
    public Guid? GoogleCalendarAssociationId { get; set; }
}
