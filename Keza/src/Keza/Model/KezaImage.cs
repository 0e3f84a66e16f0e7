using CSharpMath.Rendering;
using CSharpMath.Rendering.BackEnd;
using CSharpMath.Rendering.FrontEnd;
using CSharpMath.SkiaSharp;
using SkiaSharp;
using Svg.Skia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using WelreLio.Sys;
using WelreLio.SkiaCommon;
using WelreLio.Sys.Logging;
using Thread = System.Threading.Thread;

namespace Keza.Model
{
    public class KezaImage : IDisposable
    {
        static readonly ILogger logger = LogManager.GetLogger("Keza.Model.KezaImage");
        SKBitmap? bitmap;
        SKSvg? svg;
        bool isLoading = false;
        /// <summary>
        /// Counts loads that ended with a null bitmap or an error; at 2 or more, a local file is no
        /// longer opened.
        /// </summary>
        int failedLoadCount = 0;
        /// <summary>
        /// Raised by IncrementUseCount and lowered by Release. ReleaseResources refuses to run
        /// while it is above zero unless forced.
        /// </summary>
        int useCount = 0;
        /// <summary>
        /// Set only when the address has a text-height parameter and no usable width parameter.
        /// When set, the height follows the text size instead of the image's own size.
        /// </summary>
        float? sizeRelativeToTextHeight = null;
        public readonly string Overlay;
        public string ImageAddress { get; private set; }
        public bool IsShowingPlaceholder { get; private set; } = false;
        public string? BasePath { get; private set; }

        public float MaxSizeRelativeToWidth => maxSizeRelativeToWidth;
        /// <summary>
        /// A width parameter of 40p gives 0.4; the value stays 1 when that parameter is absent.
        /// </summary>
        private float maxSizeRelativeToWidth = 1;

        DateTime usedTime;
        Action? OnLoadComplete;
        private const float GoldenRatio = 1.618034f;

        public KezaImage(string imageAddress, string? basePath)
        {
            BasePath = basePath;
            if (imageAddress.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
            {
                imageAddress = imageAddress.Substring(7);
            }
            var addressInfo = new ImageAddressInfo(imageAddress);
            // A width parameter takes precedence. The text-height parameter is read only when
            // width is absent or not a number.
            if (addressInfo.WidthPercentage != null)
            {
                maxSizeRelativeToWidth = (float)addressInfo.WidthPercentage / 100;
            }
            else if (addressInfo.TextHeightPercentage != null)
            {
                this.sizeRelativeToTextHeight = (float)addressInfo.TextHeightPercentage / 100;
            }
            Overlay = addressInfo.Overlay;
            // ImageAddress keeps only the part before "#$", so loading never sees the parameters.
            ImageAddress = addressInfo.RootImageAddress;

            usedTime = DateTime.UtcNow;
        }

        public const string MathProtocol = "math://";

        /// <summary>
        /// Takes the text after the first '#', lowercases it and splits it on '$', dropping empty
        /// pieces. It keeps each piece that splits on '=' into exactly two non-empty parts, so
        /// "a.png#$Width=40p$" gives width→40p.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetImageUrlFragmentParameters(string url)
        {
            var parameters = new List<KeyValuePair<string, string>>();

            var sectionStart = url.IndexOf('#');
            // find "$...$" after the first "#" in the URL
            if (sectionStart != -1)
            {
                var fragments = url.Substring(sectionStart + 1).ToLower().Split('$', StringSplitOptions.RemoveEmptyEntries);
                foreach (var fragment in fragments) // should be just one item after the split for the "$"
                {
                    var keyValue = fragment.Split('=', StringSplitOptions.RemoveEmptyEntries);
                    if (keyValue.Length == 2)
                    {
                        var parameter = new KeyValuePair<string, string>(keyValue[0], keyValue[1]);
                        parameters.Add(parameter);
                    }
                }
            }
            return parameters;
        }

        public bool IsLoaded => bitmap is not null || svg is not null || IsShowingPlaceholder;
        /// <summary>
        /// True before any load for addresses ending in .svg, and while the placeholder is shown,
        /// so callers can choose the SVG path before the data exists.
        /// </summary>
        public bool IsSvg => svg is not null || ImageAddress.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || IsShowingPlaceholder;
        /// <summary>
        /// False while a load is running, so the same image is not started twice. After
        /// ReleaseResources frees a finished load's data it turns true again, unless the
        /// placeholder is showing.
        /// </summary>
        public bool NeedsToBeLoaded => !IsLoaded && !isLoading;

        public float ImageWidth { get; private set; } = 0;
        public float ImageHeight { get; private set; } = 0;
        public SKSvg GetSvg()
        {
            // Throws for bitmap images. When the placeholder is shown, it is returned instead of
            // the image's own SVG; that instance is static and shared by every image showing the
            // placeholder.
            if (IsSvg == false)
            {
                throw new Exception("Not an SVG");
            }
            if (IsShowingPlaceholder)
            {
                return PlaceholderSvg;
            }
            usedTime = DateTime.UtcNow;
            return svg;
        }

        public double SecondsSinceLastUse => (DateTime.UtcNow - usedTime).TotalSeconds;

        private static SKSvg? placeholderSvg;
        /// <summary>
        /// Loaded once from the embedded resource and then reused. If parsing fails or throws, the
        /// instance is disposed and the field reset to null before the exception propagates, so a
        /// later access tries again.
        /// </summary>
        private static SKSvg PlaceholderSvg
        {
            get
            {
                if (placeholderSvg is not null)
                {
                    return placeholderSvg;
                }

                using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("KezaCore.Images.missing.svg");
                placeholderSvg = new SKSvg();
                try
                {
                    var picture = placeholderSvg.Load(stream);
                    if (picture is null)
                    {
                        placeholderSvg.Dispose();
                        placeholderSvg = null;
                        throw new InvalidDataException("Placeholder SVG could not be parsed.");
                    }
                }
                catch
                {
                    if (placeholderSvg is not null)
                    {
                        placeholderSvg.Dispose();
                        placeholderSvg = null;
                    }
                    throw;
                }

                return placeholderSvg;
            }
        }

        /// <summary>
        /// Returns a new bitmap resized to the rounded target size and leaves the stored bitmap
        /// untouched. It returns null for SVG images, when no bitmap is loaded, and when resizing
        /// throws (the error is logged).
        /// </summary>
        public SKBitmap? GetScaledBitmap(float width, float height)
        {
            if (IsSvg)
            {
                return null;
            }
            SKBitmap scaled = null;
            int imageWidth = (int)Math.Round(width);
            int imageHeight = (int)Math.Round(height);
            if (bitmap is not null)
            {
                try
                {
                    scaled = bitmap.Resize(new SKImageInfo(imageWidth, imageHeight), SKFilterQuality.Medium);
                }
                catch (Exception e)
                {
                    logger.Error(LogMessage.Create($"Exception scaling bitmap {ImageAddress} to {imageWidth} x {imageHeight} from {bitmap.Width} x {bitmap.Height}: {e}"));
                    return null;
                }
            }
            usedTime = DateTime.UtcNow;
            return scaled;
        }

        internal async Task LoadAsync(Action onLoadComplete)
        {
            isLoading = true;
            OnLoadComplete = onLoadComplete;
            // is it a URL or a file?
            if (KezaUtilities.IsUrl(ImageAddress))
            {
                try 
                {
                    // Network failures and decode failures both land in the catch below, which
                    // logs the error and switches to the placeholder.
                    using (var stream = await KezaUtilities.httpClient.GetStreamAsync(this.ImageAddress))
                    {
                        // we can only seek on a seekable stream, so we copy the web stream to a memory stream first
                        using (var memStream = new MemoryStream())
                        {
                            await stream.CopyToAsync(memStream);
                            // Rewinds after the copy so the decoders read from the first byte.
                            memStream.Seek(0, SeekOrigin.Begin);
                            if (ImageAddress.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                            {
                                svg = new SKSvg();
                                try
                                {
                                    var picture = svg.Load(memStream);
                                    if (picture is null)
                                    {
                                        svg.Dispose();
                                        svg = null;
                                        throw new InvalidDataException("SVG could not be parsed: " + ImageAddress);
                                    }
                                    ImageWidth = picture.CullRect.Width;
                                    ImageHeight = picture.CullRect.Height;
                                }
                                catch
                                {
                                    if (svg is not null)
                                    {
                                        svg.Dispose();
                                        svg = null;
                                    }
                                    throw;
                                }
                            }
                            else
                            {
                                bitmap = SkiaUtilities.LoadImageFromStream(memStream);
                                ImageWidth = bitmap.Width;
                                ImageHeight = bitmap.Height;
                            }
                            // Marks the load finished before the callback, so code run by the
                            // callback already sees the image as loaded.
                            isLoading = false;
                            OnLoadComplete?.Invoke();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // don't show popups in this situation. seems there are frequent problems pulling images from the web over https that are hard to track down. they seem random
                    logger.Error(LogMessage.Create($"Exception loading image {ImageAddress}: {ex}"));
                    // This path leaves isLoading set, but IsShowingPlaceholder makes IsLoaded
                    // true, so NeedsToBeLoaded still reports false.
                    LoadMissingImagePlaceholder();
                    return;
                }
            }
            else
            {
                AttemptToFinishLoadingLocalImage();
            }

        }

        /// <summary>
        /// Decodes the stream as SVG when the extension ends in .svg, and as a bitmap otherwise,
        /// then records the image's size. A null bitmap, or an error other than IOException, adds
        /// one to failedLoadCount. Whatever the outcome, isLoading is cleared and the completion
        /// callback runs at the end.
        /// </summary>
        private void LoadImageFromStream(Stream stream, string extension, int recursionCount)
        {
            try
            {
                if (extension.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    svg = new SKSvg();
                    try
                    {
                        var picture = svg.Load(stream);
                        if (picture is null)
                        {
                            svg.Dispose();
                            svg = null;
                            throw new InvalidDataException("SVG could not be parsed: " + ImageAddress);
                        }
                        ImageWidth = picture.CullRect.Width;
                        ImageHeight = picture.CullRect.Height;
                    }
                    catch
                    {
                        if (svg is not null)
                        {
                            svg.Dispose();
                            svg = null;
                        }
                        throw;
                    }
                }
                else
                {
                    bitmap = SkiaUtilities.LoadImageFromStream(stream);
                    if (bitmap is not null)
                    {
                        ImageWidth = bitmap.Width;
                        ImageHeight = bitmap.Height;
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create($"Failed to load image {ImageAddress}: bitmap is null"));
                        failedLoadCount++;
                    }
                }
            }
            catch (IOException ex)
            {
                // This exception can occur when the file is still being written
                if (recursionCount < 2)
                {
                    logger.Warn(LogMessage.Create($"Retrying loading image {ImageAddress}"));
                    // wait 200 ms to give the unfinished file a chance to finish loading
                    Task.Delay(200).ContinueWith(t =>
                    {
                        recursionCount = recursionCount++;
                        AttemptToFinishLoadingLocalImage(recursionCount);
                    });
                }
                else
                {
                    logger.Error(LogMessage.Create($"Retried {recursionCount} times. Exception loading image {ImageAddress}: {ex}"));
                    failedLoadCount++;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception loading image {ImageAddress}: {ex}"));
                failedLoadCount++;
            }
            isLoading = false;
            OnLoadComplete?.Invoke();
        }

        public void AttemptToFinishLoadingLocalImage(int recursionCount = 0)
        {
            if (isLoading == false) return;
            if (ImageAddress.StartsWith(MathProtocol))
            {
                var mathInfo = MathExpressionInfo.FromAddress(ImageAddress);
                // Renders at three times the size and divides the bitmap size back by 3, so the
                // layout size stays in points; a 300×120 bitmap gives 100×40.
                var scale = 3f;
                // The text color is passed as both the normal color and the error color.
                bitmap = GetBitmapForMath(mathInfo.Expression, mathInfo.TextColor, mathInfo.TextColor, scale);
                if (bitmap is not null)
                {
                    ImageWidth = bitmap.Width / scale;
                    ImageHeight = bitmap.Height / scale;
                }
                isLoading = false;
                OnLoadComplete?.Invoke();
                return;
            }

            if (KezaUtilities.IsImageData(ImageAddress, out var extension))
            {
                var dataStart = ImageAddress.IndexOf(',');
                var data = ImageAddress.Substring(dataStart + 1);
                // Invalid base64 throws FormatException here, outside any catch in this method.
                var byteArray = Convert.FromBase64String(data);
                using (var stream = new MemoryStream(byteArray))
                {
                    LoadImageFromStream(stream, extension, recursionCount);
                }
                return;
            }
            // otherwise the address is a file path
            var localPath = ImageAddress.Replace('\\', '/');
            // A path is retried under BasePath only when it is not found as given.
            if (File.Exists(localPath) == false && string.IsNullOrWhiteSpace(this.BasePath) == false)
            {
                // try again with the base path
                localPath = Path.Combine(BasePath, localPath);
            }
            if (File.Exists(localPath) == false)
            {
                // the ( and ) characters are sometimes encoded as %40 and %41 respectively in the file path
                localPath = localPath.Replace("%40", "(");
                localPath = localPath.Replace("%41", ")");
            }
            if (File.Exists(localPath))
            {
                // After two counted failures the file is no longer opened, and isLoading stays
                // set.
                if (failedLoadCount < 2)
                {
                    using (var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
                    {
                        extension = Path.GetExtension(localPath);
                        LoadImageFromStream(stream, extension, recursionCount);
                    }
                }
                else
                {
                    logger.Info(LogMessage.Create($"Image has failed to load {failedLoadCount} times. Giving up. {ImageAddress}"));
                    return;
                }
            }
            else
            {
                logger.Info(LogMessage.Create($"Image not available yet at {ImageAddress}"));
            }
        }

        /// <summary>
        /// Measures the expression, then draws it onto a surface padded by a 4-point margin on
        /// every side and scaled by scale. For a 50×20 measure at scale 3, the surface is (50+8)×3
        /// = 174 by (20+8)×3 = 84 pixels. The caller owns the returned bitmap.
        /// </summary>
        public static SKBitmap? GetBitmapForMath(string mathExpression, SKColor color, SKColor errorColor, float scale)
        {
            var sizeMathPainter = new MathPainter
            { LaTeX = mathExpression, TextColor = color, ErrorColor = errorColor};
            var textSizePoints = CoreFx.System.Drawing.SizeF.Empty;
            try
            {
                var size = sizeMathPainter.Measure().Size;
                textSizePoints.Width = size.Width;
                textSizePoints.Height = size.Height;
            }
            catch (InvalidOperationException) // known bug in CSharpMath.SkiaSharp.MathPainter
            {
                System.Threading.Thread.Sleep(new Random().Next(50));
                var size = sizeMathPainter.Measure().Size;
                textSizePoints.Width = size.Width;
                textSizePoints.Height = size.Height;
            }
            var margin = 4;

            using (var surface = SKSurface.Create(new SKImageInfo((int)((textSizePoints.Width + margin*2) * scale), 
                (int)((textSizePoints.Height + margin*2) * scale))))
            {
                var canvas = surface.Canvas;
                // The scale matrix lets the drawing use point coordinates while filling the
                // enlarged surface.
                canvas.SetMatrix(SKMatrix.CreateScale(scale, scale));
                sizeMathPainter.Draw(surface.Canvas, TextAlignment.BottomLeft, new CSharpMath.Structures.Thickness(), margin, margin);
                using (var pngSnapshot = surface.Snapshot())
                {
                    return SKBitmap.FromImage(pngSnapshot);
                }
            }
        }

        /// <summary>
        /// Encodes the rendered bitmap as PNG at quality 100. The bitmap is disposed when the block
        /// ends, after encoding has produced the data behind the stream.
        /// </summary>
        public static Stream? GetPngStreamForMath(string mathExpression, SKColor color, SKColor errorColor, float scale)
        {
            using (var bitmap = GetBitmapForMath(mathExpression, color, errorColor, scale))
            {
                return bitmap.Encode(SKEncodedImageFormat.Png, 100).AsStream();
            }
        }
        /// <summary>
        /// Uses the placeholder's picture bounds as the image size and runs the completion
        /// callback. The shared placeholder loads on first use and throws if it cannot be parsed.
        /// </summary>
        private void LoadMissingImagePlaceholder()
        {
            IsShowingPlaceholder = true;
            ImageWidth = PlaceholderSvg.Picture.CullRect.Width;
            ImageHeight = PlaceholderSvg.Picture.CullRect.Height;
            OnLoadComplete?.Invoke();
        }

        public void IncrementUseCount()
        {
            useCount++;
        }
        public void Release()
        {
            useCount--;
        }
        public bool IsInUse => useCount > 0;
        /// <summary>
        /// Throws while the image is in use unless ignoreUseCount is true. Only the bitmap and the
        /// SVG are freed; the size, the parameters and the placeholder flag remain, so the image
        /// can be loaded again later.
        /// </summary>
        public void ReleaseResources(bool ignoreUseCount = false)
        {
            if (useCount > 0 && ignoreUseCount == false)
            {
                throw new Exception($"KezaImage is still in use {this.ImageAddress}");
            }
            if (bitmap is not null)
            {
                bitmap.Dispose();
                bitmap = null;
            }
            if (svg is not null)
            {
                svg.Dispose();
                svg = null;
            }
        }

        public bool IsSizeRelativeToTextHeight => sizeRelativeToTextHeight is not null;

        /// <summary>
        /// With a text-height fraction, the result is the text size times that fraction, rounded:
        /// text size 16 with fraction 1.5 gives 24. Otherwise the static overload fits the loaded
        /// size, capping bitmaps at their own height while SVGs may grow.
        /// </summary>
        internal int GetHeightToFitInside(float availableWidth, float? availableHeight, float textSize)
        {
            if (sizeRelativeToTextHeight is not null)
            {
                return (int)(textSize * sizeRelativeToTextHeight! + 0.5f); // add 0.5 to round
            }
            return GetHeightToFitInside(availableWidth, availableHeight, this.ImageWidth, this.ImageHeight, this.maxSizeRelativeToWidth, (IsSvg == false));
        }

        private static float GetAspectRatio(float w, float h)
        {
            // A zero width or height, as before loading, falls back to the golden ratio so the
            // layout still gets a finite shape.
            if (w == 0 || h == 0) return GoldenRatio;  // golden ratio (if no image)
            return w / h;
        }

        /// <summary>
        /// For an 800×400 bitmap in a width of 300: ratio 2 gives 150. The square option would cap
        /// this at 300 only if it were larger. The bitmap height of 400 does not lower it, a 0.4
        /// width fraction gives 60, and an available height of 50 gives 50.
        /// </summary>
        private static int GetHeightToFitInside(float availableWidth, float? availableHeight, float w, float h, float maxSizeRelativeToWidth, bool restrictToMaxSize)
        {

            var ratio = GetAspectRatio(w, h);
            var maxHeight = (int)Math.Floor(availableWidth / ratio);
            if (KezaPreferences.ScaleImagesToFitInsideSquare && availableWidth < maxHeight)
            {
                // happens when the image is initially added to the note and we don't know the width & height: we need to temporarily keep square
                maxHeight = (int)availableWidth;
            }
            if (restrictToMaxSize && h < maxHeight)
            {
                maxHeight = (int)h;
            }
            maxHeight = (int)(maxHeight * maxSizeRelativeToWidth);
            if (availableHeight.HasValue && availableHeight.Value < maxHeight)
            {
                maxHeight = (int)availableHeight.Value;
            }
            return maxHeight;
        }

        internal int GetWidthForHeight(int height)
        {
            // Both conversions floor the result: height 75 with ratio 1.5 gives 112.
            var ratio = GetAspectRatio(this.ImageWidth, this.ImageHeight);
            return (int)Math.Floor(height * ratio);
        }

        internal int GetHeightForWidth(int width)
        {
            var ratio = GetAspectRatio(this.ImageWidth, this.ImageHeight);
            return (int)Math.Floor(width / ratio);
        }

        public void Dispose()
        {
            // Dispose goes through the same use-count check, so disposing an image that is still
            // in use throws.
            ReleaseResources();
        }
    }
}
