using WelreLio.Core.Model;

namespace WelreLio.Client.ShadowPlex;

/// <summary>
/// One thought as placed in a plex layout, with the reps reached from it in each direction.
/// </summary>
public class ThoughtRep
{
    public Thought Thought { get; }

    /// <summary>The direction this rep was reached in from the thought before it.</summary>
    public LinkRelation Direction { get; }

    public Layout Layout { get; }
    public bool CoalesceParents { get; }
    public bool CoalesceSiblings { get; }

    public List<ThoughtRep>? Children { get; set; }
    public List<ThoughtRep>? Parents { get; set; }
    public List<ThoughtRep>? Jumps { get; set; }
    public List<ThoughtRep>? Siblings { get; set; }

    public int LayoutGeneration { get; set; }
    public bool ShouldRepressPlusMinusTabs { get; set; }
    public bool NeedChildrenTabs { get; set; }

    /// <summary>Set when a thought listed under this rep was moved to a shallower place.</summary>
    public bool StolenThoughts { get; set; }

    public Guid Id => Thought.Id;

    public ThoughtRep(Thought thought, LinkRelation origin, Layout layout, bool coalesceParents, bool coalesceSiblings = false)
    {
        Thought = thought;
        Direction = origin;
        Layout = layout;
        CoalesceParents = coalesceParents;
        CoalesceSiblings = coalesceSiblings;
    }
}
