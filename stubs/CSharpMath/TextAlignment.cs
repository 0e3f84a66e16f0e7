// Stand-in for the CSharpMath renderer: where a painter places its output in the canvas.
namespace CSharpMath.Rendering.FrontEnd
{
    [System.Flags]
    public enum TextAlignment
    {
        Center = 0, Top = 1, Bottom = 2, Left = 4, Right = 8,
        TopLeft = Top | Left, TopRight = Top | Right, BottomLeft = Bottom | Left, BottomRight = Bottom | Right,
    }
}
