using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using WelreLio.Core.Model;

namespace WelreLio.Client.Model;

/// <summary>
/// The client's record of a brain's state; the Id is the brain id.
/// </summary>
[Table("Brains")]
public class Brain : ClientEntityBase
{
    public BrainState BrainState { get; set; }
    public string? BrainStateContext { get; set; }
    public DateTime? LastIndexIntegrityCheck { get; set; }

    /// <summary>
    /// The search index's progress for this brain (JSON). Newer than the compiled model in
    /// Data/ClientDbContextModel, which does not list it.
    /// </summary>
    public string? PendingBrainIndexState { get; set; }

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        BuildModel(isSqlite, modelBuilder.Entity<Brain>());
    }
}
