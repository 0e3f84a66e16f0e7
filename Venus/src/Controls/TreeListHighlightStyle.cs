/*
 * Tree list highlight choices: none, outline or background.
 */
namespace Venus.Controls
{
    public enum TreeListHighlightStyle
    {
        None,
        Outline,
        Background
    }
}
