/*
 * Extension methods that convert the graphics library's colors and rectangles to SkiaSharp types.
 */
using SkiaSharp;
using WelreLio.Graphics;

namespace WelreLio.Drawing.SkiaSharp
{
    public static class SkiaConversionExtentions
    {
        public static SKColor ToSKColor(this Color color)
        {
            // Casting the signed ARGB value to uint keeps its 0xAARRGGBB bits, which SKColor reads
            // in the same order.
            uint argb = (uint)(color.ToArgb());
            return new SKColor(argb);
        }

        public static SKRect ToSKRect(this CoreFx.System.Drawing.RectangleF rectangle)
        {
            return new SKRect(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
        }
    }
}
