/*
 * Holds the font settings used to lay out text for each paragraph type: family, weight, italic,
 * all-caps, letter spacing and size, each kept in its own dictionary. Each getter returns the
 * type's entry when one is set and otherwise a default, so only overridden types need entries.
 * ApplyTheme fills the dictionaries from a theme, and the Json.NET attributes name the fields for
 * serialization.
 */
using System.Collections.Generic;
using System.Web;
using Keza.Model;
using Keza.Type;
using Svg.Skia;
using WelreLio.Sys.Logging;
using Ixlerio.View;

namespace Keza.View
{
    public class ViewTypefaceInfo
    {
        [Newtonsoft.Json.JsonProperty("DefaultFontFamily")]
        public string DefaultFontFamily;
        /// <summary>
        /// Weight for non-heading types without their own entry; headings fall back to
        /// KezaViewConstants.HeadingLineWeight instead.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("DefaultFontWeight")]
        public int DefaultFontWeight = KezaViewConstants.NormalLineWeight;
        public readonly int DefaultWeight;
        /// <summary>
        /// Multiplier per heading step in GetFontSize; ApplyTheme replaces it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("HeadingScaleFactor")]
        float HeadingScaleFactor = Theme.HeadingScales[2];

        [Newtonsoft.Json.JsonProperty("FontFamilyDict")]
        Dictionary<ParagraphType, string> FontFamilyDict = new Dictionary<ParagraphType, string>();
        [Newtonsoft.Json.JsonProperty("FontWeightDict")]
        readonly Dictionary<ParagraphType, int> FontWeightDict = new Dictionary<ParagraphType, int>();
        [Newtonsoft.Json.JsonProperty("FontItalicDict")]
        readonly Dictionary<ParagraphType, bool> FontItalicDict = new Dictionary<ParagraphType, bool>();
        /// <summary>
        /// Holds only true values, because SetFontIsAllCaps removes a type instead of storing
        /// false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("FontIsAllCapsDict")]
        readonly Dictionary<ParagraphType, bool> FontIsAllCapsDict = new Dictionary<ParagraphType, bool>();
        [Newtonsoft.Json.JsonProperty("FontLetterSpacingDict")]
        readonly Dictionary<ParagraphType, float> FontLetterSpacingDict = new Dictionary<ParagraphType, float>();
        /// <summary>
        /// When a type has an entry here, GetFontSize scales that size by zoom instead of deriving
        /// one.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("SizeDict")]
        readonly Dictionary<ParagraphType, float> SizeDict = new Dictionary<ParagraphType, float>();
        public ViewTypefaceInfo(string defaultFontFamily, int defaultWeight)
        {
            this.DefaultFontFamily = defaultFontFamily;
            this.DefaultWeight = defaultWeight;
        }
        /// <summary>
        /// Copies each dictionary into a new one, so changing the copy leaves the source untouched.
        /// DefaultFontWeight and HeadingScaleFactor keep their field initializers here rather than
        /// the source's values.
        /// </summary>
        public ViewTypefaceInfo(ViewTypefaceInfo source)
        {
            this.DefaultFontFamily = source.DefaultFontFamily;
            this.DefaultWeight = source.DefaultWeight;
            FontFamilyDict = new Dictionary<ParagraphType, string>(source.FontFamilyDict);
            FontWeightDict = new Dictionary<ParagraphType, int>(source.FontWeightDict);
            FontItalicDict = new Dictionary<ParagraphType, bool>(source.FontItalicDict);
            FontIsAllCapsDict = new Dictionary<ParagraphType, bool>(source.FontIsAllCapsDict);
            FontLetterSpacingDict = new Dictionary<ParagraphType, float>(source.FontLetterSpacingDict);
            SizeDict = new Dictionary<ParagraphType, float>(source.SizeDict);
        }

        internal void SetFontFamily(ParagraphType paragraphType, string fontFamily)
        {
            FontFamilyDict[paragraphType] = fontFamily;
        }

        internal void SetFontWeight(ParagraphType paragraphType, int weight)
        {
            FontWeightDict[paragraphType] = weight;
        }

        internal void SetFontItalic(ParagraphType paragraphType, bool italic)
        {
            FontItalicDict[paragraphType] = italic;
        }

        internal void SetFontIsAllCaps(ParagraphType paragraphType, bool isAllCaps)
        {
            if (isAllCaps)
            {
                FontIsAllCapsDict[paragraphType] = true;
            }
            else
            {
                if (FontIsAllCapsDict.ContainsKey(paragraphType))
                {
                    FontIsAllCapsDict.Remove(paragraphType);
                }
            }
        }
        internal void SetFontLetterSpacing(ParagraphType paragraphType, float letterSpacing)
        {
            FontLetterSpacingDict[paragraphType] = letterSpacing;
        }

        internal string GetFontFamily(ParagraphType paragraphType)
        {
            if (FontFamilyDict.ContainsKey(paragraphType))
            {
                return FontFamilyDict[paragraphType];
            }
            return DefaultFontFamily;
        }
        /// <summary>
        /// Depends on H1 through H6 being consecutive enum values.
        /// </summary>
        internal int GetDefaultFontWeight(ParagraphType paragraphType)
        {
            return (paragraphType >= ParagraphType.H1 && paragraphType <= ParagraphType.H6)
                ? KezaViewConstants.HeadingLineWeight
                : DefaultFontWeight;
        }
        internal bool GetFontIsAllCaps(ParagraphType paragraphType)
        {
            return FontIsAllCapsDict.ContainsKey(paragraphType) && FontIsAllCapsDict[paragraphType];
        }
        internal int GetFontWeight(ParagraphType paragraphType)
        {
            if (FontWeightDict.ContainsKey(paragraphType))
            {
                return FontWeightDict[paragraphType];
            }
            return GetDefaultFontWeight(paragraphType);
        }

        internal bool GetFontItalic(ParagraphType paragraphType)
        {
            return FontItalicDict.ContainsKey(paragraphType) && FontItalicDict[paragraphType];
        }

        internal float GetLetterSpacing(ParagraphType paragraphType)
        {
            if (FontLetterSpacingDict.ContainsKey(paragraphType))
            {
                return FontLetterSpacingDict[paragraphType];
            }
            return 0;
        }

        /// <summary>
        /// A stored size is only scaled by zoomLevel as a percentage. Otherwise the normal line
        /// height at that zoom is scaled for H1 to H3 by (4 - n) * HeadingScaleFactor + 1, where n
        /// is the heading number. With a factor of 0.25, H1 becomes 1.75 times and H3 1.25 times
        /// the base, while H4 to H6 stay at the base. Code paragraphs are then scaled by
        /// CodeHeightModifier.
        /// </summary>
        internal float GetFontSize(ParagraphType paragraphType, int zoomLevel)
        {
            if (SizeDict.ContainsKey(paragraphType))
            {
                return (SizeDict[paragraphType] * zoomLevel) / 100;
            }
            float fontSize = KezaViewConstants.NormalLineHeight * zoomLevel / 100;
            if (paragraphType >= ParagraphType.H1 && paragraphType <= ParagraphType.H6)
            {
                int headingNumber = (int)paragraphType - (int)ParagraphType.H1 + 1;
                const int MAX_HEADING_TO_SCALE = 4;
                if (headingNumber < MAX_HEADING_TO_SCALE)
                {
                    fontSize *= (MAX_HEADING_TO_SCALE - headingNumber) * HeadingScaleFactor + 1;
                }
            }
            if (paragraphType == ParagraphType.Code)
            {
                fontSize *= KezaViewConstants.CodeHeightModifier;
            }
            return fontSize;
        }

        internal void ApplyTheme(Theme theme)
        {
            // Each family is the first available one from the theme's list. Paragraph types the
            // theme does not list keep whatever was set before.
            this.DefaultFontFamily = TypefaceManager.Instance.FindFirstAvailableFontFamily(theme.DefaultFontFamilies, true);
            this.DefaultFontWeight = theme.DefaultFontWeight;
            foreach (ParagraphType paragraphType in theme.FontFamiliesDict.Keys)
            {
                SetFontFamily(paragraphType, TypefaceManager.Instance.FindFirstAvailableFontFamily(theme.FontFamiliesDict[paragraphType], true));
            }
            foreach (ParagraphType paragraphType in theme.FontWeightDict.Keys)
            {
                SetFontWeight(paragraphType, theme.FontWeightDict[paragraphType]);
            }
            foreach (ParagraphType paragraphType in theme.FontItalicDict.Keys)
            {
                SetFontItalic(paragraphType, theme.FontItalicDict[paragraphType]);
            }
            foreach (ParagraphType paragraphType in theme.FontIsAllCapsDict.Keys)
            {
                // Goes through theme.GetFontIsAllCaps and SetFontIsAllCaps, so a false value
                // removes the entry.
                SetFontIsAllCaps(paragraphType, theme.GetFontIsAllCaps(paragraphType));
            }
            foreach (ParagraphType paragraphType in theme.FontLetterSpacingDict.Keys)
            {
                SetFontLetterSpacing(paragraphType, theme.FontLetterSpacingDict[paragraphType]);
            }
            this.HeadingScaleFactor = theme.HeadingScaleFactor;
        }
    }
}
