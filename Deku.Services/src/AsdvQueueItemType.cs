namespace Deku.Services;

public enum AsdvQueueItemType
{
    /// <summary>
    /// Default value, so an item whose type was never set reads as Unknown.
    /// </summary>
    Unknown,
    /// <summary>
    /// Source would be visible in the browser (thought/link/folder)
    /// </summary>
    VisibleSource,
    /// <summary>
    /// Source opened in file manager
    /// </summary>
    OpenedSourceFolder,
    /// <summary>
    /// Attachment opened in browser (like for a webpage or pdf)
    /// </summary>
    OpenedAttachment,
    /// <summary>
    /// A modification to an attachment or source was detected
    /// </summary>
    ModificationDetected,
    /// <summary>
    /// Adds a permanent source to be scanned
    /// </summary>
    Permanent,
    /// <summary>
    /// A general parent scan
    /// </summary>
    General
}
