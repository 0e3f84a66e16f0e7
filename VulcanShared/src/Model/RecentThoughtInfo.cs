namespace VulcanShared.Model;

/// <summary>
/// Identifies a recently visited thought together with welrelio it belongs to.
/// </summary>
public class RecentThoughtInfo
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
}
