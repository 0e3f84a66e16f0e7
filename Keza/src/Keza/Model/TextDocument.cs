/*
 * Models formatted text as lines of per-character objects: a FormattedTextLine holds an ordered
 * list of FormattedObject plus a LineFormat that describes the whole line. Each FormattedObject
 * carries one optional character together with inline formatting flags, link, image and emoji
 * data, custom colours and a cursor marker. Every stored field is tagged with JsonProperty under
 * its own name, so Newtonsoft.Json reads and writes these members by name, private ones included.
 * The formatting members can be reset, copied from another object or compared between two objects.
 * A line can be flattened to plain text, with options that stand in placeholders for null
 * characters and for code content.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Keza.Model
{
    /// <summary>
    /// A class that stores information about a single character in a FormattedTextLine.  Note that,
    /// because spaces are stored with formatting information, new FormattedObjects are created for space
    /// characters.
    /// </summary>
    [Serializable]
    public class FormattedObject
    {
        /// <summary>
        /// Null when the object holds no text character; GetPlainText drops such objects or writes
        /// a placeholder for them. Being readonly, it is set by the constructor.
        /// </summary>
        [JsonProperty(nameof(Character))]
        readonly internal char? Character;
        [JsonProperty(nameof(IsBold))]
        public bool IsBold;
        [JsonProperty(nameof(IsItalic))]
        public bool IsItalic;
        [JsonProperty(nameof(IsMathSource))]
        public bool IsMathSource;
        [JsonProperty(nameof(IsUnderline))]
        public bool IsUnderline;
        [JsonProperty(nameof(IsStrikeThrough))]
        public bool IsStrikeThrough;
        [JsonProperty(nameof(IsHighlight))]
        public bool IsHighlight;
        [JsonProperty(nameof(IsSuperscript))]
        public bool IsSuperscript;
        [JsonProperty(nameof(IsSubscript))]
        public bool IsSubscript;
        [JsonProperty(nameof(IsBrTag))]
        internal bool IsBrTag;
        [JsonProperty(nameof(IsNewlineTag))]
        internal bool IsNewlineTag;
        [JsonProperty(nameof(IsHorizontalRule))]
        internal bool IsHorizontalRule;
        [JsonProperty(nameof(IsPageBreak))]
        internal bool IsPageBreak;
        [JsonProperty(nameof(IsCodeRegionBorder))]
        internal bool IsCodeRegionBorder;
        [JsonProperty(nameof(IsEscapedChar))]
        internal bool IsEscapedChar;
        /// <summary>
        /// A non-null value marks the character as inline code (IsInlineCode); IsFormattingEqual
        /// compares the tag strings by value.
        /// </summary>
        [JsonProperty(nameof(InlineCodeTag))]
        internal string InlineCodeTag;
        [JsonProperty(nameof(CustomFontFamily))]
        internal string CustomFontFamily;
        [JsonProperty(nameof(CustomFontSize))]
        internal string CustomFontSize;
        [JsonProperty(nameof(LinkAddress))]
        public string LinkAddress;
        /// <summary>
        /// Nullable struct; IsImage and IsMathImage test its presence, and IsMathImage also reads
        /// Value.Address.
        /// </summary>
        [JsonProperty(nameof(ImageInfo))]
        public ImageInfo? ImageInfo;
        [JsonProperty(nameof(EmojiText))]
        internal string EmojiText;
        /// <summary>
        /// The constructor sets this to NotACursor, and IsCursor is true for any other value.
        /// ClearTextFormatting and SetTextFormatFromFormattedObject leave it alone.
        /// </summary>
        [JsonProperty(nameof(ObjectCursorType))]
        internal FormattedObjectCursorType ObjectCursorType;
        public bool IsInlineCode { get { return InlineCodeTag != null; } }
        internal bool IsImage { get { return ImageInfo != null; } }
        internal bool IsMathImage { get { return ImageInfo != null && ImageInfo.Value.Address.StartsWith("math://"); } }
        internal bool IsEmoji { get { return EmojiText != null; } }
        internal bool IsLink { get { return LinkAddress != null; } }
        internal bool IsCursor { get { return ObjectCursorType != FormattedObjectCursorType.NotACursor; } }
        /// <summary>
        /// Colours are stored as four separate channel values and converted to and from SKColor by
        /// the property below, field by field.
        /// </summary>
        [JsonProperty(nameof(customTextColor))]
        SKColorSerializable customTextColor;
        public SKColor CustomTextColor
        {
            get
            {
                // Builds a new SKColor on each read. After ClearTextFormatting all four channels
                // are 0, so the result equals SKColor.Empty and two cleared objects compare equal
                // here.
                return new SKColor(customTextColor.r, customTextColor.g, customTextColor.b, customTextColor.a);
            }
            internal set
            {
                customTextColor.r = value.Red;
                customTextColor.g = value.Green;
                customTextColor.b = value.Blue;
                customTextColor.a = value.Alpha;
            }
        }
        [JsonProperty(nameof(customTextBackgroundColor))]
        SKColorSerializable customTextBackgroundColor;
        public SKColor CustomTextBackgroundColor
        {
            get
            {
                return new SKColor(customTextBackgroundColor.r, customTextBackgroundColor.g, customTextBackgroundColor.b, customTextBackgroundColor.a);
            }
            internal set
            {
                customTextBackgroundColor.r = value.Red;
                customTextBackgroundColor.g = value.Green;
                customTextBackgroundColor.b = value.Blue;
                customTextBackgroundColor.a = value.Alpha;
            }
        }
        private FormattedObject() { }
        /// <summary>
        /// Order matters here: the tag and escape flags are set first, then ClearTextFormatting
        /// resets everything else, and only then is the character tested against
        /// MarkdownParseUtilities. If ignoreCharsToAlwaysEscapeInFTL is true, or the character is
        /// null, IsEscapedChar stays false.
        /// </summary>
        internal FormattedObject(char? character, bool ignoreCharsToAlwaysEscapeInFTL = false)
        {
            Character = character;
            ObjectCursorType = FormattedObjectCursorType.NotACursor;
            IsBrTag = false;
            IsNewlineTag = false;
            IsEscapedChar = false;
            // ClearTextFormatting does not touch IsBrTag, IsNewlineTag, IsEscapedChar or
            // ObjectCursorType, which is why they are initialised explicitly above.
            ClearTextFormatting();
            if (Character != null && !ignoreCharsToAlwaysEscapeInFTL && MarkdownParseUtilities.IsCharacterThatShouldBeEscapedAlwaysInFTL(Character.Value))
            {
                IsEscapedChar = true;
                return;
            }
        }
        /// <summary>
        /// Resets inline styling and embedded content (rule, page break, code border, link, image,
        /// emoji, font and colours). It keeps Character, the cursor type and the br, newline and
        /// escape flags, so an object can be cleared without changing what it represents.
        /// </summary>
        internal void ClearTextFormatting()
        {
            IsBold = false;
            IsItalic = false;
            IsMathSource = false;
            IsUnderline = false;
            IsStrikeThrough = false;
            IsHighlight = false;
            InlineCodeTag = null;
            IsSuperscript = false;
            IsSubscript = false;
            IsHorizontalRule = false;
            IsPageBreak = false;
            IsCodeRegionBorder = false;
            LinkAddress = null;
            ImageInfo = null;
            EmojiText = null;
            CustomFontFamily = null;
            CustomFontSize = null;
            CustomTextColor = SKColor.Empty;
            CustomTextBackgroundColor = SKColor.Empty;
        }
        /// <summary>
        /// Copies exactly the members that ClearTextFormatting resets, so Character, cursor type
        /// and the br, newline and escape flags of the target are preserved. Strings are shared by
        /// reference and ImageInfo is copied as a value.
        /// </summary>
        internal void SetTextFormatFromFormattedObject(FormattedObject srcFormattedObject)
        {
            IsBold = srcFormattedObject.IsBold;
            IsItalic = srcFormattedObject.IsItalic;
            IsMathSource = srcFormattedObject.IsMathSource;
            IsUnderline = srcFormattedObject.IsUnderline;
            IsStrikeThrough = srcFormattedObject.IsStrikeThrough;
            IsHighlight = srcFormattedObject.IsHighlight;
            InlineCodeTag = srcFormattedObject.InlineCodeTag;
            IsSuperscript = srcFormattedObject.IsSuperscript;
            IsSubscript = srcFormattedObject.IsSubscript;
            IsHorizontalRule = srcFormattedObject.IsHorizontalRule;
            IsPageBreak = srcFormattedObject.IsPageBreak;
            IsCodeRegionBorder = srcFormattedObject.IsCodeRegionBorder;
            LinkAddress = srcFormattedObject.LinkAddress;
            ImageInfo = srcFormattedObject.ImageInfo;
            EmojiText = srcFormattedObject.EmojiText;
            CustomFontFamily = srcFormattedObject.CustomFontFamily;
            CustomFontSize = srcFormattedObject.CustomFontSize;
            CustomTextColor = srcFormattedObject.CustomTextColor;
            CustomTextBackgroundColor = srcFormattedObject.CustomTextBackgroundColor;
        }
        /// <summary>
        /// Link, image and emoji are compared only by presence, not by address, image data or emoji
        /// text. For example, two objects linking to different addresses but otherwise alike return
        /// true. Strings use value equality, and colours are compared channel by channel.
        /// </summary>
        internal bool IsFormattingEqual(FormattedObject srcFormattedObject)
        {
            return (IsBold == srcFormattedObject.IsBold
                && IsItalic == srcFormattedObject.IsItalic
                && IsMathSource == srcFormattedObject.IsMathSource
                && IsUnderline == srcFormattedObject.IsUnderline
                && IsStrikeThrough == srcFormattedObject.IsStrikeThrough
                && IsHighlight == srcFormattedObject.IsHighlight
                && InlineCodeTag == srcFormattedObject.InlineCodeTag
                && IsSuperscript == srcFormattedObject.IsSuperscript
                && IsSubscript == srcFormattedObject.IsSubscript
                && CustomFontFamily == srcFormattedObject.CustomFontFamily
                && CustomFontSize == srcFormattedObject.CustomFontSize
                && IsHorizontalRule == srcFormattedObject.IsHorizontalRule
                && IsPageBreak == srcFormattedObject.IsPageBreak
                && IsCodeRegionBorder == srcFormattedObject.IsCodeRegionBorder
                && IsLink == srcFormattedObject.IsLink
                && IsImage == srcFormattedObject.IsImage
                && IsEmoji == srcFormattedObject.IsEmoji
                && CustomTextColor == srcFormattedObject.CustomTextColor
                && CustomTextBackgroundColor == srcFormattedObject.CustomTextBackgroundColor);
        }
    }

    /// <summary>
    /// A class that defines the formatting of a FormattedTextLine instance.
    /// </summary>
    [Serializable]
    public class LineFormat
    {
        /// <summary>
        /// Lines start with Unknown heading and default justification until a caller sets them.
        /// </summary>
        [JsonProperty(nameof(LineHeading))]
        public LineHeading LineHeading = LineHeading.Unknown;
        [JsonProperty(nameof(LineJustification))]
        public Justification LineJustification = Justification.Default;
        [JsonProperty(nameof(LineTabCount))]
        public int LineTabCount = 0;
        [JsonProperty(nameof(LineBlockQuoteLevel))]
        public int LineBlockQuoteLevel = 0;
        /// <summary>
        /// Any value above 0 makes the line a numbered list (IsNumberedList); 0 and negative values
        /// do not.
        /// </summary>
        [JsonProperty(nameof(NumberedListValue))]
        internal int NumberedListValue = 0;
        [JsonProperty(nameof(LineIsBulletedList))]
        public bool LineIsBulletedList = false;
        [JsonProperty(nameof(LineIsCodeBlock))]
        public bool LineIsCodeBlock = false;
        [JsonProperty(nameof(LineIsCodeWithSpacesPrefix))]
        public bool LineIsCodeWithSpacesPrefix = false;
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        [JsonProperty(nameof(CodeBlockLanguage))]
        public string CodeBlockLanguage = "";
        [JsonProperty(nameof(CheckboxType))]
        public LineCheckboxType CheckboxType = LineCheckboxType.NotACheckbox;
        [JsonProperty(nameof(IsTableLine))]
        public bool IsTableLine = false;
        public bool IsNumberedList { get { return NumberedListValue > 0; } }
        public bool IsCheckbox { get { return CheckboxType != LineCheckboxType.NotACheckbox; } }
        internal LineFormat() { }
        /// <summary>
        /// Copies all eleven stored fields. Each is an enum, int, bool or immutable string, so
        /// later changes to the copy do not affect src.
        /// </summary>
        internal LineFormat(LineFormat src)
        {
            LineHeading = src.LineHeading;
            LineJustification = src.LineJustification;
            CheckboxType = src.CheckboxType;
            LineTabCount = src.LineTabCount;
            LineBlockQuoteLevel = src.LineBlockQuoteLevel;
            NumberedListValue = src.NumberedListValue;
            LineIsBulletedList = src.LineIsBulletedList;
            LineIsCodeBlock = src.LineIsCodeBlock;
            LineIsCodeWithSpacesPrefix = src.LineIsCodeWithSpacesPrefix;
            CodeBlockLanguage = src.CodeBlockLanguage;
            IsTableLine = src.IsTableLine;
        }
    }

    /// <summary>
    /// A class that stores a single line of text, with a list of FormattedObjects, which are individual characters.
    /// {Note that the list includes individual space FormattedObjects.}
    /// </summary>
    [Serializable]
    public class FormattedTextLine
    {
        /// <summary>
        /// Holds the line's objects in display order, spaces and cursor markers included.
        /// </summary>
        [JsonProperty(nameof(FormattedObjects))]
        internal List<FormattedObject> FormattedObjects;
        [JsonProperty(nameof(LineFormat))]
        internal LineFormat LineFormat;
        [JsonProperty(nameof(LogicalLineNumber))]
        internal int LogicalLineNumber;
        /// <summary>
        /// False for a null list; otherwise true as soon as any object is a cursor.
        /// </summary>
        internal bool LineContainsCursor
        {
            get
            {
                if (FormattedObjects == null) return false;
                return FormattedObjects.Any(fo => fo.IsCursor);
            }
        }
        /// <summary>
        /// True for a null or empty list, or when every object is a cursor. For example, [cursor]
        /// gives true and [cursor, 'a'] gives false.
        /// </summary>
        internal bool LineIsEmptyExcludingCursors
        {
            get
            {
                if (FormattedObjects == null) return true;
                return !FormattedObjects.Any(fo => !fo.IsCursor);
            }
        }
        private FormattedTextLine() { }
        /// <summary>
        /// The LineFormat is stored by reference, not copied. Lines built from the same instance
        /// share it, so changing one changes them all; use the LineFormat copy constructor to keep
        /// them separate.
        /// </summary>
        internal FormattedTextLine(LineFormat lineFormat, int logicalLineNumber)
        {
            LineFormat = lineFormat;
            LogicalLineNumber = logicalLineNumber;
            FormattedObjects = [];
        }
        internal void AddFormattedObject(FormattedObject formattedObject)
        {
            // The constructor initialises the list, so these mutators work directly on it.
            FormattedObjects.Add(formattedObject);
        }
        internal void AddFormattedObjects(List<FormattedObject> sequenceObjects)
        {
            FormattedObjects.AddRange(sequenceObjects);
        }
        internal void DeleteFormattedObjects(int startIndex, int count)
        {
            // List.RemoveRange throws if startIndex or count is negative, or if the range runs
            // past the end of the list.
            FormattedObjects.RemoveRange(startIndex, count);
        }
        internal void InsertFormattedObjects(int indexToInsert, List<FormattedObject> objectsToInsert)
        {
            // An indexToInsert equal to the current count appends the objects at the end.
            FormattedObjects.InsertRange(indexToInsert, objectsToInsert);
        }
        /// <summary>
        /// Gets the plain text for the line.
        /// </summary>
        internal string GetPlainText(bool insertPlaceholdersForNullCharacters, bool replaceCodeWithPlaceholders)
        {
            // Walks the objects in order. An object with a character appends either that
            // character, or, when replaceCodeWithPlaceholders is set and it is math source or
            // inline code, the disabled-markdown placeholder. An object with a null character adds
            // the fixed placeholder character only when insertPlaceholdersForNullCharacters is
            // set. For example, 'a', null, 'b' yields "ab" without that flag and three characters
            // with it.
            StringBuilder sb = new();
            foreach (FormattedObject fo in FormattedObjects)
            {
                if (fo.Character != null)
                {
                    if (replaceCodeWithPlaceholders && (fo.IsMathSource || fo.IsInlineCode))
                    {
                        sb.Append(MarkdownParseUtilities.DisabledMarkdownCharacterPlaceholder);
                    }
                    else
                    {
                        sb.Append(fo.Character);
                    }
                }
                else if (insertPlaceholdersForNullCharacters)
                {
                    // With this flag set, no object is skipped, so every entry in FormattedObjects
                    // contributes to the output string.
                    sb.Append('\uF409');
                }
            }
            return sb.ToString();
        }
    }
}
