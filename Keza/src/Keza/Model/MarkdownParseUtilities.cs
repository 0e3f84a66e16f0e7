using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Keza.View;
using WelreLio.SkiaCommon;

namespace Keza.Model
{
    /// <summary>
    /// Line-level rules of the notes markdown: paragraph prefixes (quote "> ", justification tag,
    /// tabs, heading/list markers), table rows ("|a|b|" with an optional ending :(key="value"):
    /// attributes tag), code fences, images, and the inline format markers.
    /// </summary>
    public static class MarkdownParseUtilities
    {
        public const string BrTag = "<br>";
        /// <summary>A newline inside a table cell, which must stay on the row's one line.</summary>
        public const string NewlineTag = "<br/>";
        /// <summary>A newline inside math source (a LaTeX line break).</summary>
        public const string MathSourceNewlineTag = @"\\";
        public const string MathTag = "$$";
        /// <summary>Stands for one character of inline code or math source in plain text.</summary>
        public const char DisabledMarkdownCharacterPlaceholder = (char)(CommandTextHelper.SpecialCharacterStart + (uint)CommandCharacters.DisableMarkdownToggle);

        public static readonly Regex NewlineTagRx = new Regex("(" + Regex.Escape(NewlineTag) + ")", RegexOptions.Compiled);
        public static readonly Regex PipeRx = new Regex(@"(?<!\\)(\|)", RegexOptions.Compiled);
        public static readonly Regex MathRx = new Regex(@"\$\$(.+?)\$\$", RegexOptions.Compiled);
        public static readonly Regex BrainLinkRx = new Regex(@"\[\[(.+?)\]\]", RegexOptions.Compiled);
        public static readonly Regex AttributesRx = new Regex(@":\((?:\s*\w+=""[^""]*"")*\s*\):\s*$", RegexOptions.Compiled);

        public static readonly FormatTagInfo boldFormatTagInfo = new FormatTagInfo(false, "**", ToggleFormatFlagType.Bold);
        public static readonly FormatTagInfo italicFormatTagInfo = new FormatTagInfo(false, "*", ToggleFormatFlagType.Italic);
        public static readonly FormatTagInfo tempItalicFormatTagInfo = new FormatTagInfo(true, ((char)(CommandTextHelper.SpecialCharacterStart + (uint)CommandCharacters.TempItalicTag)).ToString(), ToggleFormatFlagType.Italic);
        public static readonly FormatTagInfo underlineFormatTagInfo = new FormatTagInfo(false, "<u>", "</u>", ToggleFormatFlagType.Underline, allowWhitespaceNextToMarkersAtEnds: true);
        public static readonly FormatTagInfo strikeFormatTagInfo = new FormatTagInfo(false, "~~", ToggleFormatFlagType.Strike);
        public static readonly FormatTagInfo highlightFormatTagInfo = new FormatTagInfo(false, "==", ToggleFormatFlagType.Highlight);
        public static readonly FormatTagInfo superFormatTagInfo = new FormatTagInfo(false, "^", ToggleFormatFlagType.Superscript);
        public static readonly FormatTagInfo subFormatTagInfo = new FormatTagInfo(false, "~", ToggleFormatFlagType.Subscript);

        static readonly (Justification justification, string tag)[] justificationTags =
        {
            (Justification.Justify, "<=>"), (Justification.Center, ">=<"), (Justification.Right, "=>"), (Justification.Left, "<="),
        };

        /// <summary>The prefix for a justification; Default and Unknown have none.</summary>
        public static string GetJustificationTag(Justification justification)
        {
            foreach (var (j, tag) in justificationTags)
                if (j == justification)
                    return tag;
            return "";
        }

        /// <summary>Reads a leading justification tag. For example "=&gt;abc" gives Right and "abc".</summary>
        public static Justification GetJustification(this string text, out string textWithoutJustification)
        {
            text ??= "";
            foreach (var (j, tag) in justificationTags)
            {
                if (text.StartsWith(tag, StringComparison.Ordinal))
                {
                    textWithoutJustification = text.Substring(tag.Length);
                    return j;
                }
            }
            textWithoutJustification = text;
            return Justification.Default;
        }

        /// <summary>Counts leading "> " quote markers; rest is the text after them.</summary>
        public static int GetBlockquoteLevel(string text, out string rest)
        {
            int level = 0;
            int i = 0;
            while (i < text.Length && text[i] == '>')
            {
                level++;
                i++;
                if (i < text.Length && text[i] == ' ')
                    i++;
            }
            rest = text.Substring(i);
            return level;
        }

        /// <summary>Leading tabs, each also written as four spaces (KezaViewConstants.SpacesForTabs).</summary>
        public static int GetTabCount(string text)
        {
            int count = 0, i = 0;
            while (i < text.Length)
            {
                if (text[i] == '\t') { count++; i++; }
                else if (string.CompareOrdinal(text, i, KezaViewConstants.SpacesForTabs, 0, KezaViewConstants.SpacesForTabs.Length) == 0) { count++; i += KezaViewConstants.SpacesForTabs.Length; }
                else break;
            }
            return count;
        }

        static int GetTabPrefixLength(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '\t') i++;
                else if (string.CompareOrdinal(text, i, KezaViewConstants.SpacesForTabs, 0, KezaViewConstants.SpacesForTabs.Length) == 0) i += KezaViewConstants.SpacesForTabs.Length;
                else break;
            }
            return i;
        }

        /// <summary>Number of leading '#' of a heading ("## a" gives 2); 0 when not a heading.</summary>
        public static int GetHeadingLevel(string text)
        {
            int i = 0;
            while (i < text.Length && text[i] == '#') i++;
            if (i == 0 || i > 6 || (i < text.Length && text[i] != ' ')) return 0;
            return i;
        }

        /// <summary>The number of an ordered list line ("12. a" gives 12); 0 when not one.</summary>
        public static int GetOrderedListNumber(string text)
        {
            return IsOrderedList(text, out _, out int number, out _, out _) ? number : 0;
        }

        /// <summary>
        /// "12. item": number is 12, indexAfterPeriod the index after "12." and bulletString "12.";
        /// prefixLength also counts the space after the period.
        /// </summary>
        public static bool IsOrderedList(string text, out int prefixLength, out int number, out int indexAfterPeriod, out string bulletString)
        {
            prefixLength = number = indexAfterPeriod = 0;
            bulletString = "";
            int i = 0;
            while (i < text.Length && char.IsDigit(text[i])) i++;
            if (i == 0 || i > 9 || i >= text.Length || text[i] != '.' || (i + 1 < text.Length && text[i + 1] != ' '))
                return false;
            number = int.Parse(text.Substring(0, i));
            indexAfterPeriod = i + 1;
            bulletString = text.Substring(0, i + 1);
            prefixLength = i + 1 < text.Length ? i + 2 : i + 1;
            return true;
        }

        public static bool IsCode(string text) => text != null && text.StartsWith("    ", StringComparison.Ordinal) && text.Trim().Length > 0 && !IsCodeRegionBorder(text);

        public static bool IsCodeRegionBorder(string text) => text != null && text.TrimStart().StartsWith("```", StringComparison.Ordinal);

        /// <summary>Three or more of one of '-', '*', '_' and nothing else ("---", "***").</summary>
        public static bool IsHorizontalRule(this string text)
        {
            var t = text?.Trim();
            if (string.IsNullOrEmpty(t) || t.Length < 3) return false;
            char c = t[0];
            return (c == '-' || c == '*' || c == '_') && t.All(x => x == c);
        }

        /// <summary>A page break is a rule of ten or more dashes ("----------").</summary>
        public static bool IsPageBreak(string text)
        {
            var t = text?.Trim();
            return t != null && t.Length >= 10 && t.All(x => x == '-');
        }

        /// <summary>
        /// Splits a paragraph into quote, justification, tabs and its type marker. currentIndex is
        /// the offset after the quote, justification and tab prefix.
        /// </summary>
        public static ParagraphType GetParagraphType(string text, bool isTable, out Justification justification, out int blockQuoteLevel, out int currentIndex, out int tabCount, Func<ParagraphType, Justification> getDefaultJustification = null)
        {
            text ??= "";
            blockQuoteLevel = GetBlockquoteLevel(text, out string rest);
            currentIndex = text.Length - rest.Length;
            justification = GetJustification(rest, out string afterJustification);
            currentIndex += rest.Length - afterJustification.Length;
            ParagraphType type;
            if (isTable)
            {
                tabCount = 0;
                type = ParagraphType.Table;
            }
            else
            {
                tabCount = GetTabCount(afterJustification);
                int tabLength = GetTabPrefixLength(afterJustification);
                string body = afterJustification.Substring(tabLength);
                if (blockQuoteLevel == 0 && justification == Justification.Default && IsCode(text))
                {
                    tabCount = 0;
                    type = ParagraphType.Code;
                }
                else
                {
                    currentIndex += tabLength;
                    type = GetParagraphTypeOfBody(body);
                }
            }
            if (justification == Justification.Default && getDefaultJustification != null)
                justification = getDefaultJustification(type);
            return type;
        }

        static ParagraphType GetParagraphTypeOfBody(string body)
        {
            if (IsHorizontalRule(body)) return ParagraphType.HR;
            int heading = GetHeadingLevel(body);
            if (heading > 0) return ParagraphType.H1 + (heading - 1);
            // The notes' own list markers, as FormattedTextLineHelper writes them: "* " bullet,
            // "- " open to-do, "+ " done to-do.
            if (body.StartsWith("* ")) return ParagraphType.BulletUnordered;
            if (body.StartsWith("- ")) return ParagraphType.BulletTodo;
            if (body.StartsWith("+ ")) return ParagraphType.BulletDone;
            if (IsOrderedList(body, out _, out _, out _, out _)) return ParagraphType.BulletOrdered;
            return ParagraphType.Normal;
        }

        /// <summary>Length of the list or heading marker at the start of body ("- [ ] " is 6, "## " is 3).</summary>
        static int GetTypeMarkerLength(string body, ParagraphType type)
        {
            switch (type)
            {
                case ParagraphType.BulletTodo:
                case ParagraphType.BulletDone:
                case ParagraphType.BulletUnordered:
                    return 2;
                case ParagraphType.BulletOrdered:
                    IsOrderedList(body, out int prefixLength, out _, out _, out _);
                    return prefixLength;
                default:
                    int heading = GetHeadingLevel(body);
                    return heading > 0 ? Math.Min(heading + 1, body.Length) : 0;
            }
        }

        /// <summary>Length of quote, justification and tab prefixes plus the list or heading marker.</summary>
        public static int GetAllPrefixesLength(string text, out ParagraphType paragraphType)
        {
            paragraphType = GetParagraphType(text, false, out _, out _, out int currentIndex, out _);
            if (paragraphType == ParagraphType.Code)
                return 0;
            return currentIndex + GetTypeMarkerLength(text.Substring(currentIndex), paragraphType);
        }

        public static int GetParagraphPrefixLength(string text) => GetAllPrefixesLength(text, out _);

        /// <summary>Characters of a list or heading marker that hang in the left margin.</summary>
        public static int GetLeadingMarginCharacters(string text)
        {
            var type = GetParagraphTypeOfBody(text);
            return type == ParagraphType.HR ? 0 : GetTypeMarkerLength(text, type);
        }

        /// <summary>Indents in lines' heights: quote and tab levels, and hanging space for bullets.</summary>
        public static void GetIndents(ParagraphType type, int tabCount, int listLevel, bool isTable, out float leftFirstLineIndent, out float leftOtherLinesIndent, out float rightIndent)
        {
            rightIndent = 0;
            leftFirstLineIndent = leftOtherLinesIndent = isTable ? 0 : (tabCount * KezaViewConstants.TabSize + listLevel * KezaViewConstants.BlockquoteIndentSize);
            switch (type)
            {
                case ParagraphType.BulletOrdered:
                    leftFirstLineIndent += KezaViewConstants.BulletOrderedFirstLineIndentSize;
                    leftOtherLinesIndent += KezaViewConstants.BulletOrderedOtherLineIndentSize;
                    break;
                case ParagraphType.BulletUnordered:
                case ParagraphType.BulletTodo:
                case ParagraphType.BulletDone:
                case ParagraphType.BulletTodoOrDone:
                    leftFirstLineIndent += KezaViewConstants.BulletFirstLineIndentSize;
                    leftOtherLinesIndent += KezaViewConstants.BulletOtherLineIndentSize;
                    break;
            }
        }

        /// <summary>Indexes of the unescaped pipes of a table row, outside inline code.</summary>
        public static int[] GetColumnIndexesFromTableLine(string line, bool includeAttributes)
        {
            var result = new List<int>();
            if (line == null) return result.ToArray();
            int end = line.Length;
            if (!includeAttributes)
            {
                GetAttributesString(line, out int attributesIndex, out _);
                if (attributesIndex >= 0) end = attributesIndex;
            }
            bool inCode = false;
            for (int i = 0; i < end; i++)
            {
                char c = line[i];
                if (c == '\\') { i++; continue; }
                if (c == '`') inCode = !inCode;
                else if (c == '|' && !inCode) result.Add(i);
            }
            return result.ToArray();
        }

        /// <summary>"|a|b|" gives "", "a", "b", "" (the text outside the outer pipes comes first and last).</summary>
        public static string[] GetColumnsFromTableLine(string line, bool includeAttributes = false)
        {
            var indexes = GetColumnIndexesFromTableLine(line, includeAttributes);
            int end = line.Length;
            if (!includeAttributes)
            {
                GetAttributesString(line, out int attributesIndex, out _);
                if (attributesIndex >= 0) end = attributesIndex;
            }
            var columns = new List<string>();
            int start = 0;
            foreach (var index in indexes)
            {
                columns.Add(line.Substring(start, index - start));
                start = index + 1;
            }
            columns.Add(line.Substring(start, end - start));
            return columns.ToArray();
        }

        /// <summary>The cell holding offset: 0 is the first cell after the first pipe; -1 before it.</summary>
        public static int GetColumnNumber(IList<int> columnIndexes, int offset)
        {
            for (int i = 0; i < columnIndexes.Count; i++)
            {
                if (offset <= columnIndexes[i])
                    return i - 1;
            }
            return columnIndexes.Count - 1;
        }

        /// <summary>
        /// A table row starts with a pipe (after any justification tag) and has two pipes or more.
        /// columnCount counts the pieces between and around the pipes, as TableInfo.Columns does:
        /// "|a|b|" has 4 (the empty bookends included).
        /// </summary>
        public static bool IsPartOfTable(string line, out int columnCount)
        {
            columnCount = 0;
            if (line == null) return false;
            GetJustification(line.TrimStart(), out string rest);
            if (!rest.StartsWith("|")) return false;
            var indexes = GetColumnIndexesFromTableLine(line, false);
            if (indexes.Length < 2) return false;
            columnCount = indexes.Length + 1;
            return true;
        }

        /// <summary>The ending :(...): attributes tag of a line; index is where it starts (-1 if none).</summary>
        public static string GetAttributesString(string line, out int index, out int length)
        {
            var match = line == null ? Match.Empty : AttributesRx.Match(line);
            if (!match.Success)
            {
                index = -1;
                length = 0;
                return "";
            }
            index = match.Index;
            length = match.Length;
            return match.Value.TrimEnd();
        }

        public static AttributesTag GetEndingAttributesTag(string line, out int index, out int length)
        {
            var text = GetAttributesString(line, out index, out length);
            return index < 0 ? null : AttributesTag.Parse(text);
        }

        public static string ReplaceNewlineTags(string text, string replacement = "\n")
        {
            return text?.Replace(NewlineTag, replacement ?? "\n");
        }

        public static string ReplaceNewlineTagsWhenNotInsideOfATableLine(string text)
        {
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (!IsPartOfTable(lines[i], out _))
                    lines[i] = ReplaceNewlineTags(lines[i]);
            }
            return string.Join("\n", lines);
        }

        const string escapedCharacters = "\\`*_[]~^|$=";

        public static bool IsCharacterThatShouldBeEscapedAlwaysInFTL(char c) => c == '\\' || c == '`';

        /// <summary>
        /// Puts a backslash before each markdown character of plain text. When writing a line of
        /// its own, '#', '>' and '!' are escaped too.
        /// </summary>
        public static string EscapeMarkdownCharacters(this string text, bool writing = true)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                if (escapedCharacters.IndexOf(c) >= 0 || (writing && (c == '#' || c == '>' || c == '!')))
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds where each format turns on and off in one line of notes markdown. Positions are
        /// counted in previousTextInParagraph, one separator, then text, so index 0 of text is
        /// previousTextInParagraph.Length + 1. Markers (prefixes, format tags, link brackets and
        /// escapes) are flagged System, so they can be hidden; inline code, math source, links,
        /// brain links, images and line breaks get their own flags.
        /// </summary>
        public static List<ToggleFormatFlag> FindToggleFormatFlags(string text, string previousTextInParagraph, string nextTextInParagraph, ParagraphType paragraphType,
            int listLevel, int headingLevel, List<FormatTagInfo> formatTagInfos, bool isMarkdown, bool isCursorVisible, int mathEditingCursorIndex)
        {
            var flags = new List<ToggleFormatFlag>();
            if (!isMarkdown || string.IsNullOrEmpty(text))
                return flags;
            int b = (previousTextInParagraph ?? "").Length + 1;
            void Span(ToggleFormatFlagType type, int start, int end, string linkText = null, string resourceText = null)
            {
                if (end <= start) return;
                flags.Add(new ToggleFormatFlag(type, b + start, true, linkText, resourceText));
                flags.Add(new ToggleFormatFlag(type, b + end, false, linkText, resourceText));
            }

            if (paragraphType == ParagraphType.Code || IsCodeRegionBorder(text))
            {
                if (IsCodeRegionBorder(text)) Span(ToggleFormatFlagType.System, 0, text.Length);
                Span(ToggleFormatFlagType.Code, 0, text.Length);
                return flags;
            }
            if (paragraphType == ParagraphType.HR || IsHorizontalRule(text))
            {
                Span(ToggleFormatFlagType.System, 0, text.Length);
                Span(ToggleFormatFlagType.HorizontalRule, 0, text.Length);
                return flags;
            }

            var lineType = ParagraphType.Table;
            int i = paragraphType == ParagraphType.Table ? 0 : GetAllPrefixesLength(text, out lineType);
            // A list marker is drawn as its symbol (bullet, open or checked box) or number, and
            // the space after a symbol stays plain text; the rest of the prefix is system text.
            if (i >= 2 && (lineType == ParagraphType.BulletUnordered || lineType == ParagraphType.BulletTodo || lineType == ParagraphType.BulletDone))
            {
                Span(ToggleFormatFlagType.System, 0, i - 2);
                Span(ToggleFormatFlagType.Symbols, i - 2, i - 1);
            }
            else if (lineType == ParagraphType.BulletOrdered)
            {
                GetParagraphType(text, false, out _, out _, out int markerStart, out _);
                Span(ToggleFormatFlagType.System, 0, markerStart);
                Span(ToggleFormatFlagType.NumberedListText, markerStart, i);
            }
            else
                Span(ToggleFormatFlagType.System, 0, i);
            if (headingLevel > 0)
                Span(ToggleFormatFlagType.Heading, 0, text.Length);
            int end = text.Length;
            GetAttributesString(text, out int attributesIndex, out _);
            if (attributesIndex >= 0)
            {
                Span(ToggleFormatFlagType.Attributes, attributesIndex, text.Length);
                Span(ToggleFormatFlagType.System, attributesIndex, text.Length);
                end = attributesIndex;
            }

            var tags = (formatTagInfos ?? new List<FormatTagInfo>()).OrderByDescending(f => f.textMarker.Length).ToList();
            var open = new Dictionary<FormatTagInfo, bool>();
            while (i < end)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < end)
                {
                    Span(ToggleFormatFlagType.System, i, i + 1);
                    i += 2;
                    continue;
                }
                if (c == '`')
                {
                    int close = text.IndexOf('`', i + 1);
                    if (close > i && close < end)
                    {
                        Span(ToggleFormatFlagType.System, i, i + 1);
                        Span(ToggleFormatFlagType.Code, i + 1, close);
                        Span(ToggleFormatFlagType.System, close, close + 1);
                        i = close + 1;
                        continue;
                    }
                }
                if (string.CompareOrdinal(text, i, MathTag, 0, MathTag.Length) == 0)
                {
                    int close = text.IndexOf(MathTag, i + MathTag.Length, StringComparison.Ordinal);
                    if (close > i && close < end)
                    {
                        bool editing = mathEditingCursorIndex >= i && mathEditingCursorIndex <= close + MathTag.Length;
                        Span(ToggleFormatFlagType.System, i, i + MathTag.Length);
                        var expression = text.Substring(i + MathTag.Length, close - i - MathTag.Length);
                        if (editing)
                            Span(ToggleFormatFlagType.MathSource, i + MathTag.Length, close);
                        else
                            Span(ToggleFormatFlagType.MathImage, i + MathTag.Length, close, null, new MathExpressionInfo { Expression = expression }.Address);
                        Span(ToggleFormatFlagType.System, close, close + MathTag.Length);
                        i = close + MathTag.Length;
                        continue;
                    }
                }
                if (string.CompareOrdinal(text, i, BrTag, 0, BrTag.Length) == 0)
                {
                    Span(ToggleFormatFlagType.BrTag, i, i + BrTag.Length);
                    i += BrTag.Length;
                    continue;
                }
                if (c == '[' && i + 1 < end && text[i + 1] == '[')
                {
                    int close = text.IndexOf("]]", i + 2, StringComparison.Ordinal);
                    if (close > i && close < end)
                    {
                        Span(ToggleFormatFlagType.System, i, i + 2);
                        Span(ToggleFormatFlagType.BrainLink, i + 2, close, text.Substring(i + 2, close - i - 2));
                        Span(ToggleFormatFlagType.System, close, close + 2);
                        i = close + 2;
                        continue;
                    }
                }
                if ((c == '!' && i + 1 < end && text[i + 1] == '[') || c == '[')
                {
                    var match = ImageTagLocator.Matches(text.Substring(i)).FirstOrDefault();
                    bool isImage = c == '!';
                    if (!isImage)
                        match = LinkTagLocator.Matches(text.Substring(i)).FirstOrDefault();
                    if (match != null && match.Index == 0 && i + match.Length <= end)
                    {
                        var label = match.Groups[1];
                        var address = match.Groups[2];
                        if (isImage)
                        {
                            Span(ToggleFormatFlagType.System, i, i + match.Length);
                            Span(ToggleFormatFlagType.Image, i, i + match.Length, label.Value, address.Value);
                        }
                        else
                        {
                            Span(ToggleFormatFlagType.System, i, i + label.Index);
                            Span(ToggleFormatFlagType.LinkText, i + label.Index, i + label.Index + label.Length, label.Value, address.Value);
                            Span(ToggleFormatFlagType.Link, i + label.Index + label.Length, i + match.Length, label.Value, address.Value);
                            Span(ToggleFormatFlagType.System, i + label.Index + label.Length, i + match.Length);
                        }
                        i += match.Length;
                        continue;
                    }
                }
                FormatTagInfo found = null;
                bool closing = false;
                foreach (var tag in tags)
                {
                    open.TryGetValue(tag, out bool isOpen);
                    var marker = isOpen ? tag.textMarkerEnd : tag.textMarker;
                    if (string.CompareOrdinal(text, i, marker, 0, marker.Length) != 0)
                        continue;
                    if (!isOpen)
                    {
                        // A marker opens only when its end follows later on the line, and (unless
                        // allowed) not before whitespace.
                        int after = i + marker.Length;
                        bool closes = tag.endingIsOptional || text.IndexOf(tag.textMarkerEnd, after, StringComparison.Ordinal) > after;
                        if (!closes || (!tag.allowWhitespaceNextToMarker && (after >= end || char.IsWhiteSpace(text[after]))))
                            continue;
                    }
                    found = tag;
                    closing = isOpen;
                    break;
                }
                if (found != null)
                {
                    var marker = closing ? found.textMarkerEnd : found.textMarker;
                    flags.Add(new ToggleFormatFlag(ToggleFormatFlagType.System, b + i, true));
                    flags.Add(new ToggleFormatFlag(ToggleFormatFlagType.System, b + i + marker.Length, false));
                    flags.Add(new ToggleFormatFlag(found.toggleFormatFlagType, b + (closing ? i : i + marker.Length), !closing));
                    open[found] = !closing;
                    i += marker.Length;
                    continue;
                }
                i++;
            }
            foreach (var pair in open.Where(p => p.Value))
                flags.Add(new ToggleFormatFlag(pair.Key.toggleFormatFlagType, b + end, false));
            flags.Sort();
            return flags;
        }

        /// <summary>Calls found with each markdown link "[name](address)" (groups 1 and 2), images left out.</summary>
        public static void FindTaggedLinks(string text, Action<TagLocator.TagMatch> found)
        {
            foreach (var match in LinkTagLocator.Matches(text))
                found(match);
        }

        /// <summary>True when text is one image tag "![alt](address)" and nothing else.</summary>
        public static bool IsMarkdownImage(string text, out string address)
        {
            var matches = ImageTagLocator.Matches(text?.Trim());
            if (matches.Count == 1 && matches[0].Length == text.Trim().Length)
            {
                address = matches[0].Groups[2].Value;
                return true;
            }
            address = null;
            return false;
        }

        /// <summary>Calls found with the index of each image tag and its address.</summary>
        public static void FindImageAddresses(string text, Action<int, string> found)
        {
            foreach (var match in ImageTagLocator.Matches(text))
                found(match.Groups[2].Index, match.Groups[2].Value);
        }

        /// <summary>Calls found with the index of each image tag and the whole tag.</summary>
        public static void FindImages(string text, Action<int, string> found)
        {
            foreach (var match in ImageTagLocator.Matches(text))
                found(match.Index, match.Value);
        }

        /// <summary>Where an image address sits in the notes: Index/Length cover the address only.</summary>
        public class ImageTagInfo
        {
            public int Index;
            public int Length;
            public string Url;
            public string UrlType;
            public string MimeType;
            public byte[] Bytes;
        }

        static readonly Regex dataUrlRx = new Regex(@"^data:([\w/+.-]+);base64,([A-Za-z0-9+/=\s]+)$", RegexOptions.Compiled);

        /// <summary>Image tags whose address is a base64 data URL.</summary>
        public static List<ImageTagInfo> FindImageDataTags(string notes)
        {
            var result = new List<ImageTagInfo>();
            foreach (var match in ImageTagLocator.Matches(notes))
            {
                var address = match.Groups[2];
                var m = dataUrlRx.Match(address.Value);
                if (!m.Success) continue;
                try
                {
                    result.Add(new ImageTagInfo { Index = address.Index, Length = address.Length, Url = address.Value, UrlType = "data", MimeType = m.Groups[1].Value, Bytes = Convert.FromBase64String(m.Groups[2].Value) });
                }
                catch (FormatException)
                {
                }
            }
            return result;
        }

        /// <summary>Image tags whose address is an external file, http or https URL.</summary>
        public static List<ImageTagInfo> FindAllImageTags(string notes)
        {
            var result = new List<ImageTagInfo>();
            foreach (var match in ImageTagLocator.Matches(notes))
            {
                var address = match.Groups[2];
                int colon = address.Value.IndexOf("://", StringComparison.Ordinal);
                if (colon <= 0) continue;
                var urlType = address.Value.Substring(0, colon).ToLowerInvariant();
                if (urlType != "file" && urlType != "http" && urlType != "https") continue;
                result.Add(new ImageTagInfo { Index = match.Index, Length = match.Length, Url = address.Value, UrlType = urlType });
            }
            return result;
        }

        /// <summary>Relative image addresses become paths under basePath.</summary>
        public static string ConvertLocalImagePathsToAbsolute(string markdown, string basePath)
        {
            if (string.IsNullOrEmpty(basePath)) return markdown;
            var matches = ImageTagLocator.Matches(markdown);
            return TagLocator.Replace(markdown, matches, match =>
            {
                var address = match.Groups[2].Value;
                if (address.Contains(':') || Path.IsPathRooted(address))
                    return match.Value;
                return $"![{match.Groups[1].Value}]({Path.Combine(basePath, address)})";
            });
        }
    }
}
