using WelreLio.Core.Model;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// What a ThoughtSelector hands to its OnThoughtSelected callback: the chosen thoughts (newly
/// created ones first, then the chips in the order they were picked), the URL typed in, the ids
/// that were already linked, and whether Shift was held.
/// </summary>
public class ThoughtSelectorResult
{
    public List<Thought> Thoughts { get; set; } = new();
    public string? UrlString { get; set; }
    public HashSet<Guid> AlreadyLinkedThoughtIds { get; set; } = new();
    public bool IsShiftKeyDown { get; set; }

    public Thought? FirstThought => Thoughts?.FirstOrDefault();
}
