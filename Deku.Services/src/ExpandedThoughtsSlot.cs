/*
 * Data holder for a numbered slot, its claim flag, ticks and expanded ids.
 */
namespace Deku.Services;

public class ExpandedThoughtsSlot
{
    public int SlotId { get; set; }

    public bool IsClaimed { get; set; }

    public long LastReleasedTicks { get; set; }

    public HashSet<Guid> ExpandedIds { get; set; } = new();
}
