/*
 * Where page numbers go, top or bottom, or None.
 */
namespace Venus.Model
{
    public enum PageNumberLocation
    {
        None,
        BottomCenter,
        BottomAlternating,
        BottomRight,
        TopCenter,
        TopAlternating
    }
}
