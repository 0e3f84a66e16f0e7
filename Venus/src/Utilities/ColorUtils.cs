/*
 * Provides colour helpers in two parallel sets, one for SkiaSharp SKColor and one for
 * WelreLio.Graphics.Color. These helpers lighten, darken and invert colours, measure luminance,
 * shift colours in HSL space and derive a highlight colour from a background. The SKColor versions
 * use SkiaSharp's ToHsl and FromHsl, where saturation and lightness run from 0 to 100, and they
 * clamp with Clamp100. The WelreLio versions use the private RgbToHsl and HslToRgb pair, where
 * saturation and lightness run from 0 to 1 and hue is in degrees, and they clamp with Clamp01.
 * Each method keeps the input's alpha, except the achromatic branch of the WelreLio
 * ToHighlightColor.
 */
using System;
using WelreLio.Graphics;

namespace Venus.Utilities
{
    public static class ColorUtils
    {
        /// <summary>
        /// Each channel moves the fraction amount of its distance to 255, and the byte cast
        /// truncates the result. For example, red 100 with amount 0.5 gives 100 + 155 × 0.5 =
        /// 177.5, which becomes 177.
        /// </summary>
        public static SkiaSharp.SKColor Lighten(SkiaSharp.SKColor color, double amount)
        {
            // Interpolate towards white by 'amount' (0.0 to 1.0)
            byte r = (byte)(color.Red + (255 - color.Red) * amount);
            byte g = (byte)(color.Green + (255 - color.Green) * amount);
            byte b = (byte)(color.Blue + (255 - color.Blue) * amount);

            return new SkiaSharp.SKColor(r, g, b, color.Alpha);
        }

        /// <summary>
        /// Each channel is scaled by (1 − amount). For example, 200 with amount 0.25 gives 150, and
        /// amount 1 gives black.
        /// </summary>
        public static SkiaSharp.SKColor Darken(SkiaSharp.SKColor color, double amount)
        {
            // Interpolate towards black by 'amount' (0.0 to 1.0)
            byte r = (byte)(color.Red * (1.0 - amount));
            byte g = (byte)(color.Green * (1.0 - amount));
            byte b = (byte)(color.Blue * (1.0 - amount));
            return new SkiaSharp.SKColor(r, g, b, color.Alpha);
        }

        /// <summary>
        /// Each channel becomes 255 minus itself, so (10, 200, 255) becomes (245, 55, 0), while
        /// alpha is left unchanged.
        /// </summary>
        public static SkiaSharp.SKColor Invert(SkiaSharp.SKColor color)
        {
            // Invert each color channel.
            byte r = (byte)(255 - color.Red);
            byte g = (byte)(255 - color.Green);
            byte b = (byte)(255 - color.Blue);
            return new SkiaSharp.SKColor(r, g, b, color.Alpha);
        }

        /// <summary>
        /// The weights add up to 1, so the result runs from 0 for black to 1 for white. Pure green
        /// gives 0.587 and pure blue gives 0.114.
        /// </summary>
        public static double GetLuminance(SkiaSharp.SKColor color)
        {
            // Using a common luminance formula.
            return (0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue) / 255.0;
        }

        public static bool IsDark(SkiaSharp.SKColor color)
        {
            // A colour is dark when its luminance is below 0.5, so pure blue (0.114) counts as
            // dark and pure green (0.587) does not.
            return GetLuminance(color) < 0.5;
        }

        /// <summary>
        /// Saturation is multiplied by saturationShift, while luminanceShift is added in percentage
        /// points on the 0 to 100 scale. Alpha is applied again only when the input is not fully
        /// opaque.
        /// </summary>
        public static SkiaSharp.SKColor ShiftWithHsl(SkiaSharp.SKColor color, float hueShift, float saturationShift, float luminanceShift)
        {
            color.ToHsl(out var h, out var s, out var l);

            // In C#, % keeps the sign of the dividend, so a negative shift can give a negative
            // hue; for example, 10 + (−30) gives −20.
            h = (h + hueShift) % 360f;
            s = Clamp100(s * saturationShift);
            l = Clamp100(l + luminanceShift);

            var shifted = SkiaSharp.SKColor.FromHsl(h, s, l);
            return color.Alpha == 255 ? shifted : shifted.WithAlpha(color.Alpha);
        }

        // Convert a background color (e.g., tab bar background) into a highlight color (e.g., active tab)
        // by boosting saturation and lightness while handling near-neutral/gray backgrounds.
        public static SkiaSharp.SKColor ToHighlightColor(
            SkiaSharp.SKColor background,
            float targetSaturation = 100f,
            float targetLightness  = 64f)
        {
            background.ToHsl(out var h, out var s, out var l);

            // If the base is nearly achromatic, pick a fixed accent instead.
            if (s < 1f)
            {
                var highlight = l < 50f
                    ? SkiaSharp.SKColor.FromHsl(218f, 100f, 64f)   // light-ish blue for dark backgrounds
                    : SkiaSharp.SKColor.FromHsl(203f, 100f, 61f);  // deeper blue for bright backgrounds

                return background.Alpha == 255 ? highlight : highlight.WithAlpha(background.Alpha);
            }

            // Keep original hue, bump saturation and lightness into a “highlight” range.
            var targetS = Clamp100(targetSaturation);
            var targetL = Clamp100(targetLightness);

            // Only the background's hue is kept. With the defaults, saturation and lightness are
            // replaced by 100 and 64.
            var result = SkiaSharp.SKColor.FromHsl(h % 360f, targetS, targetL);
            return background.Alpha == 255 ? result : result.WithAlpha(background.Alpha);
        }

        public static WelreLio.Graphics.Color Lighten(WelreLio.Graphics.Color color, double amount)
        {
            // Interpolate towards white by 'amount' (0.0 to 1.0)
            byte r = (byte)(color.R + (255 - color.R) * amount);
            byte g = (byte)(color.G + (255 - color.G) * amount);
            byte b = (byte)(color.B + (255 - color.B) * amount);

            return WelreLio.Graphics.Color.FromArgb(color.A, r, g, b);
        }

        public static WelreLio.Graphics.Color Darken(WelreLio.Graphics.Color color, double amount)
        {
            // Interpolate towards black by 'amount' (0.0 to 1.0)
            byte r = (byte)(color.R * (1.0 - amount));
            byte g = (byte)(color.G * (1.0 - amount));
            byte b = (byte)(color.B * (1.0 - amount));
            return WelreLio.Graphics.Color.FromArgb(color.A, r, g, b);
        }

        public static WelreLio.Graphics.Color Invert(WelreLio.Graphics.Color color)
        {
            // Invert each color channel.
            byte r = (byte)(255 - color.R);
            byte g = (byte)(255 - color.G);
            byte b = (byte)(255 - color.B);
            return WelreLio.Graphics.Color.FromArgb(color.A, r, g, b);
        }

        public static double GetLuminance(WelreLio.Graphics.Color color)
        {
            // Using a common luminance formula.
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
        }

        public static bool IsDark(WelreLio.Graphics.Color color)
        {
            return GetLuminance(color) < 0.5;
        }

        /// <summary>
        /// Saturation and lightness are on a 0 to 1 scale here, so a luminanceShift of 0.1 raises
        /// lightness by ten points. A negative hue left by the modulo is corrected in HslToRgb; for
        /// example, −20 becomes 340.
        /// </summary>
        public static WelreLio.Graphics.Color ShiftWithHsl(WelreLio.Graphics.Color color, float hueShift, float saturationShift, float luminanceShift)
        {
            RgbToHsl(color.R, color.G, color.B, out var h, out var s, out var l);

            h = (h + hueShift) % 360.0;
            s = Clamp01(s * saturationShift);
            l = Clamp01(l + luminanceShift);

            HslToRgb(h, s, l, out var r, out var g, out var b);
            return WelreLio.Graphics.Color.FromArgb(color.A, (byte)r, (byte)g, (byte)b);
        }

        // Convert a background color (e.g., tab bar background) into a highlight color (e.g., active tab)
        // by boosting saturation and lightness while handling near-neutral/gray backgrounds.
        public static WelreLio.Graphics.Color ToHighlightColor(
            WelreLio.Graphics.Color background,
            float targetSaturation = 1.0f,
            float targetLightness  = 0.64f)
        {
            RgbToHsl(background.R, background.G, background.B, out var h, out var s, out var l);

            // If the base is nearly achromatic, pick a fixed accent instead.
            if (s < 0.01)
            {
                return  l < 0.5
                    ? WelreLio.Graphics.Color.FromArgb(56, 178, 255)   // light-ish blue for dark backgrounds
                    : WelreLio.Graphics.Color.FromArgb(71, 138, 255);  // deeper blue for bright backgrounds
            }

            // Keep original hue, bump saturation and lightness into a “highlight” range.
            var targetS = Clamp01(targetSaturation);
            var targetL = Clamp01(targetLightness);

            HslToRgb(h, targetS, targetL, out var r, out var g, out var b);
            return WelreLio.Graphics.Color.FromArgb(background.A, (byte)r, (byte)g, (byte)b);
        }
        
        /// <summary>
        /// Keeps saturation and lightness within the 0 to 1 range that HslToRgb expects.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        /// <summary>
        /// Keeps saturation and lightness within SkiaSharp's 0 to 100 HSL range.
        /// </summary>
        private static float Clamp100(float v)
        {
            if (v < 0) return 0;
            if (v > 100) return 100;
            return v;
        }

        /// <summary>
        /// Produces the hue in degrees from 0 up to 360, and saturation and lightness from 0 to 1.
        /// For example, (255, 0, 0) gives max 1, min 0, l 0.5, s 1 and h 0; (0, 0, 255) takes the
        /// last branch and gives 4 × 60 = 240.
        /// </summary>
        private static void RgbToHsl(byte rByte, byte gByte, byte bByte, out double h, out double s, out double l)
        {
            double r = rByte / 255.0;
            double g = gByte / 255.0;
            double b = bByte / 255.0;

            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2.0;

            // Achromatic (gray): define hue=0, sat=0.
            if (Math.Abs(max - min) < 1e-4)
            {
                h = 0.0;
                s = 0.0;
                return;
            }

            var d = max - min;
            // The divisor depends on which half of the lightness range the colour is in, so that s
            // reaches 1 for fully saturated colours whether they are dark or light.
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);

            if (max == r)
            {
                // Adding 6 when g < b moves a negative result into range. For (255, 0, 128), (0 −
                // 0.502) + 6 = 5.498, which is about 330 degrees after scaling.
                h = ((g - b) / d + (g < b ? 6 : 0));
            }
            else if (max == g)
            {
                h = ((b - r) / d + 2);
            }
            else
            {
                h = ((r - g) / d + 4);
            }

            h = h * 60.0; // convert to degrees
        }
        
        /// <summary>
        /// Gives one channel from t, a hue position in [0, 1]. A single add or subtract wraps t,
        /// which is enough because callers pass h ± 1/3 with h in [0, 1). Between 1/6 and 1/2 the
        /// channel sits at q, and from 2/3 upward it sits at p.
        /// </summary>
        private static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
            return p;
        }
        
        /// <summary>
        /// Worked example: h 0, s 1, l 0.5 gives q 1 and p 0. Red uses t 1/3 and returns q, which
        /// is 255. Green uses t 0 and returns 0. Blue uses t −1/3, which wraps to 2/3 and returns
        /// p, which is 0. The result is (255, 0, 0).
        /// </summary>
        private static void HslToRgb(double h, double s, double l, out int rByte, out int gByte, out int bByte)
        {
            // Normalize h into [0,360)
            h = (h % 360.0 + 360.0) % 360.0;
            h = h / 360.0;

            double r, g, b;

            if (Math.Abs(s) < 1e-4)
            {
                // Achromatic
                r = g = b = l;
            }
            else
            {
                var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                var p = 2.0 * l - q;

                r = HueToRgb(p, q, h + 1.0 / 3.0);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3.0);
            }

            // Rounding rather than truncating maps 0.5 to 128 instead of 127. The values stay
            // within 0 to 255 when s and l are in [0, 1].
            rByte = (int)Math.Round(r * 255.0);
            gByte = (int)Math.Round(g * 255.0);
            bByte = (int)Math.Round(b * 255.0);
        }
    }
}
