/*
 * Holds a slot number alongside a set of thought IDs marked expanded.
 */
namespace WelreLio.Client.ShadowPlex;

public readonly struct ExpandedThoughtsClaim
{
    public int SlotId { get; init; }
    public HashSet<Guid> ExpandedThoughtIds { get; init; }
}
