/*
 * Computes aspect-preserving target sizes and placements for images. GetScaledSize turns a source
 * size, a box and a scale style into a size rounded to whole pixels, unless the source already
 * fits and upscaling is off. GetScaledRectangle calls it and then anchors the result inside the
 * box by one of nine locations. CalculateNewSizeByMaxPixels caps a size by area; the image cache
 * uses it for its largest cached size, while GetScaledSize results serve as the cache's per-size
 * lookup keys.
 */
using CoreFx.System.Drawing;
using System;
using WelreLio.Core.Model;
using WelreLio.Graphics;
using WelreLio.Graphics.Imaging;

namespace WelreLio.Graphics.Imaging
{
    public static class ImageUtility
    {
        /// <summary>
        /// Returns the source size unchanged when it already fits and upscaling is off. Otherwise
        /// the result is rounded to whole pixels: for example, 400x200 fit inside 100x100 gives
        /// 100x50.
        /// </summary>
        public static SizeF GetScaledSize(SizeF imageSize, SizeF maxSize, ImageScaleStyle scaleStyle, bool allowUpscale = false)
        {
            // No need to scale if we don't need to
            if (imageSize.Width <= maxSize.Width && imageSize.Height <= maxSize.Height && !allowUpscale)
            {
                // An unknown scale style is only rejected further down, so a source that already
                // fits returns here whatever its style.
                return imageSize;
            }

            float newHeight;
            float newWidth;

            if (scaleStyle == ImageScaleStyle.CoverRectangle)
            {
                // Fill-and-crop matches the shorter side so the result covers the box; fit-inside
                // matches the longer side so the result lies within it.
                if (imageSize.Width / imageSize.Height > maxSize.Width / maxSize.Height)
                {
                    // Example: 400x200 covering 100x100 has ratio 2 against 1, so the height is
                    // 100 and the width becomes 200, spilling past the box.
                    newHeight = maxSize.Height;
                    newWidth = newHeight * imageSize.Width / imageSize.Height;
                }
                else
                {
                    newWidth = maxSize.Width;
                    newHeight = newWidth * imageSize.Height / imageSize.Width;
                }
            }
            else if (scaleStyle == ImageScaleStyle.FitInsideRectangle)
            {
                if (imageSize.Width / imageSize.Height < maxSize.Width / maxSize.Height)
                {
                    // Example: 200x400 fitted into 100x100 has ratio 0.5 against 1, so the height
                    // is 100 and the width is 50.
                    newHeight = maxSize.Height;
                    newWidth = newHeight * imageSize.Width / imageSize.Height;
                }
                else
                {
                    newWidth = maxSize.Width;
                    newHeight = newWidth * imageSize.Height / imageSize.Width;
                }
            }
            else
            {
                throw new Exception("Unexpected ImageScaleStyle \"" + scaleStyle.ToString() + "\"");
            }

            // Midpoints round away from zero, so 66.5 becomes 67, and both sides are cast to whole
            // numbers.
            return new SizeF((int)Math.Round(newWidth, 0, MidpointRounding.AwayFromZero), (int)Math.Round(newHeight, 0, MidpointRounding.AwayFromZero));
        }

        public static RectangleF GetScaledRectangle(RectangleF box, SizeF size, ImageScaleStyle imageScaleStyle, bool allowUpscale, ImageLocation imageLocation)
        {
            // The upscale flag is passed through, so with it set a small image grows to the box
            // instead of keeping its size.
            var scaledSize = GetScaledSize(size, box.Size, imageScaleStyle, allowUpscale);
            var center = Geometry.Center(box);
            float x = 0;

            switch (imageLocation)
            {
                case ImageLocation.TopLeft:
                case ImageLocation.CenterLeft:
                case ImageLocation.BottomLeft:
                    x = box.X;
                    break;
                case ImageLocation.CenterCenter:
                case ImageLocation.TopCenter:
                case ImageLocation.BottomCenter:
                    // With CoverRectangle the scaled width can exceed the box, making x fall left
                    // of it: a 200-wide result centred in a 100-wide box at 0 gives x = -50.
                    x = center.X - scaledSize.Width / 2;
                    break;
                case ImageLocation.TopRight:
                case ImageLocation.CenterRight:
                case ImageLocation.BottomRight:
                    x = box.Right - scaledSize.Width;
                    break;
            }

            float y = 0;
            switch (imageLocation)
            {
                case ImageLocation.TopLeft:
                case ImageLocation.TopCenter:
                case ImageLocation.TopRight:
                    y = box.Y;
                    break;
                case ImageLocation.CenterCenter:
                case ImageLocation.CenterLeft:
                case ImageLocation.CenterRight:
                    y = center.Y - scaledSize.Height / 2;
                    break;
                case ImageLocation.BottomLeft:
                case ImageLocation.BottomCenter:
                case ImageLocation.BottomRight:
                    y = box.Bottom - scaledSize.Height;
                    break;
            }

            return new RectangleF(x, y, scaledSize.Width, scaledSize.Height);
        }

        /// <summary>
        /// Keeps the aspect ratio while limiting the area. For example, 400x100 with a 20000-pixel
        /// cap has ratio 4, giving height round(sqrt(5000)) = 71 and width 284.
        /// </summary>
        public static SizeF CalculateNewSizeByMaxPixels(SizeF fullSize, int maxPixels)
        {
            if (fullSize.Width * fullSize.Height > maxPixels)
            {
                float ratio = (float)(fullSize.Width / fullSize.Height);
                // Height is sqrt(maxPixels / ratio) because width times height equals ratio times
                // height squared.
                int targetHeight = (int)Math.Round(Math.Sqrt(maxPixels / ratio), 0, MidpointRounding.AwayFromZero);
                // Rounding both sides keeps the area near the cap rather than under it: 284x71 is
                // 20164 pixels.
                return new SizeF((float)Math.Round(targetHeight * ratio, 0, MidpointRounding.AwayFromZero), targetHeight);
            }
            else
            {
                // A size whose area is at or below the cap is returned unchanged.
                return fullSize;
            }
        }
    }
}
