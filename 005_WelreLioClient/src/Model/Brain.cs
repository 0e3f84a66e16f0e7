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

    public static void BuildModel(bool isSqlite, ModelBuilder modelBuilder)
    {
        BuildModel(isSqlite, modelBuilder.Entity<Brain>());
    }
}
