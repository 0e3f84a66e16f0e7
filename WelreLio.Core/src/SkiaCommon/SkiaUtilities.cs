using System;
using System.IO;
using SkiaSharp;

namespace WelreLio.SkiaCommon
{
    /// <summary>Which way a speech bubble's tail points from its body.</summary>
    public enum SpeechBubbleTailDirection
    {
        Up,
        Down,
    }

    /// <summary>
    /// Written for this build from its callers (SkiaSharpImageManager, KezaImage,
    /// SelectStockIconDialog, KezaSheet's preview bubble).
    /// </summary>
    public static class SkiaUtilities
    {
        /// <summary>
        /// Decodes any image format Skia reads; returns null when the stream holds no decodable
        /// image.
        /// </summary>
        public static SKBitmap LoadImageFromStream(Stream stream)
        {
            return SKBitmap.Decode(stream);
        }

        /// <summary>
        /// The outline of a rounded rectangle with a triangular tail on its top (Up) or bottom
        /// (Down) edge: the tail is tailSeparation wide at its base, which stays on the straight
        /// part of the edge, and its tip lies tailLength beyond the edge at x = tailPosition.
        /// </summary>
        public static SKPath GetSpeechBubble(this SKRect rect, float cornerRadius, float tailSeparation, float tailLength, float tailPosition, SpeechBubbleTailDirection direction)
        {
            using var body = new SKPath();
            body.AddRoundRect(rect, cornerRadius, cornerRadius);

            float half = tailSeparation / 2;
            float baseX = Math.Max(rect.Left + cornerRadius + half, Math.Min(tailPosition, rect.Right - cornerRadius - half));
            float edgeY = direction == SpeechBubbleTailDirection.Up ? rect.Top : rect.Bottom;
            float tipY = direction == SpeechBubbleTailDirection.Up ? rect.Top - tailLength : rect.Bottom + tailLength;
            using var tail = new SKPath();
            tail.MoveTo(baseX - half, edgeY);
            tail.LineTo(tailPosition, tipY);
            tail.LineTo(baseX + half, edgeY);
            tail.Close();

            return body.Op(tail, SKPathOp.Union);
        }
    }
}
