using SkiaSharp;

namespace WelreLio.SkiaCommon
{
    /// <summary>
    /// Written for this build from its callers (SkiaSharpGraphics, SkiaSystemTypefaceManager,
    /// Keza TypefaceManager): resolves the typeface for a family name, and the fallback typeface
    /// for an emoji or a character the family cannot draw.
    /// </summary>
    public interface ISkiaTypefaceManager
    {
        SKTypeface GetTypeface(string fontFamily);

        SKTypeface GetTypefaceForUnusualCharacter(string fontFamily, bool isEmoji, char firstChar);
    }
}
