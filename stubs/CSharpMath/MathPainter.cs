// Stand-in for the CSharpMath renderer (CSharpMath.SkiaSharp.MathPainter): a plain painter that
// measures and draws the LaTeX source as one line of text instead of typesetting it.
using System.Drawing;
using CSharpMath.Rendering.FrontEnd;
using CSharpMath.Structures;
using SkiaSharp;

namespace CSharpMath.SkiaSharp
{
    public class MathPainter
    {
        public string? LaTeX { get; set; }
        public float FontSize { get; set; } = 20f;
        public float Magnification { get; set; } = 1f;
        public SKColor TextColor { get; set; } = SKColors.Black;
        public SKColor ErrorColor { get; set; } = SKColors.Red;
        public bool AntiAlias { get; set; } = true;

        SKFont CreateFont() => new SKFont(SKTypeface.Default, FontSize * Magnification);

        /// <summary>Bounds of the drawn text; the width given is the space available and is not used to wrap.</summary>
        public RectangleF Measure(float textPainterCanvasWidth = 2000f)
        {
            if (string.IsNullOrEmpty(LaTeX)) return RectangleF.Empty;
            using var font = CreateFont();
            return new RectangleF(0, 0, font.MeasureText(LaTeX), font.Spacing);
        }

        public void Draw(SKCanvas canvas, TextAlignment alignment = TextAlignment.Center, Thickness padding = default, float offsetX = 0, float offsetY = 0)
        {
            if (string.IsNullOrEmpty(LaTeX)) return;
            var size = Measure().Size;
            var bounds = canvas.LocalClipBounds;
            float x = (alignment & TextAlignment.Left) != 0 ? padding.Left
                : (alignment & TextAlignment.Right) != 0 ? bounds.Width - padding.Right - size.Width
                : (bounds.Width - size.Width) / 2;
            float y = (alignment & TextAlignment.Top) != 0 ? padding.Top
                : (alignment & TextAlignment.Bottom) != 0 ? bounds.Height - padding.Bottom - size.Height
                : (bounds.Height - size.Height) / 2;
            using var font = CreateFont();
            using var paint = new SKPaint { Color = TextColor, IsAntialias = AntiAlias };
            canvas.DrawText(LaTeX, x + offsetX, y + offsetY - font.Metrics.Ascent, font, paint);
        }
    }
}
