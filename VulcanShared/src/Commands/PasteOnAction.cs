namespace VulcanShared.Commands;

/// <summary>
/// Describes one paste choice: its menu title, the action to run, and whether a thought is being
/// pasted.
/// </summary>
public class PasteOnAction
{
    public enum DestinationType
    {
        /// <summary>
        /// Destination is a plex
        /// </summary>
        Plex,

        /// <summary>
        /// Destination is thought or link
        /// </summary>
        ThoughtOrLink
    }

    public string Title { get; private set; }
    /// <summary>
    /// Called with the kind of target the paste lands on, plex or thought/link.
    /// </summary>
    public Func<DestinationType, Task> Action { get; private set; }
    public bool IsPastingThought { get; private set; }
    /// <summary>Whether choosing this paste should give haptic feedback.</summary>
    public bool HapticFeedback { get; private set; }

    public PasteOnAction(string title, Func<DestinationType, Task> action, bool isPastingThought = false, bool hapticFeedback = false)
    {
        Title = title;
        Action = action;
        IsPastingThought = isPastingThought;
        HapticFeedback = hapticFeedback;
    }
}
