using System.Globalization;

namespace WelreLio.Graphics
{
    /// <summary>
    /// An ARGB colour with 8 bits per channel.
    /// </summary>
    public readonly struct Color : IEquatable<Color>
    {
        public static readonly Color Transparent = FromArgb(0, 255, 255, 255);
        public static readonly Color Black = FromArgb(0, 0, 0);
        public static readonly Color White = FromArgb(255, 255, 255);
        public static readonly Color LimeGreen = FromArgb(50, 205, 50);

        private readonly uint _argb;

        private Color(uint argb) => _argb = argb;

        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;

        /// <summary>
        /// Perceived brightness, 0 (black) to 255 (white).
        /// </summary>
        public int Brightness => (R * 299 + G * 587 + B * 114) / 1000;

        public static Color FromArgb(int argb) => new((uint)argb);

        public static Color FromArgb(uint argb) => new(argb);

        public static Color FromArgb(int red, int green, int blue) => FromArgb(255, red, green, blue);

        public static Color FromArgb(int alpha, int red, int green, int blue) =>
            new(((uint)(byte)alpha << 24) | ((uint)(byte)red << 16) | ((uint)(byte)green << 8) | (byte)blue);

        public static Color FromArgb(int alpha, Color baseColor) => FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);

        /// <summary>
        /// Reads "#RGB", "#RRGGBB" or "#AARRGGBB" (the '#' may be left out); anything else gives
        /// <paramref name="defaultColor"/>.
        /// </summary>
        public static Color FromHexString(string hex, Color defaultColor)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return defaultColor;
            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6)
                hex = "FF" + hex;
            return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)
                ? new Color(argb)
                : defaultColor;
        }

        public int ToArgb() => (int)_argb;

        /// <summary>
        /// The colour as 0xRRGGBB, without alpha.
        /// </summary>
        public int To24BitRgb() => (int)(_argb & 0xFFFFFF);

        /// <summary>
        /// CSS "rgba(r, g, b, a)"; <paramref name="alpha"/> (0..1) replaces the colour's own alpha.
        /// </summary>
        public string ToCssRgba(double? alpha = null) =>
            string.Create(CultureInfo.InvariantCulture, $"rgba({R}, {G}, {B}, {Math.Round(alpha ?? A / 255.0, 3)})");

        public bool Equals(Color other) => _argb == other._argb;
        public override bool Equals(object? obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (int)_argb;
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
        public override string ToString() => $"#{_argb:X8}";
    }
}
