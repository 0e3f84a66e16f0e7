/*
 * Holds navigation and layout state, each property set once through an object initializer or a
 * with expression. Record equality compares the HashSet and Dictionary properties by reference. A
 * with copy shares those same instances, so changing one changes every copy.
 */
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Client.ShadowPlex;

public readonly record struct NavSnapshot
{
    public IAttachmentSource? HoverItem { get; init; } = null;
    public IAttachmentSource? FocusedItem { get; init; } = null;
    public IAttachmentSource? KeyboardNavItem { get; init; } = null;
    public ThoughtGraph? FocusedThoughtGraph { get; init; } = null;
    public bool ItemFocusedUsingKeyboardNav { get; init; } = false;
    public ThoughtGraph? Graph { get; init; } = null;
    public DateTime ActivatedDateTime { get; init; } = default;
    public Guid? LastActivatedId { get; init; } = default;
    public JSPlexGraph? ShadowPlexNode { get; init; } = null;
    public Layout? ShadowPlexLayout { get; init; } = null;
    public IReadOnlyList<Thought> VisibleThoughts { get; init; } = [];
    public HashSet<Guid> ExpandedThoughts { get; init; } = [];
    public HashSet<Guid> NaturalOrderingThoughts { get; init; } = [];
    public Dictionary<int, Range> CachedSiblingZoneRanges { get; init; } = [];
    public Dictionary<Guid, ZoneRanges> CachedOtherZoneRanges { get; init; } = [];
    public bool JustClearedZoneRanges { get; init; } = false;
    public bool IsScrollEvent { get; init; } = false;
    public long RequestedOrderedJobId { get; init; } = 0;
    public bool IsProvisionalLayout { get; init; } = false;

    /// <summary>
    /// Property initializers run only through this constructor. default(NavSnapshot) skips them,
    /// which leaves VisibleThoughts and the collections null.
    /// </summary>
    public NavSnapshot()
    {
    }
}
