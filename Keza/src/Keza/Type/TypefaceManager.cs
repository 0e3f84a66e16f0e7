/*
 * Resolves a SkiaSharp typeface for a text sequence. It reduces the sequence to a TypefaceInfo key
 * (family, emoji, extended-character and sample flags, weight, width, slant) and looks that key up
 * in a cache guarded by typefaceCacheLock. On a miss, emoji go to the emoji typeface, families in
 * the system font list go to SKTypeface.FromFamilyName, and all other families go to
 * TypefaceStorage. Extended-character text is then narrowed to a face that can draw its
 * characters, and that result is not cached. Each result also reports whether a substitute family
 * was used and whether bold or italic must be synthesized. When a substitute stands in for a
 * wanted family, a download of that family is requested, and TypefaceStorage calls ClearCache once
 * the download is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;
using Keza.View;
using Ixlerio.View;

namespace Keza.Type
{
    /// <summary>
    /// Class to manage finding typefaces to use for rendering text
    /// </summary>
    public class TypefaceManager  : ISkiaTypefaceManager
    {
        #region "Static members"
        private static readonly ILogger logger = LogManager.GetLogger("Keza.Type.TypefaceManager");
        /// <summary>
        /// Shared instance; GetTypefaceInfo reads its default family names even when called on
        /// another instance.
        /// </summary>
        public static readonly TypefaceManager Instance = new();
        #endregion

        // name of font family to use for fixed width text
        public string FixedWidthFontFamily { get; private set; }

        // name of font family to use for standard text
        public string DefaultVariableWidthFontFamily { get; private set; }

        /// <summary>
        /// Snapshot of the system's families taken once in the constructor, so families installed
        /// later are not treated as system fonts.
        /// </summary>
        string[] systemFontFamilies;
        
        string[] defaultFixedWidthFontFamilies = { "Roboto Mono" };
        string[] defaultVariableWidthFontFamilies = { "Roboto" };

        object typefaceCacheLock = new ();
        /// <summary>
        /// Keyed by TypefaceInfo, using its own Equals and GetHashCode. Reads and writes happen
        /// only under typefaceCacheLock.
        /// </summary>
        Dictionary<TypefaceInfo, CachedTypeface> typefaceCache = new();

        /// <summary>
        /// Cache key for a typeface request. Equals compares the family string and one combined
        /// integer built from the remaining fields.
        /// </summary>
        struct TypefaceInfo {
            public bool isEmoji;
            public bool isExtendedCharacters;
            public bool useSampleFont;
            public string fontFamily;
            public int weight;
            public SKFontStyleWidth width;
            public SKFontStyleSlant fontStyleSlant;
            public override bool Equals(object obj) {
                TypefaceInfo other = (TypefaceInfo)obj;
                return fontFamily == other.fontFamily && GetUniqueNumberRepresentingAllCharacteristicsExceptFamily() == other.GetUniqueNumberRepresentingAllCharacteristicsExceptFamily();
            }

            int GetUniqueNumberRepresentingAllCharacteristicsExceptFamily()
            {
                // Packs the flags as 1, 2 and 4 and scales width by 10, slant by 100 and weight by
                // 1000. For example, extended characters with Normal width (enum value 5), Upright
                // slant (0) and weight 700 give 2 + 50 + 0 + 700000 = 700052.
                return (isEmoji ? 1 : 0) + (isExtendedCharacters ? 2 : 0) + (useSampleFont ? 4 : 0) + ((int)width) * 10 + ((int)fontStyleSlant) * 100 + ((int)weight) * 1000;
            }

            public override int GetHashCode() {
                // XORs the combined number with the family hash; a null family contributes 0, so
                // every emoji key (family null) hashes alike.
                return GetUniqueNumberRepresentingAllCharacteristicsExceptFamily() ^ (fontFamily == null ? 0 : fontFamily.GetHashCode()); 
            }

        }

        public TypefaceManager()
        {
            // Initialize the font that the Edit Display will use to render text.
            FixedWidthFontFamily = defaultFixedWidthFontFamilies[0];
            DefaultVariableWidthFontFamily = defaultVariableWidthFontFamilies[0];
            // Defaults are the first entries of the default lists; they are used as names whether
            // or not they are installed.
            systemFontFamilies = SKFontManager.Default.GetFontFamilies();
        }

        /// <summary>
        /// Returns the first preferred family that TypefaceStorage has loaded; system-only families
        /// do not count. It also asks storage to download the first preferred family if it is
        /// neither loaded nor downloading. Null input returns null.
        /// </summary>
        public string FindFirstAvailableFontFamily(string[] preferredFontFamilies, bool allowFallback = false)
        {
            if (preferredFontFamilies == null)
            {
                return null;
            }

            TypefaceStorage.RequestPrimaryFontFamily(preferredFontFamilies[0]);
            string fontFamily = null;
            foreach (var family in preferredFontFamilies)
            {
                if (TypefaceStorage.HasFontFamily(family))
                {
                    fontFamily = family;
                    break;
                }
            }

            if (fontFamily == null && allowFallback)
            {
                // The fallback call passes allowFallback as false, so the recursion stops after
                // one level and may still return null.
                fontFamily = FindFirstAvailableFontFamily(defaultVariableWidthFontFamilies);
            }

            return fontFamily;
        }

        public void ClearCache()
        {
            lock (typefaceCacheLock)
            {
                typefaceCache.Clear();                
            }
        }


        /// <summary>
        /// Builds the cache key. Emoji sequences return at once with family null and weight, width
        /// and slant at their defaults, so they all share one key. Otherwise the sequence's family
        /// is used, or the default variable-width family. The fixed-width family then overrides it
        /// unless the text has extended characters.
        /// </summary>
        TypefaceInfo GetTypefaceInfo(TextSequence textSequence, bool useFixedWidthFont)
        {
            TypefaceInfo typefaceInfo = new TypefaceInfo();
            typefaceInfo.isEmoji = textSequence.IsEmoji;

            if (typefaceInfo.isEmoji) {
                // use emoji font
                return typefaceInfo;
            } 

            if (textSequence.FontFamily != null)
            {
                typefaceInfo.fontFamily = textSequence.FontFamily;
                // The sample flag is copied only when the sequence names its own family; the
                // default family never uses a sample font.
                typefaceInfo.useSampleFont = textSequence.UseSampleFont;
            }
            else
            {
                // default
                typefaceInfo.fontFamily = Instance.DefaultVariableWidthFontFamily;
            }
            if (textSequence.IsExtendedCharacters)
            {
                typefaceInfo.isExtendedCharacters = textSequence.IsExtendedCharacters;

                // Extended-character text that contains emoji glyphs, once undirected characters
                // are removed, becomes emoji. It keeps its family and the extended flag, but the
                // lookup then takes the emoji branch.
                if (SkiaTextHelper.Instance.ContainsEmojiGlyphs(WordBreaker.RemoveUndirectedCharacters(textSequence.Text)))
                {
                    typefaceInfo.isEmoji = true;
                }
            }
            if ((textSequence.IsFixedWidth || useFixedWidthFont) && !textSequence.IsExtendedCharacters)
            {
                // use fixed width
                typefaceInfo.fontFamily = Instance.FixedWidthFontFamily;
            }

            typefaceInfo.weight = textSequence.Weight;
            // Width is always Normal; only weight and italic or upright vary for non-emoji keys.
            typefaceInfo.width = SKFontStyleWidth.Normal;
            typefaceInfo.fontStyleSlant = textSequence.Style == TextSequence.TextStyle.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;

            return typefaceInfo;
        }

        public SKTypeface GetTypeface(TextSequence textSequence, bool useFixedWidthFont, out bool isSubstituteFont, out bool needsFakeBold, out bool needsFakeItalic)
        {
            TypefaceInfo info = GetTypefaceInfo(textSequence, useFixedWidthFont);

            // BaseWeight is passed separately because it is not part of the key. It only affects
            // the fake-bold decision.
            return GetTypeface(info, textSequence.Text, textSequence.BaseWeight, out isSubstituteFont, out needsFakeBold, out needsFakeItalic);
        }

        private class CachedTypeface
        {
            public SKTypeface typeface;
            public bool isSubstituteFont;
            public bool needsFakeBold;
            public bool needsFakeItalic;
        }

        /// <summary>
        /// Everything, including typeface creation, runs inside the lock, so concurrent callers
        /// wait for one another. The early return on a cache hit keeps the TryGetValue-then-Add
        /// sequence free of duplicate keys.
        /// </summary>
        SKTypeface GetTypeface(TypefaceInfo info, string text, int baseWeight, out bool isSubstituteFont, out bool needsFakeBold, out bool needsFakeItalic)
        {
            lock (typefaceCacheLock)
            {
                if (typefaceCache.TryGetValue(info, out var cachedTypeface))
                {
                    isSubstituteFont = cachedTypeface.isSubstituteFont;
                    needsFakeBold = cachedTypeface.needsFakeBold;
                    needsFakeItalic = cachedTypeface.needsFakeItalic;
                    return cachedTypeface.typeface;
                }

                const int DEFAULT_NORMAL_FONT_WEIGHT = 400;

                SKTypeface typeface;
                if (info.isEmoji)
                {
                    typeface = SkiaTextHelper.Instance.GetEmojiTypeface();
                }
                else
                {
                    int finalWeight = info.weight;
                    if (finalWeight == 0)
                    {
                        // Weight 0 means "unspecified" and is looked up as 400. The comparisons
                        // later in this method still use the raw info.weight.
                        finalWeight = DEFAULT_NORMAL_FONT_WEIGHT;
                    }
                
                    // Check if this is a system font family first
                    if (systemFontFamilies.Contains(info.fontFamily))
                    {
                        typeface = SKTypeface.FromFamilyName(info.fontFamily, finalWeight, (int)info.width, info.fontStyleSlant);
                    } else
                    {
                        // Fall back to downloaded fonts directory
                        typeface = TypefaceStorage.GetSKTypeface(info.fontFamily, finalWeight, (int)info.width, info.fontStyleSlant, info.useSampleFont);
                    }

                
                    // This path depends on the text: it looks up a face by the characters, and
                    // text[0] requires text to be non-empty. Both return paths skip the cache, so
                    // this work repeats on every call.
                    if (info.isExtendedCharacters)
                    {
                        // if first character is surrogate, don't bother trying to get alternative fonts
                        // the surrogate pair is not enough to determine the character, no font is likely to be able to get it right
                        char firstChar = text[0];
                        // A lone surrogate char cannot identify a code point, so the fixed default
                        // face is returned with no synthesis flags.
                        if (Char.IsSurrogate(firstChar))
                        {
                            isSubstituteFont = false;
                            needsFakeBold = false;
                            needsFakeItalic = false;
                            return SkiaTextHelper.DefaultTypeface; //  don't cache this
                        }

                        // GetTypefaceForString sometimes returns null if it can't find a suitable font - fall back to the default typeface then
                        typeface = SkiaTextHelper.Instance.GetTypefaceForString(typeface, info.fontFamily, info.weight, SKFontStyleWidth.Normal, info.fontStyleSlant, null, text, 0);
                        if (typeface == null)
                        {
                            logger.Warn(LogMessage.Create($"GetTypefaceForString returned null for FF:{info.fontFamily} W:{info.weight} FSS:{info.fontStyleSlant} and text:{text} firstChar:{(int)firstChar} len:{text.Length} - using defaultTypeface - ready {SkiaTextHelper.DefaultTypeface != null}"));
                            typeface = SkiaTextHelper.DefaultTypeface;
                        }
                        isSubstituteFont = false;
                        // Fake bold is needed when the requested weight is above 450 and the
                        // chosen face does not report bold. Fake italic is needed for any
                        // non-upright request when the face does not report italic.
                        needsFakeBold = !typeface.IsBold && info.weight > 450; // Note: 450 is essentially the font-weight "medium"
                        needsFakeItalic = !typeface.IsItalic && info.fontStyleSlant != SKFontStyleSlant.Upright;
                        return typeface; // don't cache this
                    }
                }

                // The face is a substitute when its family name differs from the requested one.
                // For emoji keys the requested family is null.
                isSubstituteFont = typeface.FamilyName != info.fontFamily;
                // Fake bold requires the weight to differ from the base weight and to exceed the
                // face's weight by more than the threshold. For example, with request 700, base
                // 400 and face 400, fake bold applies only if 300 exceeds
                // KezaViewConstants.FakeBoldThreshold.
                needsFakeBold = info.weight != baseWeight && info.weight - typeface.FontWeight > KezaViewConstants.FakeBoldThreshold;
                needsFakeItalic = typeface.FontSlant == SKFontStyleSlant.Upright && info.fontStyleSlant != SKFontStyleSlant.Upright;
                // The null-family check keeps emoji keys from triggering downloads. Sample
                // requests are left to TypefaceStorage's own sample download.
                if (!info.useSampleFont && isSubstituteFont && info.fontFamily != null)
                {
                    // No matching font - initiate download of our chosen one (we may continue to use substitutes for VERY short period while the download + stream open + sk font setup occurs...
                    TypefaceStorage.RequestPrimaryFontFamily(info.fontFamily);
                }

                CachedTypeface newEntry = new CachedTypeface();
                newEntry.isSubstituteFont = isSubstituteFont;
                newEntry.needsFakeBold = needsFakeBold;
                newEntry.needsFakeItalic = needsFakeItalic;
                newEntry.typeface = typeface;
                // The substitute is cached as well, so later lookups reuse it until ClearCache
                // runs after the download finishes loading.
                typefaceCache.Add(info, newEntry);

                return typeface;
            }
        }

        /// <summary>
        /// Builds a key with only the family set, so the lookup uses weight 400 and default width
        /// and slant. Text is null but is never indexed, because the extended flag stays false.
        /// </summary>
        public SKTypeface GetTypeface(string fontFamily)
        {
            TypefaceInfo info = new TypefaceInfo();
            info.fontFamily = fontFamily;
            return GetTypeface(info, null, 400 /* autofix doesn't affect this as text is null */, out var _, out var _, out var _);
        }

        /// <summary>
        /// The emoji result is cached under this family; an extended character takes the uncached
        /// per-text path.
        /// </summary>
        public SKTypeface GetTypefaceForUnusualCharacter(string fontFamily, bool isEmoji, char firstChar)
        {
            TypefaceInfo info = new TypefaceInfo();
            info.fontFamily = fontFamily;
            if (isEmoji) {
                info.isEmoji = true;
            } else {
                info.isExtendedCharacters = true;
            }

            return GetTypeface(info, firstChar.ToString(), 400 /* autofix doesn't affect this as text is just one character */, out var _, out var _, out var _);
        }
    }
}
