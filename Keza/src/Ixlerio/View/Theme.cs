/*
 * Holds a document theme (colors, font families, weights, justification, heading lines and
 * per-paragraph-type overrides) and turns it into JSON, SkiaSharp colors and CSS. Colors live in
 * SKColor fields, while string twin properties carry them through Newtonsoft JSON. Per-paragraph
 * settings sit in dictionaries keyed by ParagraphType, and their getters fall back to defaults
 * when a key is missing. FromJson and GetJson round-trip a theme, Clone reuses that round trip,
 * and the == operator compares settings field by field without looking at Id. ApplyTo pushes the
 * colors into a KezaColors instance. GetCSS and GetStyledMarkdownCSS walk the same dictionaries to
 * emit selector-scoped style sheets plus a Google Fonts request string.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using SkiaSharp;
using Keza.Type;
using System.Collections.Generic;
using System.Linq;
using Keza;
using Keza.View;


namespace Ixlerio.View
{ 
    /// <summary>
    /// Mutable settings object whose public fields are written directly by callers and by Json.NET,
    /// so nothing is enforced beyond the defaults the constructor sets.
    /// </summary>
    public class Theme
    {
        /// <summary>
        /// Identity only: the equality operator and GetHashCode never read it, so two themes with
        /// different Ids can compare equal.
        /// </summary>
        [JsonProperty(PropertyName = "Id")]
        public Guid Id;

        /// <summary>
        /// Compared by ==, and HasSameSettings masks it so that themes differing only in name
        /// match.
        /// </summary>
        [JsonProperty(PropertyName = "Name")]
        public string Name;

        /// <summary>
        /// Free-form grouping text; the built-in JSON samples set it to Dark or Light, and it takes
        /// part in equality and hashing.
        /// </summary>
        [JsonProperty(PropertyName = "Group")]
        public string Group;

        /// <summary>
        /// Runtime color, kept out of JSON because TextColorString below carries it.
        /// </summary>
        [JsonIgnore]
        public SKColor TextColor;
        /// <summary>
        /// Serialized form of TextColor. The CSS builders read its first six characters as RRGGBB
        /// and slice characters 0-5 in pairs for rgba(), so the string that ToRGBAString produces
        /// must start with the red, green and blue hex pairs.
        /// </summary>
        [JsonProperty(PropertyName = "TextColor")]
        public string TextColorString
        {
            get
            {
                return TextColor.ToRGBAString();
            }
            set
            {
                TextColor = SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Page background, kept out of JSON in favor of BackgroundColorString.
        /// </summary>
        [JsonIgnore]
        public SKColor BackgroundColor;
        /// <summary>
        /// The CSS builders take its first six characters as the #RRGGBB background and as the
        /// header text color of tables.
        /// </summary>
        [JsonProperty(PropertyName = "BackgroundColor")]
        public string BackgroundColorString
        {
            get
            {
                return BackgroundColor.ToRGBAString();
            }
            set
            {
                BackgroundColor = SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Link color, kept out of JSON in favor of LinkColorString.
        /// </summary>
        [JsonIgnore]
        public SKColor LinkColor;
        /// <summary>
        /// The CSS builders use its first six characters for anchors and link classes.
        /// </summary>
        [JsonProperty(PropertyName = "LinkColor")]
        public string LinkColorString
        {
            get
            {
                return LinkColor.ToRGBAString();
            }
            set
            {
                LinkColor = SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Cursor color, carried in JSON by CursorColorString.
        /// </summary>
        [JsonIgnore]
        public SKColor CursorColor;
        /// <summary>
        /// GetCSS turns its first three hex pairs into an opaque rgba() value.
        /// </summary>
        [JsonProperty(PropertyName = "CursorColor")]
        public string CursorColorString
        {
            get
            {
                return CursorColor.ToRGBAString();
            }
            set
            {
                CursorColor = SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Desktop color, used by ApplyTo and carried in JSON by DesktopColorString.
        /// </summary>
        [JsonIgnore]
        public SKColor DesktopColor;
        [JsonProperty(PropertyName = "DesktopColor")]
        public string DesktopColorString
        { 
            get
            {
                return DesktopColor.ToRGBAString();
            }
            set
            {
                DesktopColor = SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Paper edge color, used by ApplyTo and carried in JSON by PaperEdgeColorString.
        /// </summary>
        [JsonIgnore]
        public SKColor PaperEdgeColor;
        [JsonProperty(PropertyName = "PaperEdgeColor")]
        public string PaperEdgeColorString
        {
            get
            {
                return PaperEdgeColor.ToRGBAString();
            }
            set
            {
                PaperEdgeColor = SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Optional: null means no highlight override. SetDefaultColors does not touch it, so it
        /// survives ModifyColorsForPrint.
        /// </summary>
        [JsonIgnore]
        public SKColor? HighlightColor;
        /// <summary>
        /// A null string is omitted from JSON. On read, a missing key leaves HighlightColor at its
        /// null default, and a null or empty value sets it to null instead of calling the parser.
        /// </summary>
        [JsonProperty(PropertyName = "HighlightColor", NullValueHandling = NullValueHandling.Ignore)]
        public string HighlightColorString
        {
            get
            {
                return HighlightColor?.ToRGBAString();
             }
            set
            {
                HighlightColor = string.IsNullOrEmpty(value) ? (SKColor?)null : SKColorExtensions.FromRGBAString(value);
            }
        }

        /// <summary>
        /// Ordered fallback list for Normal text. Index 0 is the primary family that
        /// GetPrimaryFontFamily and the CSS builders use, and a null first entry makes the CSS
        /// builders use TypefaceManager's default variable-width family.
        /// </summary>
        [JsonProperty(PropertyName = "DefaultFontFamilies")]
        public string[] DefaultFontFamilies;
        /// <summary>
        /// Optional locally installed family for Normal text. GetCSS lists it before the web family
        /// in font-family, and it is left out of JSON when null.
        /// </summary>
        [JsonProperty(PropertyName = "LocalDefaultFontFamily", NullValueHandling = NullValueHandling.Ignore)]
        public string LocalDefaultFontFamily;
        /// <summary>
        /// Local families for the other paragraph types. It stays null after deserialization when
        /// the JSON omits it, because nulls are skipped on output, which is why GetLocalFontFamily
        /// and SetLocalFontFamily both check for null.
        /// </summary>
        [JsonProperty(PropertyName = "LocalFontFamiliesDict", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<ParagraphType, string> LocalFontFamiliesDict;
        /// <summary>
        /// Numeric weight for Normal text. GetFontWeight returns it for non-heading types without
        /// an entry, and the CSS builders only emit a body weight rule when it differs from
        /// KezaViewConstants.NormalLineWeight.
        /// </summary>
        [JsonProperty(PropertyName = "DefaultFontWeight")]
        public int DefaultFontWeight;
        /// <summary>
        /// Growth step for H1-H3 sizes. The CSS builders use the multiplier (4 - level) * factor +
        /// 1, so 0.5 gives H1 2.5, H2 2.0 and H3 1.5, and leaves H4-H6 at 1.0.
        /// </summary>
        [JsonProperty(PropertyName = "HeadingScaleFactor")]
        public float HeadingScaleFactor;


        /// <summary>
        /// Per-type heading rule lines; a missing key reads as None. Like the dictionaries below,
        /// it is initialized inline so the getters, equality and CSS loops never meet a null
        /// dictionary on a theme built by the constructor, which Json.NET also runs before it fills
        /// fields.
        /// </summary>
        [JsonProperty(PropertyName = "HeadingLinesTypeDict")]
        public readonly Dictionary<ParagraphType, HeadingLinesType> HeadingLinesTypeDict = new Dictionary<ParagraphType, HeadingLinesType>();
        /// <summary>
        /// Per-type alignment; a missing key reads as Left.
        /// </summary>
        [JsonProperty(PropertyName = "JustificationDict")]
        public readonly Dictionary<ParagraphType, Justification> JustificationDict = new Dictionary<ParagraphType, Justification>();
        /// <summary>
        /// Per-type family lists. SetFontFamily always stores a one-element array, and GetCSS
        /// requests each key's primary family at all nine weights.
        /// </summary>
        [JsonProperty(PropertyName = "FontFamiliesDict")]
        public readonly Dictionary<ParagraphType, string[]> FontFamiliesDict = new Dictionary<ParagraphType, string[]>();
        /// <summary>
        /// Per-type weights; SetFontWeight never writes a Normal key here.
        /// </summary>
        [JsonProperty(PropertyName = "FontWeightDict")]
        public readonly Dictionary<ParagraphType, int> FontWeightDict = new Dictionary<ParagraphType, int>();
        /// <summary>
        /// Per-type letter spacing in em; zero entries are kept but emit no CSS.
        /// </summary>
        [JsonProperty(PropertyName = "FontLetterSpacingDict")]
        public readonly Dictionary<ParagraphType, float> FontLetterSpacingDict = new Dictionary<ParagraphType, float>();
        /// <summary>
        /// Colors stored as text in the #aarrggbb form that SKColor.ToString produces. GetFontColor
        /// and both CSS builders take characters 3-8 of each value as RRGGBB.
        /// </summary>
        [JsonProperty(PropertyName = "FontColorDict")]
        public readonly Dictionary<ParagraphType, string> FontColorDict = new Dictionary<ParagraphType, string>();
        /// <summary>
        /// Per-type italic flags; false entries are stored too.
        /// </summary>
        [JsonProperty(PropertyName = "FontItalicDict")]
        public readonly Dictionary<ParagraphType, bool> FontItalicDict = new Dictionary<ParagraphType, bool>();
        /// <summary>
        /// SetFontIsAllCaps stores only true values and removes the key on false.
        /// </summary>
        [JsonProperty(PropertyName = "FontIsAllCapsDict")]
        public readonly Dictionary<ParagraphType, bool> FontIsAllCapsDict = new Dictionary<ParagraphType, bool>();

        /// <summary>
        /// Builds a theme with a fresh Id, no name, the shared default colors and the middle
        /// heading scale. Json.NET runs this before applying JSON, so every key absent from the
        /// JSON keeps these values.
        /// </summary>
        public Theme()
        {
            Id = Guid.NewGuid();
            Name = null;

            SetDefaultColors();
            // A single null entry rather than an empty array: GetPrimaryFontFamily(Normal) then
            // returns null without throwing, and the CSS builders see a null first entry and fall
            // back to TypefaceManager's family. Two fresh themes still compare equal, because
            // CompareArrays treats null elements as equal.
            DefaultFontFamilies = new string[] { null };
            DefaultFontWeight = KezaViewConstants.NormalLineWeight;
            // HeadingScales[2] is 0.5.
            HeadingScaleFactor = HeadingScales[2];
        }

        #region Dark and Light Themes

        /// <summary>
        /// The three heading steps offered; with 0.2, H1 scales by 1.6, H2 by 1.4 and H3 by 1.2.
        /// </summary>
        public static readonly float[] HeadingScales = new float[] { 0.2f, 0.35f, 0.5f};
        /// <summary>
        /// Static default palette read by SetDefaultColors, so every Theme takes its defaults from
        /// this one KezaColors instance.
        /// </summary>
        static KezaColors defaultIxlerioColors = new KezaColors();

        /// <summary>
        /// Built-in dark theme as single-quoted JSON, which Json.NET accepts. It carries no Id, so
        /// FromJson keeps the Id the constructor generated and each parse gets a different one. It
        /// also carries no HighlightColor, which therefore stays null. Dictionary keys are
        /// ParagraphType names.
        /// </summary>
        public static string DarkModeThemeJson = @"{'Name':'Custom','Group':'Dark','HeadingLinesTypeDict':{'H1':2,'H2':2,'H3':2,'H4':2},'JustificationDict':{'H4':2},'FontFamiliesDict':{},'FontWeightDict':{},'FontLetterSpacingDict':{'H4':0.0},'FontColorDict':{},'FontItalicDict':{},'FontIsAllCapsDict':{},'DefaultFontFamilies':['Roboto','.SF NS Text','Segoe UI','Helvetica Neue','Helvetica','Arial','Tahoma','Geneva','Verdana','sans-serif'],'DefaultFontWeight':400,'HeadingScaleFactor':0.5,'TextColor':'BBBBBBFF','BackgroundColor':'222428ff','LinkColor':'47D0FEFF','CursorColor':'D000D0FF','DesktopColor':'2D2D2DFF','PaperEdgeColor':'2D2D2DFF'}";
        /// <summary>
        /// Built-in light theme. Its dictionaries are empty, so every per-type getter returns its
        /// default.
        /// </summary>
        public static string LightModeThemeJson = @"{'Name':'Modern','Group':'Light','HeadingLinesTypeDict':{},'JustificationDict':{},'FontFamiliesDict':{},'FontWeightDict':{},'FontLetterSpacingDict':{},'FontColorDict':{},'FontItalicDict':{},'FontIsAllCapsDict':{},'DefaultFontFamilies':['Roboto','.SF NS Text','Segoe UI','Helvetica Neue','Helvetica','Arial','Tahoma','Geneva','Verdana','sans-serif'],'DefaultFontWeight':400,'HeadingScaleFactor':0.5,'TextColor':'000000FF','BackgroundColor':'FFFFFFFF','LinkColor':'116495FF','CursorColor':'116495FF','DesktopColor':'C8C8C8FF','PaperEdgeColor':'999999FF'}";

        /// <summary>
        /// Markup snippets that wrap table color attributes in a :(table="..."): form, one for each
        /// mode.
        /// </summary>
        public static string LightModeTableAttributes = @":(table=""foreground-color:#ff122e47;background-color:#fff4faff;alt-background-color:#ffddebf7;line-color:#ff9bc2e6;first-row-foreground-color:#ffffffff;first-row-background-color:#ff5b9bd5;first-row-line-color:#ff9bc2e6;first-column-foreground-color:#ffffffff;first-column-background-color:#ff568abe;first-column-line-color:#ff9bc2e6""):";
        public static string DarkModeTableAttributes = @":(table=""foreground-color:#fff8f8f2;background-color:#ff282c34;alt-background-color:#ff32363f;line-color:#ff454c5a;first-row-foreground-color:#fff9264c;first-row-background-color:#ff212329;first-row-line-color:#ff373d48;first-column-foreground-color:#ffa6e22e;first-column-background-color:#ff212329;first-column-line-color:#ff373d48""):";

        /// <summary>
        /// Base of the Google Fonts CSS request; the CSS builders append family:weights entries
        /// joined by '|'.
        /// </summary>
        public static string baseURL = "https://fonts.googleapis.com/css?family=";


        #endregion
        #region Colors

        /// <summary>
        /// Copies the six core colors from the shared default palette. HighlightColor and
        /// FontColorDict are left as they are.
        /// </summary>
        void SetDefaultColors()
        {
            TextColor = defaultIxlerioColors.NormalText;
            BackgroundColor = defaultIxlerioColors.Page;
            LinkColor = defaultIxlerioColors.LinkTextText;
            CursorColor = defaultIxlerioColors.CursorAndSelectionBase;
            DesktopColor = defaultIxlerioColors.Desktop;
            PaperEdgeColor = defaultIxlerioColors.PaperEdge;
        }
        /// <summary>
        /// Copies only color settings from other: the six core colors, HighlightColor and the
        /// per-type font colors. Fonts, weights and layout settings stay as they are, and other
        /// must not be null.
        /// </summary>
        public void SetColors(Theme other)
        {
            BackgroundColor = other.BackgroundColor;
            TextColor = other.TextColor;
            LinkColor = other.LinkColor;
            CursorColor = other.CursorColor;
            DesktopColor = other.DesktopColor;
            PaperEdgeColor = other.PaperEdgeColor;
            HighlightColor = other.HighlightColor;

            // Cleared first, so a type that has a color here but none in other ends up uncolored
            // instead of keeping its old entry.
            FontColorDict.Clear();
            foreach (var key in other.FontColorDict.Keys)
            {
                FontColorDict[key] = other.FontColorDict[key];
            }
        }
        #endregion

        #region JSON Serialization
        /// <summary>
        /// Serializes through the JsonProperty attributes. Colors go out through their string
        /// twins, and a null HighlightColorString, LocalDefaultFontFamily or LocalFontFamiliesDict
        /// is left out.
        /// </summary>
        public string GetJson()
        {
            var json = JsonConvert.SerializeObject(this);
            return json;
        }

        /// <summary>
        /// Returns null when the text is the JSON literal null, and malformed JSON throws from
        /// Json.NET. Keys absent from the JSON keep the constructor defaults, including a freshly
        /// generated Id.
        /// </summary>
        public static Theme? FromJson(string json)
        {
            var theme = JsonConvert.DeserializeObject<Theme?>(json);
            // The constructor's Guid is overwritten only when the JSON explicitly sets Id to
            // Guid.Empty; reassigning here means every theme returned has a non-empty Id.
            if (theme != null && theme.Id == Guid.Empty)
            {
                // If the Id is not set (empty guid), assign a new one
                theme.Id = Guid.NewGuid();
            }
            return theme;
        } 
        #endregion

        #region Cloning and Comparison

        /// <summary>
        /// Creates a deep clone of this theme with a new unique Id.
        /// </summary>
        /// <returns>Cloned theme with the same settings but a different Id.</returns>
        public Theme Clone()
        {
            // The JSON round trip copies every serialized field, including the color strings,
            // arrays and dictionaries, into a new object. The null-forgiving operator holds
            // because GetJson of a live object never produces the literal null.
            var clone = Theme.FromJson(GetJson())!;
            // Ensure the clone has a different Id from the original
            clone.Id = Guid.NewGuid();
            return clone;
        }

        /// <summary>
        /// Compares this theme with another theme based on their settings only (ignoring Ids and names).
        /// </summary>
        /// <param name="other">Theme to compare with</param>
        /// <returns>True if all theme settings are the same, false otherwise</returns>
        public bool HasSameSettings(Theme? other)
        {
            // Null never matches. The comparison below briefly writes other's name into this
            // theme, so while the call runs this.Name is not its own. == never compares Id, so
            // only the name needs masking.
            if (other == null)
                return false;

            // Save the original name
            var originalName = Name;
            
            // Temporarily take over the other theme's name so that names are ignored
            Name = other.Name;
            
            // Compare the themes
            bool result = (this == other);
            
            // Restore the original name
            Name = originalName;
                        
            return result;
        }

        /// <summary>
        /// Determines whether two Theme instances have the same settings.
        /// </summary>
        /// <param name="left">First theme to compare</param>
        /// <param name="right">Second theme to compare</param>
        /// <returns>True if themes have the same settings, false otherwise</returns>
        public static bool operator ==(Theme? left, Theme? right)
        {
            // Covers the same instance and both null. Id, LocalDefaultFontFamily and
            // LocalFontFamiliesDict are never compared below, so themes that differ only there are
            // equal.
            if (ReferenceEquals(left, right))
                return true;

            // Exactly one side is null.
            if (left is null || right is null)
                return false;

            // Compare all properties
            if (left.Name != right.Name || 
                left.Group != right.Group ||
                left.TextColor != right.TextColor || 
                left.BackgroundColor != right.BackgroundColor ||
                left.LinkColor != right.LinkColor || 
                left.CursorColor != right.CursorColor ||
                left.DesktopColor != right.DesktopColor || 
                left.PaperEdgeColor != right.PaperEdgeColor ||
                left.HighlightColor != right.HighlightColor ||
                left.DefaultFontWeight != right.DefaultFontWeight ||
                left.HeadingScaleFactor != right.HeadingScaleFactor)
                return false;

            // Compare default font families
            if (!CompareArrays(left.DefaultFontFamilies, right.DefaultFontFamilies))
                return false;

            // Compare dictionaries
            if (!CompareDictionaries(left.HeadingLinesTypeDict, right.HeadingLinesTypeDict) ||
                !CompareDictionaries(left.JustificationDict, right.JustificationDict) ||
                !CompareDictionaries(left.FontWeightDict, right.FontWeightDict) ||
                !CompareDictionaries(left.FontLetterSpacingDict, right.FontLetterSpacingDict) ||
                !CompareDictionaries(left.FontColorDict, right.FontColorDict) ||
                !CompareDictionaries(left.FontItalicDict, right.FontItalicDict) ||
                !CompareDictionaries(left.FontIsAllCapsDict, right.FontIsAllCapsDict))
                return false;

            // Special handling for FontFamiliesDict which has array values
            if (left.FontFamiliesDict.Count != right.FontFamiliesDict.Count)
                return false;

            // The counts already match, so checking that each left key exists on the right with an
            // element-wise equal array is enough; arrays are never compared by reference alone.
            foreach (var key in left.FontFamiliesDict.Keys)
            {
                if (!right.FontFamiliesDict.ContainsKey(key) || 
                    !CompareArrays(left.FontFamiliesDict[key], right.FontFamiliesDict[key]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether two Theme instances have different settings.
        /// </summary>
        public static bool operator !=(Theme? left, Theme? right)
        {
            // Defined as the negation so the two operators always agree.
            return !(left == right);
        }

        /// <summary>
        /// Compares two arrays for equality/
        /// </summary>
        private static bool CompareArrays<T>(T[]? left, T[]? right)
        {
            // Reference check: the same array, or both null, counts as equal.
            if (left == right)
                return true;

            // Exactly one side is null here, so this returns false.
            if (left == null || right == null)
                return left == right;

            if (left.Length != right.Length)
                return false;

            for (int i = 0; i < left.Length; i++)
            {
                // EqualityComparer handles null elements, so { null } equals { null }.
                if (!EqualityComparer<T>.Default.Equals(left[i], right[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares two dictionaries for equality.
        /// </summary>
        private static bool CompareDictionaries<TKey, TValue>(Dictionary<TKey, TValue>? left, Dictionary<TKey, TValue>? right)
            where TKey : notnull
        {
            // The same dictionary, or both null.
            if (ReferenceEquals(left, right))
                return true;

            if (left == null || right == null)
                return left == right;

            // With equal counts, finding every left key on the right with an equal value proves
            // equality in both directions, whatever the key order.
            if (left.Count != right.Count)
                return false;

            foreach (var key in left.Keys)
            {
                // Values are compared with Equals on the left value, so enum, int, float, bool and
                // string entries compare by value.
                if (!right.ContainsKey(key) || !left[key]!.Equals(right[key]))
                    return false;
            }

            return true;
        }

        #endregion

        #region Object Equality Methods

        /// <summary>
        /// Delegates to == so Equals and the operators agree; null and any non-Theme object are
        /// unequal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is not Theme)
                return false;

            Theme other = (Theme)obj;
            return this == other;
        }
        
        /// <summary>
        /// Combines the fields that == compares with the 17/23 multiply-add pattern, which wraps on
        /// overflow in C#'s default unchecked context. Dictionaries contribute only their counts,
        /// so equal themes always hash equally, while themes that differ only in dictionary
        /// contents share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Generate a sensible hash code based on critical properties
            int hash = 17;
            
            hash = hash * 23 + (Name?.GetHashCode() ?? 0);
            hash = hash * 23 + (Group?.GetHashCode() ?? 0);
            hash = hash * 23 + (TextColor.GetHashCode());
            hash = hash * 23 + (BackgroundColor.GetHashCode());
            hash = hash * 23 + (LinkColor.GetHashCode());
            hash = hash * 23 + (CursorColor.GetHashCode());
            hash = hash * 23 + (DesktopColor.GetHashCode());
            hash = hash * 23 + (PaperEdgeColor.GetHashCode());
            hash = hash * 23 + (HighlightColor?.GetHashCode() ?? 0);
            hash = hash * 23 + (DefaultFontWeight.GetHashCode());
            hash = hash * 23 + (HeadingScaleFactor.GetHashCode());
            
            // A null list adds nothing, and null entries add 0, in line with CompareArrays
            // treating nulls as equal.
            if (DefaultFontFamilies != null)
            {
                foreach (var font in DefaultFontFamilies)
                {
                    hash = hash * 23 + (font?.GetHashCode() ?? 0);
                }
            }
            
            // Hashing dictionary counts (simplified approach to avoid dictionary content enumeration performance hit)
            hash = hash * 23 + (HeadingLinesTypeDict.Count);
            hash = hash * 23 + (JustificationDict.Count);
            hash = hash * 23 + (FontFamiliesDict.Count);
            hash = hash * 23 + (FontWeightDict.Count);
            hash = hash * 23 + (FontLetterSpacingDict.Count);
            hash = hash * 23 + (FontColorDict.Count);
            hash = hash * 23 + (FontItalicDict.Count);
            hash = hash * 23 + (FontIsAllCapsDict.Count);
            
            return hash;
        }
        #endregion

        #region Font and Style Getters/Setters
        /// <summary>
        /// Index 0 of the effective family list: the per-type list if there is one, otherwise
        /// DefaultFontFamilies. Returns null for the constructor's { null } default and throws if
        /// the list is empty.
        /// </summary>
        public string GetPrimaryFontFamily(ParagraphType paragraphType)
        {
            return GetFontFamilies(paragraphType)[0];
        }

        /// <summary>
        /// The per-type local entry is checked first, then LocalDefaultFontFamily for Normal. Any
        /// other type without an entry gets null.
        /// </summary>
        public string GetLocalFontFamily(ParagraphType paragraphType)
        {
            if (LocalFontFamiliesDict != null && LocalFontFamiliesDict.ContainsKey(paragraphType))
            {
                return LocalFontFamiliesDict[paragraphType];
            }

            // Handle normal paragraph type (uses different field)
            if (paragraphType == ParagraphType.Normal)
            {
                return LocalDefaultFontFamily;
            }

            return null; // No local font set
        }
        /// <summary>
        /// Normal writes LocalDefaultFontFamily as given, even null or empty. Other types are
        /// removed from the dictionary when the name is null or empty, so GetLocalFontFamily then
        /// returns null for them.
        /// </summary>
        public void SetLocalFontFamily(ParagraphType paragraphType, string fontFamily)
        {
            // Handle special case for normal paragraph type
            if (paragraphType == ParagraphType.Normal)
            {
                LocalDefaultFontFamily = fontFamily;
                return;
            }

            // Initialize dictionary if needed
            if (LocalFontFamiliesDict == null)
            {
                // Created on demand because deserialization leaves it null when the JSON omits it.
                LocalFontFamiliesDict = new Dictionary<ParagraphType, string>();
            }

            // Remove entry if fontFamily is null/empty, otherwise set it
            if (string.IsNullOrEmpty(fontFamily))
            {
                LocalFontFamiliesDict.Remove(paragraphType);
            }
            else
            {
                LocalFontFamiliesDict[paragraphType] = fontFamily;
            }
        }
        /// <summary>
        /// A missing entry reads as Left, for which GetCSS emits no text-align rule.
        /// </summary>
        public Justification GetJustification(ParagraphType paragraphType)
        {
            if (!JustificationDict.ContainsKey(paragraphType))
                return Justification.Left;

            return JustificationDict[paragraphType];
        }
        /// <summary>
        /// A missing entry reads as not italic.
        /// </summary>
        public bool GetFontItalic(ParagraphType paragraphType)
        {
            if (!FontItalicDict.ContainsKey(paragraphType))
                return false;

            return FontItalicDict[paragraphType];
        }
        /// <summary>
        /// A missing entry falls back by type: H1 to H6 get KezaViewConstants.HeadingLineWeight,
        /// and every other type gets DefaultFontWeight. The range test relies on H1 through H6
        /// being consecutive values of ParagraphType.
        /// </summary>
        public int GetFontWeight(ParagraphType paragraphType)
        {
            if (!FontWeightDict.ContainsKey(paragraphType))
            {
                // Use a separate weight for headings if not specified
                if (paragraphType >= ParagraphType.H1 && 
                    paragraphType <= ParagraphType.H6)
                {
                    return KezaViewConstants.HeadingLineWeight;
                }
                return DefaultFontWeight;
            }
            
            return FontWeightDict[paragraphType];
        }
        /// <summary>
        /// A missing entry reads as None, meaning no rule lines.
        /// </summary>
        public HeadingLinesType GetHeadingLinesType(ParagraphType paragraphType)
        {
            if (!HeadingLinesTypeDict.ContainsKey(paragraphType))
                return HeadingLinesType.None;

            return HeadingLinesTypeDict[paragraphType];
        }
        /// <summary>
        /// Returns the stored array itself, not a copy, so a caller that changes its elements
        /// changes the theme.
        /// </summary>
        public string[] GetFontFamilies(ParagraphType paragraphType)
        {
            if (FontFamiliesDict.ContainsKey(paragraphType))
                return FontFamiliesDict[paragraphType];

            return DefaultFontFamilies;
        }
        /// <summary>
        /// 0 means no extra spacing, and the CSS builders emit nothing for 0.
        /// </summary>
        public float GetFontLetterSpacing(ParagraphType paragraphType)
        {
            if (FontLetterSpacingDict.ContainsKey(paragraphType))
                return FontLetterSpacingDict[paragraphType];

            return 0;
        }
        /// <summary>
        /// Parses a two-digit hex pair into a byte and returns 0 when the pair is not valid hex;
        /// '7f' gives 127. Two hex digits top out at 255, so the byte cast never truncates the
        /// pairs GetFontColor passes.
        /// </summary>
        static byte HexToInt(string twoCharHex)
        {
            UInt32 value = 0;
            bool parseCheck = UInt32.TryParse(twoCharHex, System.Globalization.NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
            if (parseCheck)
            {
                return (byte)value;
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds an opaque color from characters 3-8 of the stored string. The alpha pair at 1-2
        /// is skipped, and SKColor's three-byte constructor sets full opacity, so '#80a0b0c0'
        /// returns red a0, green b0, blue c0 at alpha 255. Without an entry it returns null so that
        /// callers can fall back.
        /// </summary>
        public SKColor? GetFontColor(ParagraphType paragraphType)
        {
            if (FontColorDict.ContainsKey(paragraphType))
            {
                var hex = FontColorDict[paragraphType];

                // #ff112233
                var rr = hex.Substring(3, 2);
                var gg = hex.Substring(5, 2);
                var bb = hex.Substring(7, 2);

                return new SKColor(HexToInt(rr), HexToInt(gg), HexToInt(bb));
            }

            return null;
        }

        /// <summary>
        /// Writes this theme into a live KezaColors: core colors first, then
        /// CalculateColorsFromCoreColors, then the cursor and heading colors. Because that last
        /// group is assigned after the recalculation, these values are the ones left in place
        /// whatever the call derives. Headings without an entry in FontColorDict take NormalText as
        /// it stands after the call.
        /// </summary>
        public void ApplyTo(KezaColors ixlerioColors)
        {
            ixlerioColors.NormalText = TextColor;
            ixlerioColors.Page = BackgroundColor;
            ixlerioColors.LinkTextText = LinkColor;
            ixlerioColors.Desktop = DesktopColor;
            ixlerioColors.PaperEdge = PaperEdgeColor;

            ixlerioColors.CalculateColorsFromCoreColors();

            ixlerioColors.CursorAndSelectionBase = CursorColor;
            ixlerioColors.Heading1Text = GetFontColor(ParagraphType.H1) ?? ixlerioColors.NormalText;
            ixlerioColors.Heading2Text = GetFontColor(ParagraphType.H2) ?? ixlerioColors.NormalText;
            ixlerioColors.Heading3Text = GetFontColor(ParagraphType.H3) ?? ixlerioColors.NormalText;
            ixlerioColors.Heading4Text = GetFontColor(ParagraphType.H4) ?? ixlerioColors.NormalText;
            ixlerioColors.Heading5Text = GetFontColor(ParagraphType.H5) ?? ixlerioColors.NormalText;
            ixlerioColors.Heading6Text = GetFontColor(ParagraphType.H6) ?? ixlerioColors.NormalText;

        }

        /// <summary>
        /// Replaces the whole list with one family. For Normal, a fallback list such as the
        /// built-in ten names becomes just { fontFamily }; any other type gets a one-element
        /// dictionary entry. A null or empty name is stored as given.
        /// </summary>
        public void SetFontFamily(ParagraphType paragraphType, string fontFamily)
        {
            if (paragraphType == ParagraphType.Normal)
            {
                DefaultFontFamilies = new string[1] { fontFamily };
            }
            else
            {
                FontFamiliesDict[paragraphType] = new string[] { fontFamily };
            }
        }
        /// <summary>
        /// Left is stored as an entry too, counting toward equality but emitting an empty CSS
        /// block.
        /// </summary>
        public void SetJustification(ParagraphType paragraphType, Justification justification)
        {
            JustificationDict[paragraphType] = justification;
        }
        /// <summary>
        /// False is stored as well as true, and a false entry still makes GetCSS write an empty
        /// rule for the tag.
        /// </summary>
        public void SetItalic(ParagraphType paragraphType, bool italic)
        {
            FontItalicDict[paragraphType] = italic;
        }
        /// <summary>
        /// Normal goes to DefaultFontWeight, so this method never adds a Normal key to
        /// FontWeightDict.
        /// </summary>
        public void SetFontWeight(ParagraphType paragraphType, int weight)
        {
            if (paragraphType == ParagraphType.Normal)
            {
                DefaultFontWeight = weight;
                return;
            }

            FontWeightDict[paragraphType] = weight;
        }
        /// <summary>
        /// Zero is stored too; it counts as an entry for equality and GetHashCode but produces no
        /// CSS.
        /// </summary>
        public void SetFontLetterSpacing(ParagraphType paragraphType, float letterSpacing)
        {
            FontLetterSpacingDict[paragraphType] = letterSpacing;
        }
        /// <summary>
        /// Normal is ignored because its color is TextColor. A color is stored as its ToString
        /// text, the #aarrggbb form that GetFontColor and the CSS builders slice, and null removes
        /// the entry.
        /// </summary>
        public void SetFontColor(ParagraphType paragraphType, SKColor? color)
        {
            if (paragraphType != ParagraphType.Normal)
            {
                if (color != null)
                {
                    FontColorDict[paragraphType] = color.ToString()!;
                }
                else if (color == null && FontColorDict.ContainsKey(paragraphType))
                {
                    FontColorDict.Remove(paragraphType);
                }
            }
        }
        
        /// <summary>
        /// Only true is kept and false removes the key, so a theme that never set caps equals one
        /// that cleared them.
        /// </summary>
        public void SetFontIsAllCaps(ParagraphType paragraphType, bool isAllCaps)
        {
            if (isAllCaps)
            {
                FontIsAllCapsDict[paragraphType] = true;
            }
            else if (FontIsAllCapsDict.ContainsKey(paragraphType))
            {
                FontIsAllCapsDict.Remove(paragraphType);
            }
        }

        /// <summary>
        /// A missing key reads as false.
        /// </summary>
        public bool GetFontIsAllCaps(ParagraphType paragraphType)
        {
            return FontIsAllCapsDict.ContainsKey(paragraphType) && FontIsAllCapsDict[paragraphType];
        }
        /// <summary>
        /// None is stored as an entry too, and GetCSS emits nothing for it.
        /// </summary>
        public void SetHeadingLinesType(ParagraphType paragraphType, HeadingLinesType headingLinesType)
        {
            HeadingLinesTypeDict[paragraphType] = headingLinesType;
        }

        /// <summary>
        /// Core colors go back to the shared defaults, then text turns black and every per-type
        /// font color is overwritten with black. HighlightColor and the font, weight, layout and
        /// heading-line settings are unchanged.
        /// </summary>
        public void ModifyColorsForPrint()
        {
            SetDefaultColors();
            
            var black = new SKColor(0, 0, 0, 255);
            TextColor = black;

            // Iterates a copy of the keys, so the loop writes values without enumerating the
            // dictionary it is changing.
            foreach (var key in new List<ParagraphType>(this.FontColorDict.Keys))
            {
                // black.ToString() yields the #aarrggbb form, whose characters 3-8 are 000000, as
                // GetFontColor and the CSS builders expect.
                this.FontColorDict[key] = black.ToString();
            }
        }
        #endregion

        #region CSS and Styling
        /// <summary>
        /// Builds a CSS rgba() string from three hex pairs and an alpha; ('1A', '2B', '3C', 0.4)
        /// gives rgba(26,43,60,0.4). Int32.Parse throws FormatException on a non-hex pair. The
        /// alpha keeps one decimal under the invariant culture, so no comma decimal separator
        /// appears, and 0.05 becomes 0.1.
        /// </summary>
        public static string makeAlpha(string rr, string gg, string bb, double alpha)
        {
            int rInt = Int32.Parse(rr, System.Globalization.NumberStyles.HexNumber);
            int gInt = Int32.Parse(gg, System.Globalization.NumberStyles.HexNumber);
            int bInt = Int32.Parse(bb, System.Globalization.NumberStyles.HexNumber);
    
            return $"rgba({rInt},{gInt},{bInt}," + alpha.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }
        /// <summary>
        /// Flattens newlines to spaces, then Base64-encodes the ASCII bytes, so "a\nb" becomes "a
        /// b" and then "YSBi". Encoding.ASCII replaces non-ASCII characters with '?', so they do
        /// not come back on decode.
        /// </summary>
        public static string Cleaned(string x)
        {
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(x.Replace("\n", " ")));
        }
        /// <summary>
        /// Emits a CSS sheet with every rule scoped under selector and returns the font request URL
        /// through cssLinkFontFamilies. Sizes go through the CSS variable
        /// --ixlerio-theme-base-font-size, which defaults to 1rem, so a single declaration rescales
        /// the whole sheet. Base rules come first and per-type rules are appended after them, so at
        /// equal specificity the per-type rules win; putting them first would let the base rules
        /// take over.
        /// </summary>
        public string GetCSS(string selector, out string cssLinkFontFamilies, bool noMarginParagraphs = false, string? selectorJustBackgroundColor = null, int paddingPercent = 5, bool outputBackgroundColor = true, double? baseFontSizeRem = null, double? lineHeightOverride = null)
        {
            // Up to three decimals in the invariant culture, with trailing zeros dropped: 2.5
            // gives '2.5' and 1.0 gives '1'.
            string FormatDouble(double value)
            {
                return value.ToString("0.###", CultureInfo.InvariantCulture);
            }

            string FormatRem(double value)
            {
                return FormatDouble(value) + "rem";
            }
            // The first six characters of each color string, as #RRGGBB with the alpha dropped.
            var bgColor = "#" + BackgroundColorString.Substring(0, 6);
            var textColor = "#" + TextColorString.Substring(0, 6);
            
            // Collects family:weights entries for the font request; the set drops duplicates, such
            // as the same family added for several paragraph types.
            var googleFontsDictSet = new HashSet<string>();
            string? defaultFontFamily = null;
            
            // Spaces become '+', as the font request format expects; the fixed-width family is
            // requested at normal weight only.
            var fixedWidthFontFamily = TypefaceManager.Instance.FixedWidthFontFamily.Replace(" ", "+");
            var systemFontFamily = "monospace";
            googleFontsDictSet.Add(fixedWidthFontFamily + ":" + KezaViewConstants.NormalLineWeight);

            // A null first entry, as the constructor leaves it, selects TypefaceManager's default
            // variable-width family.
            if (DefaultFontFamilies.Length > 0 && DefaultFontFamilies[0] != null)
            {
                defaultFontFamily = DefaultFontFamilies[0];
            } 
            else
            {
                defaultFontFamily = TypefaceManager.Instance.DefaultVariableWidthFontFamily.Replace(" ", "+");
            }
            googleFontsDictSet.Add(defaultFontFamily + ":" + KezaViewConstants.NormalLineWeight + ",b,i,bi");

            // Nine entries for weights 100 through 900, each also asking for bold, italic and bold
            // italic.
            for (int x = 100; x < 1000; x += 100)
            {
                googleFontsDictSet.Add(defaultFontFamily + ":" + x + ",b,i,bi");
            }


            // Each type with its own family list adds its primary family at all nine weights.
            foreach (var key in FontFamiliesDict.Keys)
            {
                var fam = GetPrimaryFontFamily(key).Replace(' ', '+');
                for (int x = 100; x < 1000; x += 100)
                {
                    googleFontsDictSet.Add(fam + ":" + x + ",b,i,bi");
                }
            }

            var linkColor = "#" + LinkColorString.Substring(0, 6);
            // Translucent shades of the text color at set alphas for borders, code backgrounds,
            // scrollbars and quotes; a text color of 'BBBBBBFF' gives rgba(187,187,187,0.4) for
            // table borders.
            var tableIdealBorderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.40);
            var codeIdealBorderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.30);
            var borderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.20);
            var highlightColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.10);
            var scrollbarColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.05);
            var scrollbarHover = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.15);
            var quoteBorderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.2);
            var cursorColor = makeAlpha(CursorColorString.Substring(0, 2), CursorColorString.Substring(2, 2), CursorColorString.Substring(4, 2), 1);

            // The result is the base URL followed by entries such as Roboto:100,b,i,bi, joined
            // with '|'.
            cssLinkFontFamilies = baseURL + string.Join("|", googleFontsDictSet);



            // 1.2 unless the caller overrides it.
            double lineHeight = lineHeightOverride ?? 1.2;

            // Slots 1-6 match h1-h6, and slot 0 is unused. Levels 1-3 grow by HeadingScaleFactor
            // for each step below level 4, and levels 4-6 stay at 1.0; with 0.35, H1 is 3 * 0.35 +
            // 1, which prints as 2.05.
            double[] headingScale = new double[7];
            for (int fontScaleIndex = 1; fontScaleIndex <= 6; fontScaleIndex++)
            {
                headingScale[fontScaleIndex] = 1.0f;

                if (fontScaleIndex < 4)
                {
                    headingScale[fontScaleIndex] = (4 - fontScaleIndex) * HeadingScaleFactor + 1.0f;
                }
            }



            // CSS variable with a 1rem fallback, so the sheet still works when neither this method
            // nor the host declares it.
            string baseFontSizeVar = "var(--ixlerio-theme-base-font-size, 1rem)";

            // CalcFromBase(1.5) gives calc(var(--ixlerio-theme-base-font-size, 1rem) * 1.5).
            string CalcFromBase(double multiplier)
            {
                return $"calc({baseFontSizeVar} * {FormatDouble(multiplier)})";
            }

            // Declared inside the selector block only when a size is passed: 1.125 becomes
            // --ixlerio-theme-base-font-size: 1.125rem. Without it, the fallback or an outer
            // declaration applies.
            string baseFontSizeDeclaration = baseFontSizeRem.HasValue
                ? $"  --ixlerio-theme-base-font-size: {FormatRem(baseFontSizeRem.Value)};\n"
                : string.Empty;

            // Paragraph top and bottom margins drop to 0 when requested, and are otherwise one
            // base font size.
            string paragraphMarginSize = noMarginParagraphs ? "0" : CalcFromBase(1.0);

            // Fixed part of the sheet: scrollbars, image width classes keyed on $width=NNp markers
            // in the image src, and checklist icons as inline SVG data URIs, whose .dark variants
            // draw white strokes. It also covers lists, headings at headingScale sizes with weight
            // 700, tables, code and code blocks. Braces are doubled because this is an
            // interpolated string.
            string outString = $@"
{selector} {{
  line-height: {FormatDouble(lineHeight)};
  font-size: {baseFontSizeVar};
{baseFontSizeDeclaration}}}

{selector}::-webkit-scrollbar {{
  width: 21px;
}}
{selector}::-webkit-scrollbar-track {{
  box-shadow: inset 0 0 12px 12px transparent;
  border: solid 6px transparent;
}}
{selector}::-webkit-scrollbar-thumb {{
  box-shadow: inset 0 0 12px 12px {scrollbarColor};
  border: solid 6px transparent;
  border-radius: 12px;
}}
{selector}::-webkit-scrollbar-thumb:hover {{
  box-shadow: inset 0 0 12px 12px {scrollbarHover};
}}
{selector}::-webkit-scrollbar-button {{
  display: none;
}}
{selector}::-webkit-scrollbar-track-piece{{
  display: none;
}}
{selector}::-webkit-scrollbar-corner{{
  border-left: 1px solid {scrollbarColor};
  border-top: 1px solid {scrollbarColor};
}}

{selector} img {{
  margin-top: {CalcFromBase(0.25)};
  max-width: 90%;
}}
{selector} img[src*='$width=5p'] {{
  max-width: calc(0.05*90%);
}}
{selector} img[src*='$width=10p'] {{
  max-width: calc(0.10*90%);
}}
{selector} img[src*='$width=15p'] {{
  max-width: calc(0.15*90%);
}}
{selector} img[src*='$width=20p'] {{
  max-width: calc(0.20*90%);
}}
{selector} img[src*='$width=25p'] {{
  max-width: calc(0.25*90%);
}}
{selector} img[src*='$width=30p'] {{
  max-width: calc(0.30*90%);
}}
{selector} img[src*='$width=35p'] {{
  max-width: calc(0.35*90%);
}}
{selector} img[src*='$width=40p'] {{
  max-width: calc(0.40*90%);
}}
{selector} img[src*='$width=45p'] {{
  max-width: calc(0.45*90%);
}}
{selector} img[src*='$width=50p'] {{
  max-width: calc(0.50*90%);
}}
{selector} img[src*='$width=55p'] {{
  max-width: calc(0.55*90%);
}}
{selector} img[src*='$width=60p'] {{
  max-width: calc(0.60*90%);
}}
{selector} img[src*='$width=65p'] {{
  max-width: calc(0.65*90%);
}}
{selector} img[src*='$width=70p'] {{
  max-width: calc(0.70*90%);
}}
{selector} img[src*='$width=75p'] {{
  max-width: calc(0.75*90%);
}}
{selector} img[src*='$width=80p'] {{
  max-width: calc(0.80*90%);
}}
{selector} img[src*='$width=85p'] {{
  max-width: calc(0.85*90%);
}}
{selector} img[src*='$width=90p'] {{
  max-width: calc(0.90*90%);
}}
{selector} img[src*='$width=95p'] {{
  max-width: calc(0.95*90%);
}}
{selector} img[src*='$width=100p'] {{
  max-width: calc(1.0*90%);
}}
{selector} img[src*='$text-height=110p'] {{
  height: 1.1em;
  margin-bottom: -0.2em;
}}
{selector} img.math {{
  display: inline-block;
}}
{selector} span.done {{
  background-image:url(""data:image/svg+xml;utf8,<svg width='100%' height='100%' viewBox='0 0 40 40' version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' xml:space='preserve' xmlns:serif='http://www.serif.com/' style='fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:1.5;'><g transform='matrix(0.792994,0,0,0.792994,5.79678,4.68187)'><path d='M31.901,9.524C31.901,7.207 30.02,5.327 27.704,5.327L8.118,5.327C5.801,5.327 3.921,7.207 3.921,9.524L3.921,29.11C3.921,31.426 5.801,33.307 8.118,33.307L27.704,33.307C30.02,33.307 31.901,31.426 31.901,29.11L31.901,9.524Z' style='stroke:black;stroke-width:2.52px;'/></g><g transform='matrix(1.23646,0,0,1.23646,-2.65782,-4.57184)'><g id='Layer1'><path d='M12.681,21.576L17.275,25.417L23.968,14.328' style='fill:none;stroke:white;stroke-width:2.94px;'/></g></g></svg>"");
  background-repeat: no-repeat; 
  background-position: left top;
  padding-top: 1px;
  padding-bottom: 1px;
  padding-left: {CalcFromBase(1.5)};
  margin-left: {CalcFromBase(-1.5)};
  cursor: default;
}}
{selector} span.todo {{
  background-image:url(""data:image/svg+xml;utf8,<svg width='100%' height='100%' viewBox='0 0 40 40' version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' xml:space='preserve' xmlns:serif='http://www.serif.com/' style='fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:1.5;'><g transform='matrix(0.792994,0,0,0.792994,5.79678,4.68187)'><path d='M31.901,9.524C31.901,7.207 30.02,5.327 27.704,5.327L8.118,5.327C5.801,5.327 3.921,7.207 3.921,9.524L3.921,29.11C3.921,31.426 5.801,33.307 8.118,33.307L27.704,33.307C30.02,33.307 31.901,31.426 31.901,29.11L31.901,9.524Z' style='fill:none;stroke:black;stroke-width:2.52px;'/></g></svg>"");
  background-repeat: no-repeat; 
  background-position: left top;
  padding-top: 1px;
  padding-bottom: 1px;
  padding-left: {CalcFromBase(1.5)};
  margin-left: {CalcFromBase(-1.5)};
  cursor: default;
}}
.dark {selector} span.done {{
  background-image:url(""data:image/svg+xml;utf8,<svg width='100%' height='100%' viewBox='0 0 40 40' version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' xml:space='preserve' xmlns:serif='http://www.serif.com/' style='fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:1.5;'><g transform='matrix(0.792994,0,0,0.792994,5.79678,4.68187)'><path d='M31.901,9.524C31.901,7.207 30.02,5.327 27.704,5.327L8.118,5.327C5.801,5.327 3.921,7.207 3.921,9.524L3.921,29.11C3.921,31.426 5.801,33.307 8.118,33.307L27.704,33.307C30.02,33.307 31.901,31.426 31.901,29.11L31.901,9.524Z' style='fill:none;stroke:white;stroke-width:2.52px;'/></g><g transform='matrix(1.23646,0,0,1.23646,-2.65782,-4.57184)'><g id='Layer1'><path d='M12.681,21.576L17.275,25.417L23.968,14.328' style='fill:none;stroke:white;stroke-width:2.94px;'/></g></g></svg>"");
  background-repeat: no-repeat; 
  background-position: left top;
  padding-top: 1px;
  padding-bottom: 1px;
  padding-left: {CalcFromBase(1.5)};
  margin-left: {CalcFromBase(-1.5)};
  cursor: default;
}}
.dark {selector} span.todo {{
  background-image:url(""data:image/svg+xml;utf8,<svg width='100%' height='100%' viewBox='0 0 40 40' version='1.1' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' xml:space='preserve' xmlns:serif='http://www.serif.com/' style='fill-rule:evenodd;clip-rule:evenodd;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:1.5;'><g transform='matrix(0.792994,0,0,0.792994,5.79678,4.68187)'><path d='M31.901,9.524C31.901,7.207 30.02,5.327 27.704,5.327L8.118,5.327C5.801,5.327 3.921,7.207 3.921,9.524L3.921,29.11C3.921,31.426 5.801,33.307 8.118,33.307L27.704,33.307C30.02,33.307 31.901,31.426 31.901,29.11L31.901,9.524Z' style='fill:none;stroke:white;stroke-width:2.52px;'/></g></svg>"");
  background-repeat: no-repeat; 
  background-position: left top;
  padding-top: 1px;
  padding-bottom: 1px;
  padding-left: {CalcFromBase(1.5)};
  margin-left: {CalcFromBase(-1.5)};
  cursor: default;
}}
{selector} span.tab {{
  padding-left: {CalcFromBase(3)};
}}
{selector} a {{
  text-decoration: none;
  color: {linkColor};
}}
{selector} p {{
  margin-block-start: {paragraphMarginSize};
  margin-block-end: {paragraphMarginSize};
}}
{selector} p:first-child, h1:first-child, h2:first-child, h3:first-child, h4:first-child, h5:first-child, h6:first-child {{
  margin-block-start: 0;
}}
{selector} p:last-child, h1:last-child, h2:last-child, h3:last-child, h4:last-child, h5:last-child, h6:last-child {{
  margin-block-end: 0;
}}
{selector} blockquote {{
  margin-left: {CalcFromBase(2)};
  border-color: {quoteBorderColor};
  border-left-width: 6px;
  padding: {CalcFromBase(0.375)};
  padding-left: {CalcFromBase(1.25)};
  width: 90%;
}}
{selector} ol {{
  padding-left: {CalcFromBase(1)};
  list-style: decimal;
}}
{selector} ul {{
  list-style: disc;
  padding-left: {CalcFromBase(1)};
}}
{selector} ul.checklist {{
  list-style: none;
}}
{selector} [type='checkbox'] {{
  border-radius: {CalcFromBase(0.25)};
  width: {CalcFromBase(0.8)};
  height: {CalcFromBase(0.8)};
  margin-bottom: {CalcFromBase(0.2)};
}}
{selector} li[data-list=checked] > .ql-ui:after {{
  border: solid {textColor} !important;
  border-width: 0 {CalcFromBase(0.1875)} {CalcFromBase(0.1875)} 0 !important;
}}
{selector} h1 {{
  font-size: {CalcFromBase(headingScale[1])};
  margin-block-start: {CalcFromBase(1)};
  margin-block-end: {CalcFromBase(1)};
  font-weight: 700;
  font-style: normal;
}}
{selector} h2 {{
  font-size: {CalcFromBase(headingScale[2])};
  margin-block-start: {CalcFromBase(1)};
  margin-block-end: {CalcFromBase(1)};
  font-weight: 700;
  font-style: normal;
}}
{selector} h3 {{
  font-size: {CalcFromBase(headingScale[3])};
  margin-block-start: {CalcFromBase(1)};
  margin-block-end: {CalcFromBase(1)};
  font-weight: 700;
  font-style: normal;
}}
{selector} h4 {{
  font-size: {CalcFromBase(headingScale[4])};
  margin-block-start: {CalcFromBase(1)};
  margin-block-end: {CalcFromBase(1)};
  font-weight: 700;
  font-style: normal;
}}
{selector} h5 {{
  font-size: {CalcFromBase(headingScale[5])};
  margin-block-start: {CalcFromBase(1)};
  margin-block-end: {CalcFromBase(1)};
  font-weight: 700;
  font-style: normal;
}}
{selector} h6 {{
  font-size: {CalcFromBase(headingScale[6])};
  margin-block-start: {CalcFromBase(1)};
  margin-block-end: {CalcFromBase(1)};
  font-weight: 700;
  font-style: normal;
}}

{selector} hr {{
  margin-top: {CalcFromBase(0.5)};
  margin-bottom: {CalcFromBase(0.5)};
  border-color: rgb(var(--vusr-border-default));
}}

{selector} table {{
  border-collapse: collapse;
}}
{selector} th {{
  color: {bgColor};
  background-color: {codeIdealBorderColor};
  min-width: {CalcFromBase(2)};
}}
{selector} td, {selector} tr {{
  border: 1px solid {tableIdealBorderColor};
  min-width: {CalcFromBase(2)};
}}
{selector} th, {selector} td, {selector} tr {{
  padding-left: {CalcFromBase(0.5)};
  padding-right: {CalcFromBase(0.5)};
  min-width: {CalcFromBase(2)};
}}
{selector} table tr:first-child {{
  background-color: {textColor + "50"};
}}
{selector} table tr:nth-child(odd):not(:first-child) {{
  background-color: {textColor + "08"};
}}
{selector} code {{
  border: 1px solid {borderColor};
  background-color: {highlightColor};
  font-family: {fixedWidthFontFamily};
  font-size: {CalcFromBase(0.8)};
  white-space: pre-wrap;
}}
{selector} div.ql-code-block-container {{
  border: 1px solid {borderColor} !important;
  background-color: {highlightColor} !important;
}}
{selector} div.code-block {{
  background: #ffffff;
  border: 1px solid {borderColor};
  color: {textColor};
  border-radius: {CalcFromBase(0.5)};
  cursor: auto;
  font-family: {systemFontFamily};
  overflow: auto;
  padding: {CalcFromBase(0.75)};
  font-size: {CalcFromBase(0.8)};
  white-space: pre;
}}
{selector} div.code-block.light {{
  background: #ffffff;
  border: 1px solid #e8e8e8;
  color: #000000;
}}
{selector} div.code-block.dark {{
  background: #282c34;
  border: 1px solid #2f333d;
  color: #BBBBBB;
}}
{selector} div.code-block p {{
  cursor: text;
  display: inline;
}}
{selector} .code-block::-webkit-scrollbar {{
  height: 14px;
}}
{selector} .code-block::-webkit-scrollbar-track {{
  box-shadow: inset 0 0 14px 14px transparent;
  border: solid 4px transparent;
}}
{selector} .code-block::-webkit-scrollbar-thumb {{
  box-shadow: inset 0 0 14px 14px {scrollbarColor};
  border: solid 4px transparent;
  border-radius: 14px;
}}
{selector} .code-block::-webkit-scrollbar-thumb:hover {{
  box-shadow: inset 0 0 14px 14px {scrollbarHover};
}}
{selector} .code-block::-webkit-scrollbar-button {{
	display: none;
}}
{selector} pre code {{
  display: block;
}}

{selector} {{
  color: {textColor};
}} ";

            // Optional so that a host can paint its own background; when emitted, it comes after
            // the main block.
            if (outputBackgroundColor)
            {
                outString += $@"
{selector} {{
  background-color: {bgColor};
}}";
            }

            // A second selector that receives only the background color, such as an outer
            // container.
            if (selectorJustBackgroundColor != null)
            {
                outString += $@"
{selectorJustBackgroundColor} {{
  background-color: {bgColor};
}}";
            }


            // Both branches above assign a value, so this always runs. A local family, when set,
            // is listed first with the web family as fallback, as in 'A', 'B'.
            if (defaultFontFamily != null)
            {
                var normalWeight = !string.IsNullOrEmpty(LocalDefaultFontFamily)
                    ? $"'{LocalDefaultFontFamily}', '{defaultFontFamily}'"
                    : $"'{defaultFontFamily}'";
                outString += $@"
{selector} {{
  font-family: {normalWeight};
}}
";
            }

            // Types whose tag maps to an empty string are skipped, and each rule lists the local
            // family first when GetLocalFontFamily returns one.
            foreach (var paragraphType in FontFamiliesDict.Keys)
            {
                var fam = GetPrimaryFontFamily(paragraphType);
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);
                if (tag != ""){
                    
                    var localFam = GetLocalFontFamily(paragraphType);
                    var paragraphWeight = !string.IsNullOrEmpty(localFam)
                        ? $"'{localFam}', '{fam}'"
                        : $"'{fam}'";
                    outString += $@"
{selector} {tag} {{
  font-family: {paragraphWeight};
}}
";
                }
            }

            // A false entry still emits a block, with no declaration inside.
            foreach (var paragraphType in FontItalicDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);

                var italic = GetFontItalic(paragraphType) ? @"font-style: italic;" : @"";
                outString += $@"
{selector} {tag} {{
  {italic}
}}
";
            }
            // Writes each stored weight. These rules follow the headings' fixed 700 in the sheet,
            // so they replace it.
            foreach (var paragraphType in FontWeightDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);
                var italic = GetFontItalic(paragraphType);
                var weight = GetFontWeight(paragraphType);
                outString += $@"
{selector} {tag} {{
  font-weight: {weight};
}}
";
            }

            // Applies a body weight that differs from normal to paragraphs, list items and block
            // quotes.
            if (DefaultFontWeight != KezaViewConstants.NormalLineWeight)
            {
                outString += $@"
{selector} p, {selector} li, {selector} blockquote {{
  font-weight: {DefaultFontWeight};
}}
";
            }

            // Left emits an empty block, Right gives text-align: right, and every other value
            // centers the text.
            foreach (var paragraphType in JustificationDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);

                var justification = "";
                if (GetJustification(paragraphType) == Justification.Left)
                    justification = "";
                else if (GetJustification(paragraphType) == Justification.Right) 
                    justification = "text-align: right;";
                else 
                    justification = "text-align: center;";
                outString += $@"
{selector} {tag} {{
  {justification}
}}
";
            }

            // Skips the '#' and the alpha pair, so '#80a0b0c0' becomes color: #a0b0c0.
            foreach (var paragraphType in FontColorDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);

                var color = FontColorDict[paragraphType].Substring(3, 6);
                outString += $@"
{selector} {tag} {{
  color: #{color};
}}
";
            }
            // FormatDouble keeps up to three decimals, so 0.05 prints as 0.05em.
            foreach (var paragraphType in FontLetterSpacingDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);
                
                var letterSpacing = FontLetterSpacingDict[paragraphType];
                // Only apply letter-spacing CSS if the value is not zero
                if (letterSpacing != 0)
                {
                    // Use 'em' units for relative spacing based on font size
                    outString += $@"
{selector} {tag} {{
  letter-spacing: {FormatDouble(letterSpacing)}em;
}}
";
                }
            }
            // Entries set to false, which can only arrive through JSON, emit nothing.
            foreach (var paragraphType in FontIsAllCapsDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);
                if (FontIsAllCapsDict[paragraphType])
                {
                    outString += $@"
{selector} {tag} {{
  text-transform: uppercase;
}}
";
                }
            }

            // Top, Bottom and Both set the flags, while None and any other value leave both false
            // so no rule is written. The lines are 1px in the text color.
            foreach (var paragraphType in HeadingLinesTypeDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType);
                var bottom = false;
                var top = false;
                switch (HeadingLinesTypeDict[paragraphType])
                {
                    case HeadingLinesType.Bottom:
                        bottom = true;
                        break;
                    case HeadingLinesType.Top:
                        top = true;
                        break;
                    case HeadingLinesType.Both:
                        top = true;
                        bottom = true;
                        break;
                }
                if (tag != "" && (bottom || top))
                {
                    var topString = "";
                    var bottomString = "";
                    if (top)
                    {
                        topString = $"border-top: 1px solid {textColor};";
                    }
                    if (bottom)
                    {
                        bottomString = $"border-bottom: 1px solid {textColor};";
                    }
                    outString += $@"
{selector} {tag} {{
  {topString}
  {bottomString}
}}
";
                }
            }
            
            return outString;
        }
        /// <summary>
        /// Variant for a markdown-styled editor. Rules target .ptype-TAG classes with the HTML tag
        /// uppercased, so h1 becomes .ptype-H1, and sizes are fixed rem values instead of the
        /// base-size variable. Background and text color always go into the main block, and isDark
        /// only chooses the table background. Local font families are not used. The font request
        /// string is built the same way as in GetCSS.
        /// </summary>
        public string GetStyledMarkdownCSS(string selector, bool isDark, out string cssLinkFontFamilies, bool noMarginParagraphs = false, string? selectorJustBackgroundColor = null, double? lineHeightOverride = null)
        {
            var bgColor = "#" + BackgroundColorString.Substring(0, 6);
            var textColor = "#" + TextColorString.Substring(0, 6);
            
            var googleFontsDictSet = new HashSet<string>();
            string? defaultFontFamily = null;
            
            var fixedWidthFontFamily = TypefaceManager.Instance.FixedWidthFontFamily.Replace(" ", "+");
            googleFontsDictSet.Add(fixedWidthFontFamily + ":" + KezaViewConstants.NormalLineWeight);

            if (DefaultFontFamilies.Length > 0 && DefaultFontFamilies[0] != null)
            {
                defaultFontFamily = DefaultFontFamilies[0];
            } 
            else
            {
                defaultFontFamily = TypefaceManager.Instance.DefaultVariableWidthFontFamily.Replace(" ", "+");
            }
            googleFontsDictSet.Add(defaultFontFamily + ":" + KezaViewConstants.NormalLineWeight + ",b,i,bi");

            for (int x = 100; x < 1000; x += 100)
            {
                googleFontsDictSet.Add(defaultFontFamily + ":" + x + ",b,i,bi");
            }


            foreach (var key in FontFamiliesDict.Keys)
            {
                var fam = GetPrimaryFontFamily(key).Replace(' ', '+');
                for (int x = 100; x < 1000; x += 100)
                {
                    googleFontsDictSet.Add(fam + ":" + x + ",b,i,bi");
                }
            }

            var linkColor = "#" + LinkColorString.Substring(0, 6);
            // The 0.40 and 0.30 alphas go to code and table borders respectively here, the reverse
            // of GetCSS.
            var codeIdealBorderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.40);
            var tableIdealBorderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.30);
            var borderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.20);
            var highlightColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.10);
            var quoteBorderColor = makeAlpha(TextColorString.Substring(0, 2), TextColorString.Substring(2, 2), TextColorString.Substring(4, 2), 0.2);
            var cursorColor = makeAlpha(CursorColorString.Substring(0, 2), CursorColorString.Substring(2, 2), CursorColorString.Substring(4, 2), 1);

            cssLinkFontFamilies = baseURL + string.Join("|", googleFontsDictSet);



            // Same heading scale as GetCSS, but printed later with InvariantCulture ToString
            // instead of FormatDouble, so there is no three-decimal rounding.
            double lineHeight = lineHeightOverride ?? 1.2;

            double[] headingScale = new double[7];
            for (int fontScaleIndex = 1; fontScaleIndex <= 6; fontScaleIndex++)
            {
                headingScale[fontScaleIndex] = 1.0f;

                if (fontScaleIndex < 4)
                {
                    headingScale[fontScaleIndex] = (4 - fontScaleIndex) * HeadingScaleFactor + 1.0f;
                }
            }


            // Fixed rules: contenteditable regions lose their focus outline, and the .link,
            // .image, .math-image and .system classes use the link or text color with '99'
            // appended as an eight-digit hex alpha. .shadow-selection is written without the
            // selector prefix.
            string outString = $@"
{selector} [contenteditable] {{
  outline: 0px solid transparent;
}}
{selector} {{
 background: {bgColor};
 color: {textColor};
 line-height: {lineHeight.ToString(CultureInfo.InvariantCulture)};
}}
{selector} code {{
  border: 1px solid {borderColor};
  background-color: {highlightColor};
  font-family: {fixedWidthFontFamily};
  font-size: 0.8rem;
  white-space: pre-wrap;
}}
{selector} .ptype-Code {{
  font-family: monospace;
  padding: .75rem;
  border: 1px solid {borderColor};
  border-radius: 0.5rem;
  background-color: {highlightColor};
  font-size: 0.8rem;
  white-space: normal;
  line-height: normal;
}}
{selector} .ptype-Table {{
  background: {(isDark ? "#111111" : "#dddddd")};
  padding: .5rem;
}}
{selector} .ptype-H1 {{
  font-size: {headingScale[1].ToString(CultureInfo.InvariantCulture)}rem;
  margin-block-start: 1rem;
  margin-block-end: 1rem;
  font-weight: 700;
  font-style: normal;
}}
{selector} .ptype-H2 {{
  font-size: {headingScale[2].ToString(CultureInfo.InvariantCulture)}rem;
  margin-block-start: 1rem;
  margin-block-end: 1rem;
  font-weight: 700;
  font-style: normal;
}}
{selector} .ptype-H3 {{
  font-size: {headingScale[3].ToString(CultureInfo.InvariantCulture)}rem;
  margin-block-start: 1rem;
  margin-block-end: 1rem;
  font-weight: 700;
  font-style: normal;
}}
{selector} .ptype-H4 {{
  font-size: {headingScale[4].ToString(CultureInfo.InvariantCulture)}rem;
  margin-block-start: 1rem;
  margin-block-end: 1rem;
  font-weight: 700;
  font-style: normal;
}}
{selector} .ptype-H5 {{
  font-size: {headingScale[5].ToString(CultureInfo.InvariantCulture)}rem;
  margin-block-start: 1rem;
  margin-block-end: 1rem;
  font-weight: 700;
  font-style: normal;
}}
{selector} .ptype-H6 {{
  font-size: {headingScale[6].ToString(CultureInfo.InvariantCulture)}rem;
  margin-block-start: 1rem;
  margin-block-end: 1rem;
  font-weight: 700;
  font-style: normal;
}}
{selector} .link {{
  color: {linkColor+"99"};
  font-weight: 400;
}}
{selector} .link-text {{
  color: {linkColor};
}}
{selector} .image {{
  color: {linkColor+"99"};
}}
{selector} .math-image {{
  color: {linkColor+"99"};
}}
{selector} .system {{
  color: {textColor+"99"};
  font-weight: 400;
}}
.shadow-selection {{
  border: solid 1px #a0a;
  border-radius: 4px; 
}}
";

            // Extra selector that receives only the page background.
            if (selectorJustBackgroundColor != null)
            {
                outString += $@"
{selectorJustBackgroundColor} {{
  background-color: {bgColor};
}}";
            }


            // Always reached with a value, and only the web family is quoted; local families play
            // no part here.
            if (defaultFontFamily != null)
            {
                outString += $@"
{selector} {{
  font-family: '{defaultFontFamily}';
}}
";
            }

            // ToUpper leaves an empty tag empty, so the emptiness check still skips unmapped
            // types.
            foreach (var paragraphType in FontFamiliesDict.Keys)
            {
                var fam = GetPrimaryFontFamily(paragraphType);
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();
                if (tag != ""){
                    outString += $@"
{selector} .ptype-{tag} {{
  font-family: '{fam}';
}}
";
                }
            }
            // As in GetCSS, a false entry emits an empty block.
            foreach (var paragraphType in FontItalicDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();

                var italic = GetFontItalic(paragraphType) ? @"font-style: italic;" : @"";
                outString += $@"
{selector} .ptype-{tag} {{
  {italic}
}}
";
            }
            // Stored weights follow the fixed 700 of the .ptype-H rules, so they replace it.
            foreach (var paragraphType in FontWeightDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();
                var italic = GetFontItalic(paragraphType);
                var weight = GetFontWeight(paragraphType);
                outString += $@"
{selector} .ptype-{tag} {{
  font-weight: {weight};
}}
";
            }

            // Paragraphs are matched by the .ptype-P class, and list items and block quotes by
            // tag.
            if (DefaultFontWeight != KezaViewConstants.NormalLineWeight)
            {
                outString += $@"
{selector} .ptype-P, {selector} li, {selector} blockquote {{
  font-weight: {DefaultFontWeight};
}}
";
            }

            // Left emits an empty block, Right aligns right, and every other value centers.
            foreach (var paragraphType in JustificationDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();

                var justification = "";
                if (GetJustification(paragraphType) == Justification.Left)
                    justification = "";
                else if (GetJustification(paragraphType) == Justification.Right) 
                    justification = "text-align: right;";
                else 
                    justification = "text-align: center;";
                outString += $@"
{selector} .ptype-{tag} {{
  {justification}
}}
";
            }

            // Characters 3-8 of the stored #aarrggbb text give the RRGGBB color, without alpha.
            foreach (var paragraphType in FontColorDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();

                var color = FontColorDict[paragraphType].Substring(3, 6);
                outString += $@"
{selector} .ptype-{tag} {{
  color: #{color};
}}
";
            }
            // Zero spacing emits nothing, and other values print with the invariant culture in em.
            foreach (var paragraphType in FontLetterSpacingDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();
                
                var letterSpacing = FontLetterSpacingDict[paragraphType];
                // Only apply letter-spacing CSS if the value is not zero
                if (letterSpacing != 0)
                {
                    // Use 'em' units for relative spacing based on font size
                    outString += $@"
{selector} .ptype-{tag} {{
  letter-spacing: {letterSpacing.ToString(CultureInfo.InvariantCulture)}em;
}}
";
                }
            }
            // Only true entries produce an uppercase transform.
            foreach (var paragraphType in FontIsAllCapsDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();
                if (FontIsAllCapsDict[paragraphType])
                {
                    outString += $@"
{selector} .ptype-{tag} {{
  text-transform: uppercase;
}}
";
                }
            }

            // Same line rules as GetCSS, aimed at the .ptype-TAG class; None emits nothing.
            foreach (var paragraphType in HeadingLinesTypeDict.Keys)
            {
                var tag = KezaUtilities.GetHtmlTagFromParagraphType(paragraphType).ToUpper();
                var bottom = false;
                var top = false;
                switch (HeadingLinesTypeDict[paragraphType])
                {
                    case HeadingLinesType.Bottom:
                        bottom = true;
                        break;
                    case HeadingLinesType.Top:
                        top = true;
                        break;
                    case HeadingLinesType.Both:
                        top = true;
                        bottom = true;
                        break;
                }
                if (tag != "" && (bottom || top))
                {
                    var topString = "";
                    var bottomString = "";
                    if (top)
                    {
                        topString = $"border-top: 1px solid {textColor};";
                    }
                    if (bottom)
                    {
                        bottomString = $"border-bottom: 1px solid {textColor};";
                    }
                    outString += $@"
{selector} .ptype-{tag} {{
  {topString}
  {bottomString}
}}
";
                }
            }


            return outString;
        }
        #endregion
    }
}
