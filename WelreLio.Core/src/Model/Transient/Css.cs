/*
 * Converts between a small set of page styles (background colour, text colour, font family and
 * pixel font size) and a single CSS body rule. Encode writes that rule in one fixed layout. Decode
 * starts from GetDefaults and overrides each value it can read from the text. It then re-encodes
 * the result and compares it with the input to tell whether the text held anything beyond that
 * fixed form.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WelreLio.Graphics;

namespace WelreLio.Core.Model.Transient;

public class Css
{
    public Color BackgroundColor { get; private set; }
    public Color ForegroundColor { get; private set; }

    public const string DEFAULT_FONT_TYPEFACE = "Arial";

    public string FontName { get; private set; }

    public const int DEFAULT_FONT_SIZE = 12;

    public int FontSize { get; private set; }

    /// <summary>
    /// Set by Decode when the input is not character for character the text Encode would produce
    /// from the decoded values, so extra rules, different spacing or lowercase hex such as #ffffff
    /// all set it.
    /// </summary>
    public bool ContainsUnexpectedCss { get; private set; }

    public static readonly Color DEFAULT_BACKGROUND_COLOR = Color.White;
    public static readonly Color DEFAULT_FOREGROUND_COLOR = Color.Black;

    public static readonly string[] GENERIC_FONT_FAMILIES = new string[] { "Serif", "Sans-serif", "Monospace" };

    public static string Encode(Color backgroundColor, Color foregroundColor, string fontFamily, int fontSize)
    {
        // Masking the ARGB value with 0xFFFFFF drops the alpha byte so that X6 gives exactly six
        // hex digits; white (0xFFFFFFFF) becomes #FFFFFF. The doubled braces are literal braces in
        // string.Format.
        return string.Format("body {{\n" +
                             "    background-color: #{0:X6};\n" +
                             "    color: #{1:X6};\n" +
                             "    font-family: \"{2}\";\n" +
                             "    font-size: {3}px;\n" +
                             " }}",
                             backgroundColor.ToArgb() & 0xFFFFFF,
                             foregroundColor.ToArgb() & 0xFFFFFF,
                             fontFamily,
                             fontSize);
    }

    public static Css Decode(string css)
    {
        var model = GetDefaults();

        // Each match is one name: value; pair found anywhere in the text, optionally preceded by a
        // brace; a pair with no closing semicolon is not matched at all.
        var matches = Regex.Matches(css, @"\{?\s*([^:\s]+)\s*:\s*([^;]+)\s*;", RegexOptions.IgnoreCase);
        foreach (Match match in matches)
        {
            var name = match.Groups[1].Value.Trim();
            var value = match.Groups[2].Value.Trim();

            // Names are compared case-sensitively despite the IgnoreCase regex, so only lowercase
            // property names are applied, and any other property is skipped.
            switch (name)
            {
                case "background-color":
                    // Drops the leading '#'. The parsed value has no alpha byte, so a full alpha
                    // byte is added to restore the opaque colour that was encoded. A colour in
                    // another notation, such as a name or rgb(), keeps the default.
                    if (value.StartsWith('#') && int.TryParse(value.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var backgroundColor))
                        model.BackgroundColor = Color.FromArgb(unchecked((int)0xFF000000) | backgroundColor);
                    break;

                case "color":
                    if (value.StartsWith('#') && int.TryParse(value.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var foregroundColor))
                        model.ForegroundColor = Color.FromArgb(unchecked((int)0xFF000000) | foregroundColor);
                    break;

                case "font-family":
                    // Every double quote is removed, so "Arial" becomes Arial; single quotes and
                    // comma-separated fallback lists are kept as written.
                    var fontFamily = value.Replace("\"", "");
                    model.FontName = fontFamily;
                    break;

                case "font-size":
                    // Strips the last two characters, assumed to be "px"; "14px" gives 14, and a
                    // size in another notation, such as "1.5em" or "large", keeps the default.
                    if (value.Length >= 2 && int.TryParse(value.Remove(value.Length - 2), out var fontSize))
                        model.FontSize = fontSize;
                    break;
            }
        }

        var normalizedCss = Encode(model.BackgroundColor, model.ForegroundColor, model.FontName, model.FontSize);
        if (css != normalizedCss)
        {
            model.ContainsUnexpectedCss = true;
        }

        return model;
    }

    public static Css GetDefaults()
    {
        return new Css
        {
            BackgroundColor = DEFAULT_BACKGROUND_COLOR,
            ForegroundColor = DEFAULT_FOREGROUND_COLOR,
            FontName = DEFAULT_FONT_TYPEFACE,
            FontSize = DEFAULT_FONT_SIZE
        };
    }
}
