using WelreLio.Graphics;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Color helpers used when building DTOs and when checking color strings from clients.
    /// </summary>
    public static class OrionExtensions
    {
        /// <summary>
        /// Converts a Color to its RGB string
        /// </summary>
        /// <param name="color">The Color</param>
        /// <returns>The RGB string</returns>
        public static string ToRgbString(this Color color)
        {
            // Lowercase two-digit hex with alpha dropped. For example, R=255, G=0, B=16 gives
            // "#ff0010".
            return $"#{color.R:x2}{color.G:x2}{color.B:x2}";
        }

        /// <summary>
        /// Checks if a given color hex value is valid or not.
        /// </summary>
        /// <param name="hexString"> The hex string to check. </param>
        /// <returns> True or false. </returns>
        public static bool IsValidColor(this string hexString)
        {
            // Transparent is both the parse fallback and the failure marker, so any string that
            // parses to Transparent also counts as invalid.
            return Color.FromHexString(hexString, Color.Transparent) != Color.Transparent;
        }
    }
}
