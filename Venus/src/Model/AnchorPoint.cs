/*
 * Nine anchor points: center, four corners and four edges.
 */
namespace Venus.Model
{
    public enum AnchorPoint
    {
        Center,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Left,
        Top,
        Right,
        Bottom
    }
}
