/*
 * Formats numbers with the invariant culture, so values written into CSS use a dot as decimal
 * separator whatever the user's locale, e.g. 1.5 stays "1.5", not "1,5".
 */
namespace Venus.Helpers;

public static class CssExtensions
{
    public static string ToCss(this double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static string ToCss(this float value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static string ToCss(this decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static string ToCss(this int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
