namespace Venus.Utilities
{
    /// <summary>
    /// Markdig is 0 and is the default mode.
    /// </summary>
    public enum MarkdownMode
    {
        Markdig,
        Embedded,
        Basic,
        // Output flavours of rendered text (release notes): styled HTML, or plain forum-post HTML.
        Html,
        Forum
    }
}
