/*
 * Draws a scene's shapes, images, text and backgrounds onto the SkiaSharp canvas of the surface
 * passed to SetNativeDrawingContext, which must be set before any drawing call because canvas
 * starts null. The SKPaint objects are shared between calls, and each draw overwrites their
 * colour, width, typeface or path effect. Runs of DrawCubic calls with the same stroke colour,
 * width and dash state are collected into one SKPath and drawn together. BeforeDraw, AfterDraw and
 * the other drawing methods flush that path first, so earlier curves stay beneath later shapes.
 * Backgrounds are rendered offscreen once per distinct key through a cache whose cycle BeforeDraw
 * and AfterDraw bracket. DrawText and MeasureText split text the same way so that emoji and other
 * unusual characters get a fallback typeface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreFx.System.Drawing;
using SkiaSharp;
using WelreLio.Core.Model;
using WelreLio.Graphics;
using WelreLio.Graphics.Imaging;
using WelreLio.Graphics.Primitives;
using static WelreLio.Graphics.Primitives.PathBuilder;
using WelreLio.OffscreenStage;
using WelreLio.Sys;
using WelreLio.SkiaCommon;

namespace WelreLio.Drawing.SkiaSharp
{
    /// <summary>
    /// Paints, the pending cubic path and the dash state are instance fields that each call reads
    /// and rewrites, so one instance carries style state from one call into the next.
    /// </summary>
    public sealed class SkiaSharpGraphics : IPlatformGraphics
    {
        /// <summary>
        /// Null until SetNativeDrawingContext runs, and each drawing method dereferences it.
        /// </summary>
        private SKCanvas canvas;
        /// <summary>
        /// Counts the segments appended to aggregatePath since the last flush;
        /// CompleteAggregatePath draws only when it is above zero.
        /// </summary>
        private int aggregatedDrawCubics;
        /// <summary>
        /// Created by CompleteAggregatePath, not here; DrawCubic appends to it without a null
        /// check, so a flush such as BeforeDraw has to run before the first DrawCubic.
        /// </summary>
        private SKPath aggregatePath;
        private readonly SkiaSharpImageManager imageManager;
        private readonly ISkiaTypefaceManager skiaTypefaceManager;
        /// <summary>
        /// Tracks whether aggregateStrokePaint currently carries the dash effect that DrawCubic
        /// installed.
        /// </summary>
        private bool curIsDashed;
        /// <summary>
        /// Holds the path effect aggregateStrokePaint had before dashing began, so it can be put
        /// back when dashing switches off.
        /// </summary>
        private SKPathEffect normalPathEffect;
        /// <summary>
        /// All channels zero, used with the Src blend mode so pixels are replaced rather than
        /// blended.
        /// </summary>
        private static readonly SKColor TRANSPARENT = new SKColor(0, 0, 0, 0);

        /// <summary>
        /// DrawImage changes its alpha briefly to apply opacity and then restores it.
        /// </summary>
        private SKPaint imagePaint = new SKPaint
                                                 {
                                                     IsAntialias = true,
                                                     FilterQuality = SKFilterQuality.Medium
                                                 };
        
        /// <summary>
        /// Shared stroke paint for circles, paths and rectangles; its colour and width are set
        /// again on each call that strokes.
        /// </summary>
        private SKPaint strokePaint = new SKPaint
                                                 {
                                                     IsAntialias = true,
                                                     IsStroke = true,
                                                     StrokeCap = SKStrokeCap.Round
                                                 };

        private SKPaint fillPaint = new SKPaint
                                                 {
                                                     IsAntialias = true,
                                                 };

        /// <summary>
        /// Kept apart from fillPaint, so measuring leaves the text size, typeface and colour of
        /// fillPaint unchanged.
        /// </summary>
        private SKPaint measurePaint = new SKPaint
                                                   {
                                                       IsAntialias = true,
                                                   };

        /// <summary>
        /// Used only for batched cubics; DrawCubic compares its colour and width with the incoming
        /// values to decide when a batch has to be flushed.
        /// </summary>
        private SKPaint aggregateStrokePaint = new SKPaint
                                                 {
                                                     IsAntialias = true,
                                                     IsStroke = true,
                                                     StrokeCap = SKStrokeCap.Round
                                                 };

        /// <summary>
        /// The key holds the bitmap reference itself, so the gradient-only render made while a
        /// wallpaper is still loading (null) and the later render with the bitmap are separate
        /// entries.
        /// </summary>
        private readonly SingleCycleCache<Tuple<SKBitmap, Color, Color, RectangleF, ImageLocation, PlexBackgroundGradientStyle>, SKImage> backgroundCache =
            new SingleCycleCache<Tuple<SKBitmap, Color, Color, RectangleF, ImageLocation, PlexBackgroundGradientStyle>, SKImage>(t =>
                                                                                                                                                      {
                                                                                                                                                          var bm = t.Item1;
                                                                                                                                                          var edgeColor =
                                                                                                                                                              t.Item2.ToSKColor();
                                                                                                                                                          var centerColor =
                                                                                                                                                              t.Item3.ToSKColor();
                                                                                                                                                          var pixelBounds = t.Item4;
                                                                                                                                                          var imageLocation = t.Item5;
                                                                                                                                                          var gradientStyle = t.Item6;
                                                                                                                                                          // The surface size comes from pixelBounds truncated
                                                                                                                                                          // to whole pixels, so a width of 1919.6 gives a
                                                                                                                                                          // 1919-pixel surface.
                                                                                                                                                          using (var skSurface = SKSurface.Create(new SKImageInfo((int)pixelBounds.Width,
                                                                                                                                                                (int)pixelBounds.Height, SKImageInfo.PlatformColorType,
                                                                                                                                                                SKAlphaType.Premul)))
                                                                                                                                                          {
                                                                                                                                                              // The shader gets pixelBounds, so the gradient
                                                                                                                                                              // geometry is measured in the surface's pixel space.
                                                                                                                                                              using (var gradientShader = CreateBackgroundShader(gradientStyle,
                                                                                                                                                                  edgeColor, centerColor, pixelBounds))
                                                                                                                                                              {
                                                                                                                                                                  using (var paint = new SKPaint { Shader = gradientShader })
                                                                                                                                                                  {
                                                                                                                                                                      // DrawPaint fills the whole surface with the
                                                                                                                                                                      // gradient before any wallpaper is placed on top.
                                                                                                                                                                      skSurface.Canvas.DrawPaint(paint);
                                                                                                                                                                      if (bm != null)
                                                                                                                                                                      {
                                                                                                                                                                          var imageRect =
                                                                                                                                                                              ImageUtility.GetScaledRectangle(pixelBounds,
                                                                                                                                                                                  new SizeF(bm.Width, bm.Height),
                                                                                                                                                                                  ImageScaleStyle.CoverRectangle, true, imageLocation);
                                                                                                                                                                          // A separate paint with High filter quality, unlike
                                                                                                                                                                          // the Medium quality of the instance imagePaint,
                                                                                                                                                                          // because this render runs only when the cache
                                                                                                                                                                          // builds a new entry.
                                                                                                                                                                          var imagePaint =
                                                                                                                                                                              new SKPaint
                                                                                                                                                                              {
                                                                                                                                                                                  IsAntialias = true,
                                                                                                                                                                                  FilterQuality = SKFilterQuality.High
                                                                                                                                                                              };
                                                                                                                                                                          skSurface.Canvas.DrawBitmap(bm,
                                                                                                                                                                              imageRect.ToSKRect(), imagePaint);
                                                                                                                                                                      }

                                                                                                                                                                      skSurface.Canvas.Flush();
                                                                                                                                                                      // Snapshot returns the surface contents as an
                                                                                                                                                                      // SKImage, which the cache keeps after the surface
                                                                                                                                                                      // is disposed.
                                                                                                                                                                      return skSurface.Snapshot();
                                                                                                                                                                  }
                                                                                                                                                              }
                                                                                                                                                          }
                                                                                                                                                      });

        public SkiaSharpGraphics(SkiaSharpImageManager imageManager, ISkiaTypefaceManager skiaTypefaceManager)
        {
            this.imageManager = imageManager;
            this.skiaTypefaceManager = skiaTypefaceManager;
        }

        #region IPlatformGraphics Members

        /// <summary>
        /// Draws any cubics left from before, makes sure aggregatePath exists for DrawCubic, and
        /// then opens the background cache cycle.
        /// </summary>
        public void BeforeDraw()
        {
            CompleteAggregatePath();
            backgroundCache.BeginCycle();
        }

        /// <summary>
        /// Draws the last batch of cubics so they reach the canvas before the cache cycle closes.
        /// </summary>
        public void AfterDraw()
        {
            CompleteAggregatePath();
            backgroundCache.EndCycle();
        }

        /// <summary>
        /// Draws the pending cubics in one DrawPath call and starts an empty path, or only creates
        /// the path when none exists yet. For example, three DrawCubic calls in the same style
        /// followed by DrawCircle give one path draw here, just before the circle.
        /// </summary>
        private void CompleteAggregatePath()
        {
            if (aggregatedDrawCubics > 0)
            {
                canvas.DrawPath(aggregatePath, aggregateStrokePaint);
                aggregatePath?.Dispose();
                aggregatePath = new SKPath();
                aggregatedDrawCubics = 0;
            }
            else
            if (aggregatePath == null)
            {
                aggregatePath = new SKPath();
            }
        }

        public void ClearToTransparent()
        {
            // With the Src blend mode the destination pixels, alpha included, are overwritten, so
            // whatever was drawn before ends up fully transparent.
            canvas.DrawColor(TRANSPARENT, SKBlendMode.Src);
        }

        /// <summary>
        /// pixelBounds sets the resolution of the cached render, and bounds is where it is drawn on
        /// the canvas, scaled to fit.
        /// </summary>
        public void DrawBackground(ImageKey wallpaperFileImageKey, Color edgeColor, Color centerColor, RectangleF bounds, RectangleF pixelBounds, ImageLocation imageLocation, PlexBackgroundGradientStyle gradientStyle)
        {
            SKBitmap image = null;
            if (!wallpaperFileImageKey.IsEmpty)
            {
                if (imageManager.HasImage(wallpaperFileImageKey))
                {
                    image = imageManager.GetImageOrDefault(wallpaperFileImageKey);
                }
                else
                {
                    // A wallpaper that is not loaded yet is queued, and this frame shows only the
                    // gradient; later calls use it once HasImage reports it.
                    imageManager.EnqueueImage(wallpaperFileImageKey);
                }
            }

            var backgroundImage = backgroundCache.Get(Tuple.Create(image, edgeColor, centerColor, pixelBounds, imageLocation, gradientStyle));
            canvas.DrawImage(backgroundImage, bounds.ToSKRect());
        }

        /// <summary>
        /// Horizontal style runs edge, centre, edge from top to bottom. Any other style is radial
        /// from the centre, with a radius reaching the corners. A 200x100 area, for example, gives
        /// centre (100,50) and radius sqrt(100²+50²) ≈ 111.8, so the corners get edgeColor exactly.
        /// </summary>
        private static SKShader CreateBackgroundShader(PlexBackgroundGradientStyle gradientStyle, SKColor edgeColor, SKColor centerColor, RectangleF stageBounds)
        {
            if (gradientStyle == PlexBackgroundGradientStyle.Horizontal)
            {
                // With null stop positions the three colours are spaced evenly down the height, so
                // for a height of 100 the edge colour is at y=0 and y=100 and the centre colour at
                // y=50.
                return SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, stageBounds.Height),
                                                     new[] { edgeColor, centerColor, edgeColor }, null,
                                                     SKShaderTileMode.Clamp);
            }
            else
            {
                var halfWidth = stageBounds.Width / 2;
                var halfHeight = stageBounds.Height / 2;
                var center = new SKPoint(halfWidth, halfHeight);
                var radius = (float) Math.Sqrt(halfWidth*halfWidth + halfHeight*halfHeight);
                return SKShader.CreateRadialGradient(center, radius, new [] { centerColor, edgeColor }, null, SKShaderTileMode.Clamp);
            }
        }

        /// <summary>
        /// Fill is drawn before stroke so the outline sits on top; a colour with zero alpha skips
        /// that pass.
        /// </summary>
        public void DrawCircle(Color fillColor, Color strokeColor, float strokeWidth, PointF center, float radius)
        {
            CompleteAggregatePath();
            if (fillColor.A > 0)
            {
                fillPaint.Color = fillColor.ToSKColor();
                canvas.DrawCircle(center.X, center.Y, radius, fillPaint);
            }
            if (strokeColor.A > 0)
            {
                strokePaint.Color = strokeColor.ToSKColor();
                strokePaint.StrokeWidth = strokeWidth;
                canvas.DrawCircle(center.X, center.Y, radius, strokePaint);
            }
        }

        /// <summary>
        /// points is read at indices 0 to 3, as start, first control, second control and end. The
        /// segment is only appended to the batch, and it reaches the canvas at the next flush.
        /// </summary>
        public void DrawCubic(Color strokeColor, float strokeWidth, PointF[] points, bool isDashed, float dashPhase)
        {
            var newColor = strokeColor.ToSKColor();
            // Any style change flushes first, so segments already collected are drawn with the
            // style they were added under.
            if (newColor != aggregateStrokePaint.Color || strokeWidth != aggregateStrokePaint.StrokeWidth || isDashed != curIsDashed)
            {
                CompleteAggregatePath();

                if (newColor != aggregateStrokePaint.Color)
                {
                    aggregateStrokePaint.Color = strokeColor.ToSKColor();
                }

                if (strokeWidth != aggregateStrokePaint.StrokeWidth)
                {
                    aggregateStrokePaint.StrokeWidth = strokeWidth;
                }

                if (isDashed != curIsDashed)
                {
                    curIsDashed = isDashed;
                    if (isDashed)
                    {
                        // The dash pattern is 1 unit on and (int)(5·max(1,width)^0.75) off: width
                        // 1 gives 5, width 4 gives 5·2.83 → 14, and width 0.5 is raised to 1 and
                        // also gives 5. The intervals and the phase of -2·dashPhase are fixed when
                        // dashing switches on, and later width or phase values stay unused until
                        // dashing is toggled.
                        normalPathEffect = aggregateStrokePaint.PathEffect;
                        aggregateStrokePaint.PathEffect = SKPathEffect.CreateDash(
                            new[] { 1.0f, (int)(5 * Math.Pow(Math.Max(1, strokeWidth), 0.75)) }, 
                            -dashPhase*2);
                    }
                    else
                    {
                        // The dash effect is disposed only after the earlier effect is back on the
                        // paint.
                        var saved = aggregateStrokePaint.PathEffect;
                        aggregateStrokePaint.PathEffect = normalPathEffect;
                        saved?.Dispose();
                    }
                }
            }

            // Each segment starts its own subpath with MoveTo, so segments that happen to meet are
            // not joined into one line.
            aggregatePath.MoveTo(points[0].X, points[0].Y);
            // When both control points equal their end points the curve is a straight line, and
            // LineTo is appended instead.
            if (points[0] == points[1] && points[2] == points[3])
            {
                aggregatePath.LineTo(points[3].X, points[3].Y);
            }
            else
            {
                aggregatePath.CubicTo(points[1].X, points[1].Y, points[2].X, points[2].Y, points[3].X, points[3].Y);
            }

            aggregatedDrawCubics++;
        }

        /// <summary>
        /// A key with no bitmap, or a bitmap with a zero native handle, draws nothing; unlike
        /// DrawBackground, nothing is queued here.
        /// </summary>
        public void DrawImage(ImageKey key, RectangleF frame, float opacity, bool animatingUseFastResample)
        {
            CompleteAggregatePath();

            var image = imageManager.GetImageOrDefault(key);
            if (image == null || image.Handle == 0)
            {
                return;
            }

            var originalColor = imagePaint.Color;
            if (opacity != 1.0f)
            {
                // The paint alpha scales the bitmap; opacity 0.5 gives (byte)127.5 = 127.
                imagePaint.Color = new SKColor(255, 255, 255, (byte) (255.0f*opacity));
            }

            canvas.DrawBitmap(image, frame.ToSKRect(), imagePaint);

            if (opacity != 1.0f)
            {
                // Restores the colour so later images are drawn fully opaque again.
                imagePaint.Color = originalColor;
            }
        }

        /// <summary>
        /// Only MoveTo, LineTo and CurveTo commands are converted; any other command type is
        /// skipped.
        /// </summary>
        public void DrawPath(Color fillColor, Color strokeColor, float strokeWidth, List<IPathCommand> pathCommands, StrokeDashStyle style = StrokeDashStyle.None, float dashPhase = 0)
        {
            CompleteAggregatePath();
            using (var path = new SKPath())
            {
                foreach (var pathCommand in pathCommands)
                {
                    if (pathCommand is MoveToCommand)
                    {
                        path.MoveTo(ToSkPoint((pathCommand as MoveToCommand).Point));
                    }
                    else if (pathCommand is LineToCommand)
                    {
                        path.LineTo(ToSkPoint((pathCommand as LineToCommand).Point));
                    }
                    else if (pathCommand is CurveToCommand)
                    {
                        var command = pathCommand as CurveToCommand;
                        path.CubicTo(ToSkPoint(command.Point1), ToSkPoint(command.Point2), ToSkPoint(command.Point3));
                    }
                }

                if (fillColor.A > 0)
                {
                    fillPaint.Color = fillColor.ToSKColor();
                    canvas.DrawPath(path, fillPaint);
                }
                
                if (strokeColor.A > 0)
                {
                    strokePaint.Color = strokeColor.ToSKColor();
                    strokePaint.StrokeWidth = strokeWidth;
                    if (style != StrokeDashStyle.None)
                    {
                        // The local copy of the current effect is restored once the dashed stroke
                        // has been drawn.
                        var normalPathEffect = strokePaint.PathEffect;
                        float[] segmentEffect = null;
                        if (style == StrokeDashStyle.Wide)
                        {
                            segmentEffect = wideSegments;
                        }
                        else if (style == StrokeDashStyle.Tiny)
                        {
                            segmentEffect = tinySegments;
                        }

                        // Wide dashes are 8 on and 5 off, Tiny ones 2 on and 2 off, shifted by
                        // -dashPhase.
                        var dash1PathEffect = strokePaint.PathEffect = SKPathEffect.CreateDash(segmentEffect, -dashPhase);

                        try
                        {
                            canvas.DrawPath(path, strokePaint);
                            // The earlier effect goes back on the paint before the finally block
                            // disposes the dash effect, so the paint never keeps a disposed effect
                            // after a normal draw.
                            strokePaint.PathEffect = normalPathEffect;
                        }
                        finally
                        {
                            dash1PathEffect?.Dispose();
                        }
                    }
                    else
                    {
                        canvas.DrawPath(path, strokePaint);
                    }
                }
            }
        }

        private SKPoint ToSkPoint(PointF point)
        {
            return new SKPoint(point.X, point.Y);
        }

        /// <summary>
        /// Dash intervals as on and off lengths in pairs, shared by DrawPath and DrawRectangle.
        /// </summary>
        private static float[] wideSegments = new [] { 8, 5f};
        private static float[] tinySegments = new [] { 2, 2f};

        /// <summary>
        /// angle is in radians; the canvas is turned by -angle about the rectangle's top-left
        /// corner for the drawing and turned back afterwards.
        /// </summary>
        public void DrawRectangle(Color fillColor, Color strokeColor, float strokeWidth, RectangleF rectangle, float angle, float cornerRadius, StrokeDashStyle style, float dashPhase)
        {
            CompleteAggregatePath();
            if (angle != 0)
            {
                canvas.RotateRadians(-angle, rectangle.X, rectangle.Y);
            }

            if (fillColor.A > 0)
            {
                fillPaint.Color = fillColor.ToSKColor();
                // The same corner radius is used on both axes, and 0 gives square corners.
                canvas.DrawRoundRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, cornerRadius, cornerRadius, fillPaint);
            }

            if (strokeColor.A > 0)
            {
                    strokePaint.Color = strokeColor.ToSKColor();
                    strokePaint.StrokeWidth = strokeWidth;
                    if (style != StrokeDashStyle.None)
                    {
                        var normalPathEffect = strokePaint.PathEffect;
                        float[] segmentEffect = null;
                        if (style == StrokeDashStyle.Wide)
                        {
                            segmentEffect = wideSegments;
                        }
                        else if (style == StrokeDashStyle.Tiny)
                        {
                            segmentEffect = tinySegments;
                        }

                        var dash1PathEffect = strokePaint.PathEffect = SKPathEffect.CreateDash(segmentEffect, -dashPhase);

                        try
                        {
                            canvas.DrawRoundRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, cornerRadius, cornerRadius, strokePaint);
                            strokePaint.PathEffect = normalPathEffect;
                        }
                        finally
                        {
                            dash1PathEffect?.Dispose();
                        }
                    }
                    else
                    {
                        canvas.DrawRoundRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, cornerRadius, cornerRadius, strokePaint);
                    }
                }

            // Applies the opposite rotation instead of Save/Restore, which returns the matrix to
            // its earlier state within floating-point precision.
            if (angle != 0)
            {
                canvas.RotateRadians(angle, rectangle.X, rectangle.Y);
            }
        }

        /// <summary>
        /// With a modifier of 1.0, adjustY in DrawText works out as fontSize·0·-0.75 = 0, so the
        /// text is placed by its ascent alone.
        /// </summary>
        private const float HeightAdjustModifier = 1.0f;
        private const float VerticalPlacementModifier = -0.75f;

        public void DrawText(Color fillColor, string text, string fontName, float fontSize, PointF location, float angle)
        {
            CompleteAggregatePath();
            fillPaint.TextSize = fontSize;
            fillPaint.Color = fillColor.ToSKColor();            
            fillPaint.Typeface = skiaTypefaceManager.GetTypeface(fontName);
            // Skia reports Ascent as a negative distance above the baseline, so this negation
            // treats location as the top of the text; an ascent of -9.3 puts the baseline at
            // location.Y + 9.3.
            var ascent = -fillPaint.FontMetrics.Ascent;
            var adjustY = fontSize * (HeightAdjustModifier - 1.0f) * VerticalPlacementModifier;

            var x = location.X;
            var y = location.Y + ascent + adjustY;

            if (angle != 0)
            {
                canvas.RotateRadians(-angle, location.X, location.Y);
            }

            // Each grouping marks a run that needs a fallback typeface, and the text between
            // groupings is drawn with the requested typeface.
            var groupings = SkiaTextHelper.Instance.GetCharacterGroupings(text);
            // Without groupings the whole string is drawn in one call.
            if (groupings.Count == 0)
            {
                canvas.DrawShapedTextFix(text, x, y, fillPaint);
            }
            else
            {
                int pos = 0;
                // Kept because fallback runs replace fillPaint.Typeface, and each plain run has to
                // switch back to it.
                var latestFamily = fillPaint.Typeface;
                foreach (var group in groupings)
                {
                    var start = group.start;
                    if (pos != start)
                    {
                        // In a 5-character text with one grouping at start 2 and length 2,
                        // characters 0–1 are drawn here, characters 2–3 with the fallback typeface
                        // below, and character 4 after the loop; x advances by each run's measured
                        // width.
                        var latin = text.Substring(pos, start - pos);
                        fillPaint.Typeface = latestFamily;
                        var posX = fillPaint.MeasureShapedText(latin);
                        canvas.DrawShapedTextFix(latin, x, y, fillPaint);
                        x += posX;
                        pos = start;
                    }

                    start = pos + group.length;
                    var emoji = text.Substring(pos, start - pos);
                    // The fallback typeface is chosen from the requested family name, whether the
                    // group is emoji, and its first character only.
                    fillPaint.Typeface = skiaTypefaceManager.GetTypefaceForUnusualCharacter(latestFamily.FamilyName, group.characterType == SkiaTextHelper.CharacterType.Emoji, emoji[0]);
                    var posEm = fillPaint.MeasureShapedText(emoji);
                    canvas.DrawShapedTextFix(emoji, x, y, fillPaint);
                    x += posEm;
                    pos = start;
                }

                // Trailing plain text is drawn without measuring, since nothing follows it.
                if (pos < text.Length)
                {
                    var start = text.Length;
                    var latin = text.Substring(pos, start - pos);
                    fillPaint.Typeface = latestFamily;
                    canvas.DrawShapedTextFix(latin, x, y, fillPaint);
                }
            }

            // Applies the opposite rotation about the same point to undo the one made before
            // drawing.
            if (angle != 0)
            {
                canvas.RotateRadians(angle, location.X, location.Y);
            }
        }

        /// <summary>
        /// Walks the text the same way as DrawText, so the width is the sum of the same run widths.
        /// The height is always ascent plus descent of the requested typeface, even when fallback
        /// runs are used, and it is still returned when the text is null or empty and the width is
        /// 0.
        /// </summary>
        public SizeF MeasureText(string text, string fontName, float fontSize)
        {
            measurePaint.TextSize = fontSize;
            measurePaint.Typeface = skiaTypefaceManager.GetTypeface(fontName);
            var height = -measurePaint.FontMetrics.Ascent + measurePaint.FontMetrics.Descent;
            var width = 0.0f;
            if (!string.IsNullOrEmpty(text))
            {
                var groupings = SkiaTextHelper.Instance.GetCharacterGroupings(text);
                if (groupings.Count == 0)
                {
                    width = measurePaint.MeasureShapedText(text);
                }
                else
                {
                    int pos = 0;
                    var latestFamily = measurePaint.Typeface;
                    foreach (var group in groupings)
                    {
                        var start = group.start;
                        if (pos != start)
                        {
                            var latin = text.Substring(pos, start - pos);
                            measurePaint.Typeface = latestFamily;
                            var posX = measurePaint.MeasureShapedText(latin);
                            width += posX;
                            pos = start;
                        }

                        start = pos + group.length;
                        var emoji = text.Substring(pos, start - pos);
                        measurePaint.Typeface = skiaTypefaceManager.GetTypefaceForUnusualCharacter(latestFamily.FamilyName, group.characterType == SkiaTextHelper.CharacterType.Emoji, emoji[0]);
                        var posEm = measurePaint.MeasureShapedText(emoji);
                        width += posEm;
                        pos = start;
                    }

                    if (pos < text.Length)
                    {
                        var start = text.Length;
                        var latin = text.Substring(pos, start - pos);
                        measurePaint.Typeface = latestFamily;
                        var posX = measurePaint.MeasureShapedText(latin);
                        width += posX;
                    }
                }
            }
            // Multiplying by 1.0f leaves the height unchanged.
            return new SizeF(width, height*1.0f);
        }

        /// <summary>
        /// Pops the state saved by PreClip, so each PreClip needs exactly one PostClip.
        /// </summary>
        public void PostClip()
        {
            canvas.Restore();
        }

        public void PreClip(RectangleF clipRectangle)
        {
            canvas.Save();
            // The new clip intersects any clip already in force, and antialiasing is off, so the
            // edge falls on whole pixels.
            canvas.ClipRect(clipRectangle.ToSKRect(), SKClipOperation.Intersect, false);
        }

        public Color GetImageColor(ImageKey key)
        {
            return imageManager.GetImageColor(key);
        }

        /// <summary>
        /// The context has to be an SKSurface, and any other type throws InvalidCastException on
        /// the cast.
        /// </summary>
        public void SetNativeDrawingContext(object nativeDrawingContext)
        {
            canvas = ((SKSurface)nativeDrawingContext).Canvas;
        }

        public IImageManager ImageManager => imageManager;

        public object PlatformSpecificView { get; set; }

        /// <summary>
        /// Moves cut back to the start of any emoji it would split in two. For an emoji at index 4
        /// with length 2, a cut of 5 becomes 4, while cuts of 4 or 6 sit on its boundaries and stay
        /// as they are.
        /// </summary>
        public int ValidateCutPoint(string text, int cut)
        {
            SkiaTextHelper.Instance.FindAllEmoji(text, (index, length) =>
            {
                if (index < cut && index + length > cut)
                {
                    cut = index;
                }
            });

            return cut;
        }
    }
    #endregion
}
