namespace WelreLio.Core;

/// <summary>
/// The outcome of a paste: the pasted thoughts and links that clash with ones already in the
/// brain (id to name), by kind, and the id under which the bundle waits for the user's choices.
/// </summary>
public class ThoughtPasteResponseData
{
    public Guid BundleId { get; set; }
    public Dictionary<Guid, string> ConflictingThoughts { get; set; } = new();
    public Dictionary<Guid, string> ConflictingForgottenThoughts { get; set; } = new();
    public Dictionary<Guid, string> ConflictingTypes { get; set; } = new();
    public Dictionary<Guid, string> ConflictingTags { get; set; } = new();
    public Dictionary<Guid, string> ConflictingLinks { get; set; } = new();
    public Dictionary<Guid, string> ConflictingForgottenLinks { get; set; } = new();
    public Dictionary<Guid, string> ConflictingLinkTypes { get; set; } = new();

    public bool ContainsConflicts =>
        ConflictingThoughts.Count + ConflictingForgottenThoughts.Count + ConflictingTypes.Count + ConflictingTags.Count +
        ConflictingLinks.Count + ConflictingForgottenLinks.Count + ConflictingLinkTypes.Count > 0;
}
