namespace VulcanShared.Model;

/// <summary>
/// Values run from least to most detail, each level adding to the one before it.
/// </summary>
public enum CardsDetailLevel
{
    /// <summary>
    /// Name and icon only - no tags row
    /// </summary>
    Minimal,
    
    /// <summary>
    /// Name, icon, tags, and date - no note preview
    /// </summary>
    Basic,
    
    /// <summary>
    /// Basic + 1-2 lines of note preview
    /// </summary>
    Standard,
    
    /// <summary>
    /// Standard + attachment indicator (paperclip icon) - no filename display
    /// </summary>
    Full
}
