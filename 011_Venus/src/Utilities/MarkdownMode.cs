namespace Venus.Utilities
{
    /// <summary>
    /// Markdig is 0 and is the default mode.
    /// </summary>
    public enum MarkdownMode
    {
        Markdig,
        Embedded,
        Basic
    }
}
