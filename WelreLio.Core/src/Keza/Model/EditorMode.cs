namespace Keza.Model
{
    /// <summary>
    /// How the notes editor shows a document. Declared here, below Keza, because the user settings
    /// in WelreLio.Core store the default mode and Keza builds on WelreLio.Core.
    /// </summary>
    public enum EditorMode
    {
        /// <summary>
        /// A change of mode refreshes the whole document.
        /// </summary>
        Normal = 0,
        Split = 1,
        StyledMarkdown = 2,
        RawMarkdown = 3,
    }
}
