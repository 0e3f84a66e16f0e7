using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixlerio.Model;
using Ixlerio.View;
using Keza.View;
using Markdig;

namespace Keza.Model
{
    /// <summary>
    /// The editor's questions about the text (math, tables, hidden lines, placeholders, images)
    /// and the HTML export.
    /// </summary>
    public partial class Document
    {
        const string cursorPlaceholder = "[/cursor/]";
        const string cursorEndPlaceholder = "[/cursorEnd/]";

        static string CommandCharacter(CommandCharacters command) => ((char)(CommandTextHelper.SpecialCharacterStart + (uint)command)).ToString();

        /// <summary>Inserted where formatting is turned on with nothing selected, so typing lands inside the markers.</summary>
        public static readonly string FormattingPlaceholder = CommandCharacter(CommandCharacters.EmptySelectionPlaceholder);

        /// <summary>The inline format markers of this document.</summary>
        public List<FormatTagInfo> FormatTagInfos { get; } = new List<FormatTagInfo>
        {
            MarkdownParseUtilities.boldFormatTagInfo, MarkdownParseUtilities.italicFormatTagInfo, MarkdownParseUtilities.tempItalicFormatTagInfo,
            MarkdownParseUtilities.underlineFormatTagInfo, MarkdownParseUtilities.strikeFormatTagInfo, MarkdownParseUtilities.highlightFormatTagInfo,
            MarkdownParseUtilities.superFormatTagInfo, MarkdownParseUtilities.subFormatTagInfo,
        };

        /// <summary>The folder that relative image addresses are read from.</summary>
        public string BasePath { get; set; } = "";

        public string GetBasePath(TextPosition position) => BasePath;
        public string GetBasePath(Guid sectionId) => BasePath;

        public string GetLogicalLineAndTrimPlaceholder(int lineNumber) => lines[lineNumber].Replace(FormattingPlaceholder, "");

        public int GetLogicalLineLengthExcludingPlaceHolder(int lineNumber) => GetLogicalLineAndTrimPlaceholder(lineNumber).Length;

        public string RemoveCursorPlaceholders(string text) => text.Replace(cursorPlaceholder, "").Replace(cursorEndPlaceholder, "");

        /// <summary>Marks the selection in the text with [/cursor/] and [/cursorEnd/].</summary>
        public void InsertCursorPlaceholders(CursorState cursorState)
        {
            InsertText(cursorState.SelectionEnd, cursorEndPlaceholder, ActionSource.System, cursorState, out _, out _, true, false);
            InsertText(cursorState.SelectionStart, cursorPlaceholder, ActionSource.System, cursorState, out _, out _, true, false);
        }

        /// <summary>A line holding the HiddenLine command is not shown.</summary>
        public bool IsHidden(int lineNumber, bool includeCollapsed = false) => lineNumber >= 0 && lineNumber < lines.Count && lines[lineNumber].Contains(CommandCharacter(CommandCharacters.HiddenLine));

        public bool LogicalLineContainsBoundingCommand(int lineNumber)
        {
            var line = lines[lineNumber];
            return line.Contains(CommandCharacter(CommandCharacters.InBoundsSectionToggle)) || line.Contains(CommandCharacter(CommandCharacters.OutOfBoundsLine))
                || line.Contains(CommandCharacter(CommandCharacters.OutOfBoundsSelectableLine));
        }

        public bool IsOutOfBoundsRange(TextPosition start, TextPosition end, bool includeSelectable, bool b2) => IsOutOfBoundsRange(start, end);

        /// <summary>There are no links outside the editable text in a one-section document.</summary>
        public bool GetOutOfBoundsLinkAtPosition(TextPosition position, out TextRange range, out string url, DirectionPreference directionPreference, bool b = false)
        {
            range = null;
            url = null;
            return false;
        }

        public bool GetOutOfBoundsLinkAtCursor(CursorState cursorState, out string url) => GetOutOfBoundsLinkAtPosition(cursorState.SelectionStart, out _, out url, DirectionPreference.None);

        public bool IsReadOnlyPosition(TextPosition position, bool b1, bool b2) => IsReadOnly;

        public bool IsReadOnlyRange(TextPosition start, TextPosition end, bool b1, bool b2) => IsReadOnly;

        public bool PreventNewlines(TextPosition position) => IsSingleLine;

        /// <summary>Markdown is off in text documents and between DisableMarkdownToggle commands.</summary>
        public bool IsMarkdownEnabled(TextPosition position)
        {
            if (!IsMarkdown)
                return false;
            var toggle = CommandCharacter(CommandCharacters.DisableMarkdownToggle)[0];
            var line = lines[position.LogicalLineNumber];
            int toggles = line.Take(Math.Min(position.Offset, line.Length)).Count(c => c == toggle);
            return toggles % 2 == 0;
        }

        /// <summary>Whether position lies inside $$...$$ on its line; range spans the math including its markers.</summary>
        public bool IsInMathSource(TextPosition position, out TextRange range)
        {
            range = null;
            if (!IsMarkdown)
                return false;
            var line = lines[position.LogicalLineNumber];
            foreach (System.Text.RegularExpressions.Match match in MarkdownParseUtilities.MathRx.Matches(line))
            {
                if (position.Offset >= match.Index && position.Offset <= match.Index + match.Length)
                {
                    range = new TextRange(new TextPosition(position.LogicalLineNumber, match.Index), new TextPosition(position.LogicalLineNumber, match.Index + match.Length));
                    return true;
                }
            }
            return false;
        }

        public bool IsRangeInMathSource(TextPosition start, TextPosition end, out TextRange range)
        {
            return IsInMathSource(start, out range) && range.Contains(end);
        }

        /// <summary>Smart quotes close after a letter or digit.</summary>
        public bool IsRightOfNonQuotableCharacter(TextPosition position)
        {
            var line = lines[position.LogicalLineNumber];
            return position.Offset > 0 && position.Offset <= line.Length && char.IsLetterOrDigit(line[position.Offset - 1]);
        }

        /// <summary>No macros are defined, so no line is a macro and lines expand to themselves.</summary>
        public bool IsLineMacro(int lineNumber) => false;

        public string ExpandMacros(string line, int lineNumber) => line;

        public bool ShouldRecognizeTextInLine(int lineNumber) => !IsCode(lineNumber) && !IsHidden(lineNumber) && !IsOutOfBounds(lineNumber, false);

        /// <summary>Each logical line is its own paragraph, so the text before and after it in the paragraph is empty.</summary>
        public void GetParagraphFromLogicalLine(int lineNumber, out string line, out string previousTextInParagraph, out string nextTextInParagraph)
        {
            line = lines[lineNumber];
            previousTextInParagraph = "";
            nextTextInParagraph = "";
        }

        /// <summary>The paragraph type shared by the lines from start to end, or Unknown when they differ.</summary>
        public ParagraphType GetParagraphType(TextPosition start, TextPosition end, out Justification justification)
        {
            ParagraphType result = ParagraphType.Unknown;
            justification = Justification.Unknown;
            for (int i = start.LogicalLineNumber; i <= end.LogicalLineNumber; i++)
            {
                var lineJustification = Justification.Default;
                var type = IsCode(i) ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(lines[i], IsTable(i), out lineJustification, out _, out _, out _);
                if (i == start.LogicalLineNumber)
                {
                    result = type;
                    justification = lineJustification;
                }
                else if (type != result)
                    return ParagraphType.Unknown;
            }
            return result;
        }

        public void GetTableRegionsInRange(TextPosition start, TextPosition end, out List<int> tableLines)
        {
            tableLines = new List<int>();
            for (int i = start.LogicalLineNumber; i <= end.LogicalLineNumber; i++)
                if (IsTable(i))
                    tableLines.Add(i);
        }

        /// <summary>
        /// The text of the table cell at position with its newline tags turned into '\n';
        /// cellStartIndex is where the cell starts in the line and cellDelimiter the pipe before it.
        /// </summary>
        public string GetCellTextAtPositionReplacingNewlineTags(TextPosition position, bool trim, out int cellStartIndex, out string cellDelimiter)
        {
            var line = lines[position.LogicalLineNumber];
            var indexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(line, false);
            int column = MarkdownParseUtilities.GetColumnNumber(indexes, position.Offset);
            cellStartIndex = column < 0 ? 0 : indexes[column] + 1;
            int cellEnd = column + 1 < indexes.Length ? indexes[column + 1] : line.Length;
            cellDelimiter = column < 0 ? "" : "|";
            return MarkdownParseUtilities.ReplaceNewlineTags(line.Substring(cellStartIndex, cellEnd - cellStartIndex));
        }

        /// <summary>Images can be dragged: range is the image tag at position.</summary>
        public bool GetDraggableRangeAtPosition(TextPosition position, out TextRange range)
        {
            foreach (var match in ImageTagLocator.Matches(lines[position.LogicalLineNumber]))
            {
                if (position.Offset >= match.Index && position.Offset < match.Index + match.Length)
                {
                    range = new TextRange(new TextPosition(position.LogicalLineNumber, match.Index), new TextPosition(position.LogicalLineNumber, match.Index + match.Length));
                    return true;
                }
            }
            range = null;
            return false;
        }

        /// <summary>Dragged lines can be dropped at the start of any line of the section or at its end.</summary>
        public List<TextPosition> GetDropPositions(Guid sectionId)
        {
            var positions = Enumerable.Range(0, lines.Count).Select(GetLineStart).ToList();
            positions.Add(EndPosition(sectionId));
            return positions;
        }

        /// <summary>The line of the number-th heading (1 is the first), or -1.</summary>
        public int GetLineNumberForHeadingNumber(int number)
        {
            int count = 0;
            for (int i = 0; i < lines.Count; i++)
                if (IsHeading(i) && ++count == number)
                    return i;
            return -1;
        }

        /// <summary>Sets propertyName of attributeName in the attributes tag that ends each line from start to end.</summary>
        public void ApplyAttributeToRange(TextPosition start, TextPosition end, string attributeName, string propertyName, string value, CursorState cursorState, bool groupActions)
        {
            for (int i = start.LogicalLineNumber; i <= end.LogicalLineNumber; i++)
            {
                var line = lines[i];
                var tag = MarkdownParseUtilities.GetEndingAttributesTag(line, out int index, out int length) ?? new AttributesTag();
                tag.SetPropertyValue(attributeName, propertyName, value);
                if (index >= 0)
                    DeleteText(new TextPosition(i, index), length, cursorState, out _);
                InsertText(new TextPosition(i, lines[i].Length), tag.ToString(), cursorState, out _, out _, true);
            }
        }

        /// <summary>Drops empty marker pairs such as "****" from a line.</summary>
        public void RemoveRedundantFormattingTags(int lineNumber, CursorState cursorState)
        {
            foreach (var info in FormatTagInfos.OrderByDescending(i => i.textMarker.Length + i.textMarkerEnd.Length))
            {
                var empty = info.textMarker + info.textMarkerEnd;
                int index;
                while ((index = lines[lineNumber].IndexOf(empty, StringComparison.Ordinal)) >= 0)
                    DeleteText(new TextPosition(lineNumber, index), empty.Length, cursorState, out _);
            }
        }

        /// <summary>Temporary italic markers become real ones.</summary>
        public static string ReplaceTemporaryTags(string text) => text.Replace(MarkdownParseUtilities.tempItalicFormatTagInfo.textMarker, MarkdownParseUtilities.italicFormatTagInfo.textMarker);

        public void ReplaceTemporaryTags()
        {
            var temp = MarkdownParseUtilities.tempItalicFormatTagInfo.textMarker;
            var cursorState = new CursorState(new CursorInfo());
            for (int i = 0; i < lines.Count; i++)
            {
                int index;
                while ((index = lines[i].IndexOf(temp, StringComparison.Ordinal)) >= 0)
                {
                    DeleteText(new TextPosition(i, index), temp.Length, ActionSource.System, cursorState, out _);
                    InsertText(new TextPosition(i, index), MarkdownParseUtilities.italicFormatTagInfo.textMarker, ActionSource.System, cursorState, out _, out _, true, false);
                }
            }
        }

        public List<ToggleFormatFlag> GetToggleFormatFlags(string text, bool isCode, bool isTable)
        {
            var type = isCode ? ParagraphType.Code : MarkdownParseUtilities.GetParagraphType(text, isTable, out _, out _, out _, out _);
            return MarkdownParseUtilities.FindToggleFormatFlags(text, "", "", type, 0, MarkdownParseUtilities.GetHeadingLevel(text), FormatTagInfos, IsMarkdown, false, -1);
        }

        #region Images
        readonly Dictionary<KezaImage, List<TextPosition>> unloadedImages = new Dictionary<KezaImage, List<TextPosition>>();

        /// <summary>Remembers where an image that is still loading is shown, so its lines are refreshed once it loads.</summary>
        public void TrackUnloadedImage(KezaImage image, TextPosition position)
        {
            lock (unloadedImages)
            {
                if (!unloadedImages.TryGetValue(image, out var positions))
                    unloadedImages[image] = positions = new List<TextPosition>();
                positions.Add(position);
            }
        }

        /// <summary>Refreshes the lines that show image; returns whether any did.</summary>
        public bool ImageLoaded(KezaImage image)
        {
            List<TextPosition> positions;
            lock (unloadedImages)
            {
                if (!unloadedImages.Remove(image, out positions))
                    return false;
            }
            foreach (var line in positions.Select(p => p.LogicalLineNumber).Distinct().Where(l => l < lines.Count))
                RefreshLine(line, ActionSource.System, new CursorState(new CursorInfo()));
            return true;
        }
        #endregion

        #region Export
        static readonly MarkdownPipeline htmlPipeline = new MarkdownPipelineBuilder()
            .UseEmphasisExtras().UsePipeTables().UseTaskLists().UseSoftlineBreakAsHardlineBreak().Build();

        static readonly System.Text.RegularExpressions.Regex delimiterRowRx = new System.Text.RegularExpressions.Regex(@"^\s*\|?(\s*:?-+:?\s*\|)+\s*:?-*:?\s*$");

        /// <summary>
        /// The markdown of lines startLine to endLine, without attributes tags and justification
        /// tags, with to-dos as task list items. A notes table has no delimiter row, so one is
        /// added after each table's first row.
        /// </summary>
        public string GetAsCommonMark(int startLine, int endLine, Dictionary<string, string> replacers = null, bool includeCursorPlaceholders = false)
        {
            var sb = new StringBuilder();
            for (int i = startLine; i <= endLine && i < lines.Count; i++)
            {
                var line = lines[i];
                if (!IsCode(i))
                {
                    var attributes = MarkdownParseUtilities.GetAttributesString(line, out int index, out _);
                    if (index >= 0)
                        line = line.Substring(0, index);
                    MarkdownParseUtilities.GetBlockquoteLevel(line, out var rest);
                    MarkdownParseUtilities.GetJustification(rest, out var withoutJustification);
                    line = line.Substring(0, line.Length - rest.Length) + withoutJustification;
                    // The notes write an open to-do as "- " and a done one as "+ "; CommonMark
                    // writes them as task list items.
                    var type = MarkdownParseUtilities.GetParagraphType(line, IsTable(i), out _, out _, out int markerIndex, out _);
                    if (type == ParagraphType.BulletTodo || type == ParagraphType.BulletDone)
                        line = line.Substring(0, markerIndex) + (type == ParagraphType.BulletTodo ? "- [ ] " : "- [x] ") + line.Substring(markerIndex + 2);
                }
                line = RemoveCursorPlaceholders(line).Replace(FormattingPlaceholder, "");
                if (replacers != null)
                    foreach (var pair in replacers)
                        line = line.Replace(pair.Key, pair.Value);
                if (i > startLine)
                    sb.Append('\n');
                // A table needs a blank line above it, or it continues the paragraph or list before it,
                // and one below it, or the line after it makes the whole table a paragraph.
                if (i > startLine && IsTable(i) != IsTable(i - 1) && lines[IsTable(i) ? i - 1 : i].Trim().Length > 0)
                    sb.Append('\n');
                sb.Append(line);
                if (IsTable(i) && !IsTable(i - 1) && MarkdownParseUtilities.IsPartOfTable(line, out int columnCount)
                    && !(i + 1 <= endLine && i + 1 < lines.Count && delimiterRowRx.IsMatch(lines[i + 1])))
                    sb.Append("\n|").Append(string.Concat(Enumerable.Repeat("---|", columnCount - 2)));
            }
            return ReplaceTemporaryTags(sb.ToString());
        }

        /// <summary>
        /// HTML of lines startLine to endLine (Markdig). Recognized texts are wrapped in
        /// "recognized-text" spans that carry their thought id, line and offsets; image addresses
        /// starting with imagePrefixToRemove get imagePrefixToAdd instead; createFullDocument wraps
        /// the body in a page coloured by theme.
        /// </summary>
        public string GetAsHtml(int startLine, int endLine, bool isForEditing, bool createFullDocument, CursorState cursorState, Dictionary<string, string> replacers,
            bool showOnlyContentWithinUserSelection, Theme theme, string imagePrefixToRemove, string imagePrefixToAdd, Func<string, string> imageRetriever = null,
            bool limitNewlinesToKezaLines = false, bool applyLocalCacheToImages = false, bool useLogicalLineBackgroundColors = false, bool useLargeCursorForEmptyLine = false,
            List<RecognizedTextInfo> recognizedTextInfos = null)
        {
            if (showOnlyContentWithinUserSelection && cursorState != null && cursorState.SelectionExists)
            {
                startLine = Math.Max(startLine, cursorState.SelectionStart.LogicalLineNumber);
                endLine = Math.Min(endLine, cursorState.SelectionEnd.LogicalLineNumber);
            }
            var markdownLines = new List<string>();
            for (int i = startLine; i <= endLine && i < lines.Count; i++)
            {
                var line = lines[i];
                if (recognizedTextInfos != null && !IsCode(i))
                {
                    foreach (var info in recognizedTextInfos.Where(r => r.Start.LogicalLineNumber == i && r.End.LogicalLineNumber == i).OrderByDescending(r => r.Start.Offset))
                    {
                        line = line.Substring(0, info.End.Offset) + "</span>" + line.Substring(info.End.Offset);
                        line = line.Substring(0, info.Start.Offset)
                            + $"<span class=\"recognized-text\" style=\"\" data-thought-id=\"{info.Id}\" data-line-num=\"{i}\" data-offset-start=\"{info.Start.Offset}\" data-offset-end=\"{info.End.Offset}\">"
                            + line.Substring(info.Start.Offset);
                    }
                }
                markdownLines.Add(line);
            }
            var markdown = new Document(DocumentType, IsSingleLine);
            markdown.SetSectionText(markdown.FirstSectionId, string.Join("\n", markdownLines));
            var text = markdown.GetAsCommonMark(0, markdown.LineCount - 1, replacers, false);
            if (imagePrefixToRemove != null || imagePrefixToAdd != null || imageRetriever != null)
            {
                text = TagLocator.Replace(text, ImageTagLocator.Matches(text), match =>
                {
                    var address = match.Groups[2].Value;
                    if (imagePrefixToRemove != null && address.StartsWith(imagePrefixToRemove, StringComparison.Ordinal))
                        address = (imagePrefixToAdd ?? "") + address.Substring(imagePrefixToRemove.Length);
                    else if (imagePrefixToRemove == null && imagePrefixToAdd != null && !address.Contains(':'))
                        address = imagePrefixToAdd + address;
                    if (imageRetriever != null)
                        address = imageRetriever(address) ?? address;
                    return $"![{match.Groups[1].Value}]({address})";
                });
            }
            var html = Markdown.ToHtml(text, htmlPipeline);
            if (!createFullDocument)
                return html;
            var style = theme == null ? "" : $"body {{ color: #{theme.TextColorString.Substring(0, 6)}; background-color: #{theme.BackgroundColorString.Substring(0, 6)}; }} a {{ color: #{theme.LinkColorString.Substring(0, 6)}; }}";
            return $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><style>{style}</style></head><body>\n{html}</body></html>";
        }

        static readonly System.Text.RegularExpressions.Regex inlineFontFamilyRx = new System.Text.RegularExpressions.Regex(@"font-family\s*:\s*([^;""'<>]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// The font families named in the inline styles of html, as more families for a theme's
        /// font URL: "|Name+Two:400,b,i,bi" for each.
        /// </summary>
        public string GetInlineFontFamilies(string html)
        {
            var families = new List<string>();
            foreach (System.Text.RegularExpressions.Match match in inlineFontFamilyRx.Matches(html ?? ""))
            {
                var family = match.Groups[1].Value.Split(',')[0].Trim().Trim('\'', '"').Replace(' ', '+');
                if (family.Length > 0 && !families.Contains(family))
                    families.Add(family);
            }
            return string.Concat(families.Select(f => "|" + f + ":" + KezaViewConstants.NormalLineWeight + ",b,i,bi"));
        }

        static readonly System.Text.RegularExpressions.Regex anchorRx = new System.Text.RegularExpressions.Regex(@"<a href=""([^""]*)""");

        /// <summary>
        /// HTML of lines startLine to endLine for read-only lists such as the to-do list: addBodyTag
        /// gives a whole page, and links whose address passes showExternalLinkImage get the
        /// "external-link" class and open in a new tab. The other choices shape the editor's own
        /// HTML view and leave this output as it is.
        /// </summary>
        public string GetAsHtml(int startLine, int endLine, bool addBodyTag, bool readOnly, CursorState documentCursorState, object documentUrlInfo, bool browserMode,
            string themeName, string icon, Func<string, bool> showExternalLinkImage, bool showLinesAsTable, bool useListItemsInsteadOfTable, bool widthsAndOpacityInPx,
            List<RecognizedTextInfo> recognizedTextInfos)
        {
            var html = GetAsHtml(startLine, endLine, !readOnly, addBodyTag, documentCursorState, null, false, null, null, null, recognizedTextInfos: recognizedTextInfos);
            if (showExternalLinkImage == null)
                return html;
            return anchorRx.Replace(html, match => showExternalLinkImage(System.Net.WebUtility.HtmlDecode(match.Groups[1].Value))
                ? match.Value + @" class=""external-link"" target=""_blank"""
                : match.Value);
        }
        #endregion
    }
}
