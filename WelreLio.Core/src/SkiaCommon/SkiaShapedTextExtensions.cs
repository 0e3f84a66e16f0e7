using System.Runtime.CompilerServices;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its callers (SkiaSharpGraphics, KezaImageOverlays, KezaSheet):
    /// draws and measures text shaped by HarfBuzz with the paint's typeface, size and colour,
    /// reusing one shaper per typeface rather than building one for every call.
    /// </summary>
    public static class SkiaShapedTextExtensions
    {
        private static readonly ConditionalWeakTable<SKTypeface, SKShaper> shapers = new();

        private static SKShaper GetShaper(SKTypeface typeface) => shapers.GetValue(typeface, t => new SKShaper(t));

        /// <summary>Draws text with its left end at x and its baseline at y.</summary>
        public static void DrawShapedTextFix(this SKCanvas canvas, string text, float x, float y, SKPaint paint)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            using var font = paint.ToFont();
            canvas.DrawShapedText(GetShaper(paint.Typeface ?? SKTypeface.Default), text, x, y, SKTextAlign.Left, font, paint);
        }

        /// <summary>The advance width of the shaped text.</summary>
        public static float MeasureShapedText(this SKPaint paint, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            using var font = paint.ToFont();
            return GetShaper(paint.Typeface ?? SKTypeface.Default).Shape(text, font).Width;
        }
    }
}
