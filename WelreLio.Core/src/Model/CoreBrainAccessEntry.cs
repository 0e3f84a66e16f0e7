namespace WelreLio.Core.Model;

/// <summary>
/// Who may use a brain and how: the accessor is a user or a group.
/// </summary>
public class CoreBrainAccessEntry
{
    public CoreBrainAccessEntry()
    {
    }

    public CoreBrainAccessEntry(Guid brainId, Guid accessorId, AccessType accessType)
    {
        BrainId = brainId;
        AccessorId = accessorId;
        AccessType = accessType;
    }

    public Guid BrainId { get; set; }
    public Guid AccessorId { get; set; }
    public AccessType AccessType { get; set; }

    /// <summary>
    /// The entry that gives the user the most access, directly or through one of the groups; null
    /// when none applies.
    /// </summary>
    public static CoreBrainAccessEntry? GetBest(IEnumerable<CoreBrainAccessEntry> entries, Guid userId, List<Guid>? groupIds) =>
        entries?
            .Where(e => e.AccessorId == userId || (groupIds?.Contains(e.AccessorId) ?? false))
            .Aggregate((CoreBrainAccessEntry?)null, (best, e) =>
                best == null || AccessTypeHelper.GetBestAccessType(e.AccessType, best.AccessType) != best.AccessType ? e : best);
}
