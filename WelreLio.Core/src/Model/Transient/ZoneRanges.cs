namespace WelreLio.Core.Model.Transient;

/// <summary>
/// Which part of each zone around the active thought (parents, children, jumps, siblings) is
/// shown, as index ranges into the zone's list, with the zone sizes they were taken against.
/// </summary>
public class ZoneRanges
{
    public ZoneRanges(Guid activeThoughtId, int maxRange)
    {
        ActiveThoughtId = activeThoughtId;
        Parents = Children = Jumps = Siblings = new Range(0, maxRange);
    }

    /// <summary>
    /// Ranges that show nothing.
    /// </summary>
    public static ZoneRanges Empty(Guid activeThoughtId) => new(activeThoughtId, 0);

    public Guid ActiveThoughtId { get; }

    public Range Parents { get; set; }
    public Range Children { get; set; }
    public Range Jumps { get; set; }
    public Range Siblings { get; set; }

    public int ParentsCount { get; set; }
    public int ChildrenCount { get; set; }
    public int JumpsCount { get; set; }
    public int SiblingsCount { get; set; }
}
