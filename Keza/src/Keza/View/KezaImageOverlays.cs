/*
 * Draws small overlays on top of inline images: a cached vector badge for images marked as
 * external files, and a rounded label with the image's scaling percent. The label is split into
 * two methods, one for the background and one for the text, which repeat the same percent and
 * text-size math so the rounded rect fits the text it sits behind.
 */
using System;
using WelreLio.SkiaCommon;
using SkiaSharp;
using Keza.Model;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using Ixlerio.View;

namespace Keza.View
{
    public static class KezaImageOverlays
    {
        /// <summary>
        /// Recorded on first use by ExternalFilePicture and reused for every later draw.
        /// </summary>
        private static SKPicture externalFilePicture;
        private static SKPaint blackFillPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = SKColor.Parse("000000")
        };
        private static SKPaint whiteOutlinePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = SKColor.Parse("ffffff"),
            StrokeWidth = 8
        };

        private static SKPicture ExternalFilePicture
        {
            get
            {
                if (externalFilePicture != null)
                    return externalFilePicture;

                using (var recorder = new SKPictureRecorder())
                {
                    using (var canvas = recorder.BeginRecording(SKRect.Create(0, 0, 100, 100)))
                    {
                        using (var path = new SKPath())
                        {
                            path.FillType = SKPathFillType.EvenOdd;

                            path.MoveTo(7.5f, 75f);
                            path.LineTo(30.4f, 75f);
                            path.LineTo(30.4f, 97.9f);
                            path.LineTo(22.8f, 90.3f);
                            path.LineTo(15.3f, 97.9f);
                            path.LineTo(15.3f, 97.9f);
                            path.LineTo(12f, 101.3f);
                            path.LineTo(13.7f, 107.7f);
                            path.LineTo(6.2f, 101.7f);
                            path.LineTo(7.5f, 91.4f);
                            path.LineTo(15.5f, 83f);
                            path.Close();

                            // The shape is recorded in a 100 by 100 box; stroking in white with
                            // width 8 before filling in black leaves a white halo around the
                            // outline.
                            canvas.DrawPath(path, whiteOutlinePaint);
                            canvas.DrawPath(path, blackFillPaint);

                            externalFilePicture = recorder.EndRecording();
                            return externalFilePicture;
                        }
                    }
                }
            }
        }

        internal static void Draw(string overlay, SKCanvas canvas, SKRect imageRect)
        {
            canvas.Save();

            canvas.Translate(imageRect.Left, imageRect.Top);
            // Scaling by height/100 maps the 100-unit picture onto the image height, anchored at
            // its top-left; a 40-pixel-tall image draws it at 0.4.
            canvas.Scale(imageRect.Height / 100);

            // Unknown overlay names draw nothing, and Save and Restore still pair up.
            if (overlay == "external-file")
                canvas.DrawPicture(ExternalFilePicture);

            canvas.Restore();
        }

        public static void DrawScalingInfo(SKCanvas canvas, SKPaint paint, TextSequence TextSequence, SKRect imageRect, float sizeRatio)
        {
            // The fraction is capped at 1, then rounded to the nearest 5 percent: 0.47 gives 9.4 +
            // 0.5 = 9.9, truncated to 9, times 5 = 45%.
            var percentRounded = ((int)(Math.Min(1, TextSequence.Image.MaxSizeRelativeToWidth * sizeRatio) * 20 + 0.5)) * 5;
            var percentString = percentRounded.ToString("N0") + "%";
            // Text is 1.2 times the sequence text size but never more than half the image height.
            float textSize = Math.Min(TextSequence.TextSize * 1.2f, imageRect.Height / 2);
            paint.TextSize = textSize;

            if (KezaPreferences.UseTextShaping)
            {
                float textLength = paint.MeasureShapedText(percentString);
                // Centered horizontally by half the measured width; adding a third of the text
                // size to the baseline roughly centers the glyphs vertically.
                canvas.DrawShapedTextFix(percentString, imageRect.MidX - textLength / 2, imageRect.MidY + textSize / 3, paint);
            }
            else
            {
                var textLength = paint.MeasureText(percentString);
                canvas.DrawText(percentString, imageRect.MidX - textLength / 2, imageRect.MidY + textSize / 3, paint);
            }
        }

        public static void DrawScalingInfoBackground(SKCanvas canvas, SKPaint paint, TextSequence TextSequence, SKRect imageRect, float sizeRatio)
        {
            var percentRounded = ((int)(Math.Min(1, TextSequence.Image.MaxSizeRelativeToWidth * sizeRatio) * 20 + 0.5)) * 5;
            var percentString = percentRounded.ToString("N0") + "%";
            float textSize = Math.Min(TextSequence.TextSize * 1.2f, imageRect.Height / 2);
            paint.TextSize = textSize;

            float textLength;
            if (KezaPreferences.UseTextShaping)
            {
                textLength = paint.MeasureShapedText(percentString);
            }
            else
            {
                textLength = paint.MeasureText(percentString);
            }
            // A quarter of the text size is added as horizontal padding; the rect below is one
            // text size tall, centered on the image middle, with corners rounded at 0.2 of the
            // text size.
            textLength += textSize * 0.25f;

            canvas.DrawRoundRect(imageRect.MidX - textLength / 2, imageRect.MidY - textSize / 2, textLength, textSize, textSize * 0.2f, textSize * 0.2f, paint);
        }
    }
}
