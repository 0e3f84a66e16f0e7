namespace Deku.Services;

/// <summary>
/// One screen's rectangle in pixels (left, top, right, bottom) and its scale factor, as the
/// native handlers report it; DekuWindowManager widens one to the union of all screens.
/// </summary>
public class ScreenBounds
{
    public ScreenBounds(int left, int top, int right, int bottom, double scale)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
        Scale = scale;
    }

    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public double Scale { get; set; }
}
