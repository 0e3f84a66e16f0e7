/*
 * Implements the SkiaSharp image operations of the generic ImageManager. It decodes images from
 * files or streams and resizes them. It composites images onto a rounded background and computes
 * an image's average color. When a path does not exist, it falls back to a file-type icon from the
 * injected native loader. Every load returns an ImageLoadResult whose Success flag tells whether
 * Image, FullSize and BitsPerPixel were filled in. AddBackgroundToImage reuses one SKPaint and
 * recolors it on every call.
 */
using CoreFx.System.Drawing;
using WelreLio.Graphics;
using WelreLio.Graphics.Imaging;
using SkiaSharp;
using System;
using System.IO;
using WelreLio.SkiaCommon;
using WelreLio.Sys.Logging;

namespace WelreLio.Drawing.SkiaSharp;

public sealed class SkiaSharpImageManager : ImageManager<SKBitmap>
{
    /// <summary>
    /// Largest edge, in pixels, reported as FullSize for a file-type icon.
    /// </summary>
    public const int MaxFileIconSize = 64;
    
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Drawing.SkiaSharp.SkiaSharpImageManager");

    private static readonly SKColor TRANSPARENT = new(0, 0, 0, 0);

    /// <summary>
    /// Shared by all AddBackgroundToImage calls, which overwrite its Color each time.
    /// </summary>
    private readonly SKPaint backgroundPaint = new() { IsAntialias = true };

    private ISkiaNativeImageLoader skiaNativeImageLoader;

    public SkiaSharpImageManager(ISkiaNativeImageLoader skiaNativeImageLoader)
    {
        this.skiaNativeImageLoader = skiaNativeImageLoader;
    }

    public override Color GetImageColor(SKBitmap image)
    {
        if (image == null)
        {
            return Color.Black;
        }

        // Averaging a 10x10 downscale keeps the pixel loop at 100 reads whatever the source size.
        int width = 10;
        int height = 10;

        using SKBitmap resizedBitmap = new SKBitmap(
            width, height, isOpaque:false);
        using SKCanvas canvas = new SKCanvas(resizedBitmap);
        // Src blend clears the new bitmap to fully transparent, so uncovered pixels add nothing to
        // the alpha-weighted sums.
        canvas.DrawColor(TRANSPARENT, SKBlendMode.Src);
        canvas.DrawBitmap(
            image,
            new SKRect(
                0,
                0,
                image.Width,
                image.Height),
            new SKRect(
                0,
                0,
                width,
                height));

        long sumR = 0, sumG = 0, sumB = 0, totalAlpha = 0;

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                SKColor pixel = resizedBitmap.GetPixel(x, y);
                // Weighting each channel by alpha means a red pixel at alpha 255 and a blue one at
                // alpha 0 average to pure red.
                int alpha = pixel.Alpha;
                sumR += pixel.Red * alpha;
                sumG += pixel.Green * alpha;
                sumB += pixel.Blue * alpha;
                totalAlpha += alpha;
            }
        }

        // A fully transparent image leaves all sums at 0; clamping the divisor to 1 avoids
        // division by zero and yields black.
        if (totalAlpha < 1)
        {
            totalAlpha = 1;
        }

        int avgR = (int)(sumR / totalAlpha);
        int avgG = (int)(sumG / totalAlpha);
        int avgB = (int)(sumB / totalAlpha);

        return Color.FromArgb(avgR, avgG, avgB);
    }

    public override Color GetImageColor(ImageKey key)
    {
        return GetImageColor(GetImageOrDefault(key));
    }

    protected override SKBitmap AddBackgroundToImage(SKBitmap image, Color backgroundColor)
    {
        SKBitmap backgroundBitmap = new SKBitmap(image.Width, image.Height, isOpaque: false);
        using (var canvas = new SKCanvas(backgroundBitmap))
        {
            canvas.DrawColor(TRANSPARENT, SKBlendMode.Src);
            // Written before drawing because the paint is shared across calls.
            backgroundPaint.Color = backgroundColor.ToSKColor();
            // Corner radius is a fifth of each side with integer division, e.g. 64x64 gives 12.
            canvas.DrawRoundRect(
                new SKRect(0, 0, image.Width, image.Height),
                new SKSize(image.Width / 5, image.Height / 5),
                backgroundPaint
            );
            // Drawn last so the image sits on top of the rounded rectangle at its original size.
            canvas.DrawBitmap(image, 0, 0);
        }
        return backgroundBitmap;
    }

    protected override ImageLoadResult<SKBitmap> LoadFileTypeIconForFile(string filePath)
    {
        // Null from the loader yields a result with Success false.
        SKBitmap icon = skiaNativeImageLoader.LoadTypeIconForFile(filePath);

        if(icon != null)
        {
            // scale icon if larger than max size:
            float maxSize = Math.Max(icon.Width, icon.Height);
            // Despite its name, this is a uniform scale factor applied to both dimensions.
            float newWidth = 1f;

            if (maxSize > MaxFileIconSize)
            {
                // E.g. a 128x96 icon gives 64/128 = 0.5, so FullSize becomes 64x48; the bitmap
                // itself is not resized here.
                newWidth = MaxFileIconSize / maxSize;
            }

            return new ImageLoadResult<SKBitmap>()
            {
                Success = true,
                Image = icon,
                FullSize = new SizeF(icon.Width * newWidth, icon.Height * newWidth),
                BitsPerPixel = icon.BytesPerPixel * 8
            };
        }

        return new ImageLoadResult<SKBitmap>()
        {
            Success = false,
        };
    }

    protected override ImageLoadResult<SKBitmap> LoadImageFile(string filePath)
    {
        // A missing path is not an error: the caller gets the file-type icon result instead.
        if (!System.IO.File.Exists(filePath))
        {
            return LoadFileTypeIconForFile(filePath);
        }

        // The stream is disposed only after LoadImageFromStream has returned its result.
        using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            return LoadImageFromStream(stream);
        }
    }

    protected override ImageLoadResult<SKBitmap> LoadImageFromStream(Stream stream)
    {
        SKBitmap bitmap = SkiaUtilities.LoadImageFromStream(stream);
        ImageLoadResult<SKBitmap> result = new ImageLoadResult<SKBitmap>();
        // On failure, Image, FullSize and BitsPerPixel keep their default values.
        if (bitmap == null)
        {
            result.Success = false;
        }
        else
        {
            result.Success = true;
            result.Image = bitmap;
            result.FullSize = new SizeF(bitmap.Width, bitmap.Height);
            result.BitsPerPixel = bitmap.BytesPerPixel * 8;
        }
        return result;
    }

    protected override SKBitmap ResizeImage(
        SKBitmap image, 
        SizeF newSize)
    {
        // Casting truncates fractional sizes, e.g. 10.9 becomes 10.
        SKBitmap resizedBitmap =
            new SKBitmap(
                (int)newSize.Width,
                (int)newSize.Height,
                isOpaque: false);
        image.ScalePixels(resizedBitmap, SKFilterQuality.High);
        return resizedBitmap;
    }
}
