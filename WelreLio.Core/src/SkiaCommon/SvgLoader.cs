using System;
using SkiaSharp;
using Svg.Skia;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its callers (CreateThoughtTool, SetStockIconTool,
    /// SelectStockIconDialog): rasterises an SVG file with Svg.Skia.
    /// </summary>
    public static class SvgLoader
    {
        /// <summary>
        /// Renders the file into a new width x height bitmap, scaled to fit and centred on a
        /// transparent background; null when the file cannot be read as SVG.
        /// </summary>
        public static SKBitmap Load(string path, int width, int height)
        {
            try
            {
                using var svg = new SKSvg();
                var picture = svg.Load(path);
                if (picture == null)
                {
                    return null;
                }

                var bounds = picture.CullRect;
                var bitmap = new SKBitmap(width, height, isOpaque: false);
                using var canvas = new SKCanvas(bitmap);
                canvas.Clear(SKColors.Transparent);
                float scale = Math.Min(width / bounds.Width, height / bounds.Height);
                canvas.Translate((width - bounds.Width * scale) / 2, (height - bounds.Height * scale) / 2);
                canvas.Scale(scale);
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(picture);
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
