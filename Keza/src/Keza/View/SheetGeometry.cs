/*
 * Maps between document text positions and sheet coordinates for a KezaSheet, and builds selection
 * rectangles from those mappings. All layout data comes from the sheet's ViewInfoCache: each
 * logical line has a Y and a list of groups, which are table columns on table lines; each group
 * holds wrapped visual TextLines, and each TextLine holds TextSequences that the sheet measures.
 * GetPointFromTextPosition walks that hierarchy to turn a position into a baseline point, and the
 * private GetTextPositionFromPoint walks it the other way. GetStartingXForTextLine supplies the
 * left edge that both walks start from. Cursor, character and range rectangles are derived from
 * the resulting points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Sys.Logging;
using Keza.Model;
using SkiaSharp;
using WelreLio.SkiaCommon;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    /// <summary>
    /// Keeps no layout of its own. Every query reads the sheet's current cache, offsets, widths and
    /// zoom through the properties below, so a result is only valid until the sheet scrolls or lays
    /// out again.
    /// </summary>
    public class SheetGeometry
    {
        private static readonly ILogger logger = LogManager.GetLogger("Keza.View.SheetGeometry");

        private KezaSheet KezaSheet;

        /// <summary>
        /// Last position for which GetPointFromTextPosition failed. A repeated failure for the same
        /// position is not logged again, so the same miss on every redraw is reported once.
        /// </summary>
        private TextPosition lastWarnedPosition;

        public SheetGeometry(KezaSheet kezaSheet)
        {
            this.KezaSheet = kezaSheet;
        }

        private Document Document => KezaSheet.Document;

        private IKezaOrganizer KezaOrganizer => KezaSheet.KezaOrganizer;

        private ViewInfoCache ViewInfoCache => KezaSheet.ViewInfoCache;

        public TableCellLocation? GetTableCellLocation(TextPosition pos)
        {
            if (!Document.IsTable(pos.LogicalLineNumber))
                return null;

            TableInfo tableInfo = ViewInfoCache.GetTableInfo(pos.LogicalLineNumber);

            int rowNumber = pos.LogicalLineNumber - tableInfo.StartLine;

            return new TableCellLocation(MarkdownParseUtilities.GetColumnNumber(MarkdownParseUtilities.GetColumnIndexesFromTableLine(Document.GetLogicalLine(pos.LogicalLineNumber), false), pos.Offset),
                rowNumber, tableInfo.StartLine);
        }

        /// <summary>
        /// True only when both ends are on lines of the same table and in different cells. A range
        /// inside one cell, or one running between two tables, counts as ordinary text. The Value
        /// reads depend on the IsTable checks, because GetTableCellLocation returns null only for
        /// non-table lines.
        /// </summary>
        internal bool AreTableCellsSelected(TextPosition startPosition, TextPosition endPosition)
        {
            if (Document.IsTable(startPosition.LogicalLineNumber) && Document.IsTable(endPosition.LogicalLineNumber))
            {
                TableCellLocation startTableCell = GetTableCellLocation(startPosition).Value;
                TableCellLocation endTableCell = GetTableCellLocation(endPosition).Value;

                return startTableCell.TableStartLogicalLineNumber == endTableCell.TableStartLogicalLineNumber && startTableCell != endTableCell;
            }

            return false;
        }

        /// <summary>
        /// Applies the same test as AreTableCellsSelected. When the test passes, the bounds come
        /// from the private overload. Otherwise all four outputs stay -1 and false is returned.
        /// </summary>
        internal bool GetSelectedCells(TextPosition startPosition, TextPosition endPosition, out int minCol, out int minRow, out int maxCol, out int maxRow)
        {
            minCol = minRow = maxCol = maxRow = -1;
            if (Document.IsTable(startPosition.LogicalLineNumber) && Document.IsTable(endPosition.LogicalLineNumber))
            {
                TableCellLocation startTableCell = GetTableCellLocation(startPosition).Value;
                TableCellLocation endTableCell = GetTableCellLocation(endPosition).Value;

                if (startTableCell.TableStartLogicalLineNumber == endTableCell.TableStartLogicalLineNumber && startTableCell != endTableCell)
                {
                    GetSelectedCells(startTableCell, endTableCell, out minCol, out minRow, out maxCol, out maxRow);
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Normalises two cell corners into an inclusive block. The result is clamped to columns
        /// 1..Columns - 2, so the outer columns are never returned. If both ends are in the same
        /// outer column, the block widens to every inner column and drops the last row (column 0)
        /// or the first row (last column). Example with Columns = 5: ends at (col 0, row 2) and
        /// (col 0, row 4) give columns 1..3 and rows 2..3. Ends at (col 0, row 1) and (col 2, row
        /// 3) give columns 1..2 and rows 1..3.
        /// </summary>
        private void GetSelectedCells(TableCellLocation startCellLocation, TableCellLocation endCellLocation, out int minCol, out int minRow, out int maxCol, out int maxRow)
        {
            TableInfo tableInfo = ViewInfoCache.GetTableInfo(startCellLocation.TableStartLogicalLineNumber);
            minCol = Math.Min(startCellLocation.Column, endCellLocation.Column);
            maxCol = Math.Max(startCellLocation.Column, endCellLocation.Column);
            minRow = Math.Min(startCellLocation.Row, endCellLocation.Row);
            maxRow = Math.Max(startCellLocation.Row, endCellLocation.Row);
            if (minCol == maxCol)
            {
                if (minCol == 0)
                {
                    minCol = 1;
                    maxCol = tableInfo.Columns - 2;
                    maxRow--;
                }
                else if (minCol == tableInfo.Columns - 1)
                {
                    minCol = 1;
                    maxCol = tableInfo.Columns - 2;
                    minRow++;
                }
            }
            minCol = Math.Max(minCol, 1);
            maxCol = Math.Min(maxCol, tableInfo.Columns - 2);
        }

        /// <summary>
        /// Returns rectangles in order, one for each visual line the range touches, plus padding
        /// rectangles between table cells. When the two ends are in different cells of one table, a
        /// single rectangle is returned instead, running from the first selected cell's top-left to
        /// the last one's bottom-right. newlinePoints is null unless getNewlinePoints is set.
        /// includeLineEndings widens rectangles to show trailing spaces and line breaks.
        /// </summary>
        public List<SKRect> GetRectsToCoverTextRange(TextPosition startPosition, TextPosition endPosition, SKRect boundingRect, bool includeLineEndings, bool getNewlinePoints, out List<SKPoint> newlinePoints)
        {
            List<SKRect> rects = new List<SKRect>();
            newlinePoints = getNewlinePoints ? new List<SKPoint>() : null;

            if (Document.IsTable(startPosition.LogicalLineNumber) && Document.IsTable(endPosition.LogicalLineNumber))
            {
                TableCellLocation startCell = GetTableCellLocation(startPosition).Value;
                TableCellLocation endCell = GetTableCellLocation(endPosition).Value;

                if (startCell.TableStartLogicalLineNumber == endCell.TableStartLogicalLineNumber && startCell != endCell)
                {
                    GetSelectedCells(startCell, endCell, out int minCol, out int minRow, out int maxCol, out int maxRow);
                    TableInfo tableInfo = ViewInfoCache.GetTableInfo(startCell.TableStartLogicalLineNumber);
                    SKRect firstRect = tableInfo.GetCellRect(minCol, minRow);
                    SKRect lastRect = tableInfo.GetCellRect(maxCol, maxRow);
                    rects.Add(new SKRect(firstRect.Left, firstRect.Top, lastRect.Right, lastRect.Bottom));
                    return rects;
                }
            }

            // When the range spans several logical lines, table lines are taken whole: the start
            // moves to offset 0 of its line and the end moves to its line's end.
            if (startPosition.LogicalLineNumber != endPosition.LogicalLineNumber)
            {
                if (Document.IsTable(startPosition.LogicalLineNumber))
                    startPosition = new TextPosition(startPosition.LogicalLineNumber, 0);
                if (Document.IsTable(endPosition.LogicalLineNumber))
                    endPosition = Document.GetLineEnd(endPosition.LogicalLineNumber);
            }

            // Clips the range to the bounding rectangle. Its corners are mapped to positions
            // without validation, and the lower bound moves to the start of the next logical line
            // so a partly visible last line is still covered. If clipping leaves no range, the
            // empty list is returned.
            if (!boundingRect.IsEmpty)
            {
                TextPosition startBoundPosition = GetTextPositionFromPoint(boundingRect.Left, boundingRect.Top, false);
                TextPosition endBoundPosition = GetTextPositionFromPoint(boundingRect.Right, boundingRect.Bottom, false);
                endBoundPosition = new TextPosition(endBoundPosition.LogicalLineNumber + 1, 0);
                if (startBoundPosition > startPosition)
                    startPosition = startBoundPosition;
                if (endBoundPosition < endPosition)
                    endPosition = endBoundPosition;
                if (endPosition < startPosition || startPosition > endPosition)
                    return rects;
            }

            // Each pass handles one visual line. pos is where the pass starts, and prevPos is the
            // previous start, kept to detect a loop that stops advancing.
            TextPosition pos = startPosition;
            TextPosition prevPos = startPosition;

            while (true)
            {
                SKRect coveringRect;
                TextLine textLine;

                bool firstCharIsTable = Document.IsTable(pos.LogicalLineNumber);
                // This is a zero-width rectangle at pos, spanning the visual line it falls on;
                // textLine is that line.
                coveringRect = GetCoveringRectFromTextPosition(pos, out textLine);

                // A position with no layout is logged and skipped by jumping to the start of the
                // next logical line. Once that reaches the range end, the rectangles gathered so
                // far are returned.
                while (textLine == null)
                {
                    logger.Warn(LogMessage.Create($"Invalid position in GetRectsToCoverTextRange: {pos}"));
                    pos = new TextPosition(pos.LogicalLineNumber + 1, 0);
                    if (pos >= endPosition)
                        return rects;

                    coveringRect = GetCoveringRectFromTextPosition(pos, out textLine);
                }

                TextPosition textLineEndPosition;
                SKRect firstRect;
                TextLine firstRectLine;

                // At the start of a table line, the first segment covers only the cell's leading
                // padding. It is one line height tall at pos and is widened by twice the cell
                // padding minus one. The segment ends where it started.
                if (firstCharIsTable && pos.Offset == 0 && pos < endPosition)
                {
                    firstRect = new SKRect(coveringRect.Left, coveringRect.Top, coveringRect.Right, coveringRect.Top + ViewInfoCache.GetLineHeight(textLine.StartPosition.LogicalLineNumber));
                    firstRect.Right += KezaSheet.TableCellPadding * 2 - 1;
                    firstRectLine = textLine;
                    textLineEndPosition = pos;
                }
                else
                {
                    // Otherwise the segment ends at the visual line's end or at the range end,
                    // whichever comes first, and firstRect is the zero-width rectangle at that
                    // point.
                    textLineEndPosition = textLine.EndPosition >= endPosition ? endPosition : textLine.EndPosition;
                    firstRect = GetCoveringRectFromTextPosition(textLineEndPosition, out firstRectLine);
                }

                // The segment end mapped onto a different visual line. This happens at a wrapped
                // line's end offset, which GetPointFromTextPosition places at the start of the
                // next visual line. The end is stepped back one character (two for a surrogate
                // pair), and that character's width is added back, so the right edge stays on this
                // line.
                if (firstRectLine != textLine)
                {
                    pos = textLineEndPosition;
                    string lastCharacter;
                    if (textLineEndPosition.Offset > 0)
                    {
                        TextPosition firstPos = TextPosition.FromPosition(textLineEndPosition, -1);
                        try
                        {
                            lastCharacter = textLine.CharAt(firstPos).ToString();
                            if (char.IsSurrogate(lastCharacter[0]))
                            {
                                firstPos = TextPosition.FromPosition(textLineEndPosition, -2);
                                lastCharacter = Document.GetTextRange(firstPos, textLineEndPosition);
                            }
                            textLineEndPosition = firstPos;
                        }
                        catch (Exception e)
                        {
                            // If the character cannot be read, a space is assumed and the end is
                            // not stepped back.
                            logger.Warn(LogMessage.Create($"Error getting last character at {firstPos} from `{textLine.TextForDebug}` in GetRectsToCoverTextRange: {e.Message}"));
                            lastCharacter = " ";
                        }
                    }
                    else
                    {
                        lastCharacter = " ";
                    }

                    firstRect = GetCoveringRectFromTextPosition(textLineEndPosition, out firstRectLine);

                    // A trailing space, an unreadable character, or offset 0 adds the line-ending
                    // space width, but only when includeLineEndings is set. That width is scaled
                    // by ZoomLevel as a percentage, so at 200 it doubles. Any other character adds
                    // its own width, measured with the settings of the line's last sequence.
                    if (lastCharacter == " ")
                    {
                        if (includeLineEndings)
                            firstRect.Right += KezaViewConstants.LineEndingSpace * KezaSheet.ZoomLevel / 100;
                    }
                    else
                    {
                        float characterWidth = KezaSheet.MeasureTextUsingSequenceSettings(lastCharacter, firstRectLine.LastSequence, out bool unused);
                        firstRect.Right += characterWidth;
                    }
                }
                else if (textLine.EndPosition < endPosition)
                {
                    // The range continues past this visual line. It counts as a line break when
                    // nothing follows this line's end in the logical line, or when what follows
                    // starts with the newline tag; a wrap inside a line is not a break. An end
                    // offset past the line text is treated as nothing following.
                    string lineEnd = Document.GetLogicalLine(textLine.EndPosition.LogicalLineNumber);
                    if (textLine.EndPosition.Offset > lineEnd.Length)
                        lineEnd = "";
                    else
                        lineEnd = lineEnd.Substring(textLine.EndPosition.Offset);
                    bool newline = lineEnd.Length == 0 || lineEnd.StartsWith(MarkdownParseUtilities.NewlineTag);
                    // On a table line without a break, the visual line ends inside a cell. If the
                    // segment end is behind pos, it moves up to pos and, if range remains, is
                    // treated as a break. When the segment reaches the visual line's end and the
                    // range goes on, an extra rectangle twice the cell padding wide is added just
                    // after the line's text, at the logical line's Y and height.
                    if (!newline && firstCharIsTable)
                    {
                        if (textLineEndPosition < pos)
                        {
                            textLineEndPosition = pos;
                            firstRect = new SKRect(coveringRect.Left, coveringRect.Top, coveringRect.Right, coveringRect.Bottom);
                            if (endPosition > textLineEndPosition)
                            {
                                newline = true;
                            }
                        }
                        if (textLineEndPosition == textLine.EndPosition && textLineEndPosition < endPosition)
                        {
                            float x = GetStartingXForTextLine(textLine, false) + textLine.ContainingWidth;
                            float y = ViewInfoCache.GetLineY(textLine.StartPosition.LogicalLineNumber) + KezaSheet.YOffset;
                            SKRect emptyRect = new SKRect(x, y, x + KezaSheet.TableCellPadding * 2, y + ViewInfoCache.GetLineHeight(textLine.StartPosition.LogicalLineNumber));
                            rects.Add(emptyRect);
                        }
                    }
                    if (newline)
                    {
                        // A newline point sits at the segment's right edge, at its vertical middle
                        // raised by half the line's bottom padding. The break's zoom-scaled width
                        // is added only when includeLineEndings is set.
                        if (getNewlinePoints)
                            newlinePoints.Add(new SKPoint(firstRect.Right, firstRect.MidY - textLine.PaddingBottom / 2));
                        if (includeLineEndings)
                            firstRect.Right += KezaViewConstants.LineEndingNewline * KezaSheet.ZoomLevel / 100;
                    }
                }

                // The line's rectangle runs from the start rectangle's left edge to the end
                // rectangle's right edge. It spans both vertically, because the two can come from
                // lines of different heights.
                SKRect allOnOneLineRect = new SKRect(coveringRect.Left, Math.Min(coveringRect.Top, firstRect.Top), firstRect.Right, Math.Max(coveringRect.Bottom, firstRect.Bottom));

                rects.Add(allOnOneLineRect);

                if (textLineEndPosition >= endPosition)
                    return rects;

                // The next pass starts one position after the segment end, adjusted by the
                // organizer's validation with a right-hand preference. The exception stops an
                // endless loop if that lands at or before the previous start.
                pos = Document.CalculateTextPositionAtDistance(textLineEndPosition, 1, true);
                pos = KezaOrganizer.ValidateTextPosition(pos, DirectionPreference.Right, false, false, true, false);
                if (pos <= prevPos)
                {
                    throw new Exception("Failure to progress left text position while calculating RectsToCoverTextRange");
                }
                prevPos = pos;
            }
        }

        /// <summary>
        /// Turns a position's point into a zero-width rectangle over its visual line. The point's Y
        /// is lineY + heights through this line - bottom padding + baselineOffset. Subtracting
        /// baselineOffset and adding bottomMargin therefore gives the line's bottom, and the top is
        /// one row height above it. Returns SKRect.Empty when no point is found.
        /// </summary>
        public SKRect GetCoveringRectFromTextPosition(TextPosition position, out TextLine textLine)
        {
            SKPoint point = GetPointFromTextPosition(position, out float rowHeight, out float bottomMargin, out float heightAtPosition, out float baselineOffset, out textLine);

            if (point.IsEmpty)
                return SKRect.Empty;

            return new SKRect(point.X, point.Y - baselineOffset - rowHeight + bottomMargin,
                              point.X, point.Y - baselineOffset + bottomMargin);
        }
        /// <summary>
        /// The cursor is CursorWidth wide, centred on the position's X. Its height is the text size
        /// at the position times CursorHeightFactor. It extends below the baseline point by that
        /// height times CursorDistanceBelowBaseline, so larger text gives a taller caret that dips
        /// further down. Returns empty when the position has no point.
        /// </summary>
        internal SKRect GetCursorRectFromTextPosition(TextPosition position, out float rowHeight, out float bottomMargin, out TextLine textLine)
        {
            SKPoint point = GetPointFromTextPosition(position, out rowHeight, out bottomMargin, out float heightAtPosition, out float baselineOffset, out textLine);

            if (point.IsEmpty)
                return SKRect.Empty;

            heightAtPosition *= KezaViewConstants.CursorHeightFactor;
            float bottomExtra = heightAtPosition * KezaViewConstants.CursorDistanceBelowBaseline;

            return new SKRect(point.X - KezaViewConstants.CursorWidth / 2f, point.Y - heightAtPosition + bottomExtra,
                              point.X + KezaViewConstants.CursorWidth / 2f, point.Y + bottomExtra);
        }

        /// <summary>
        /// Rectangle of the character starting at position. The left edge is its point, and the
        /// right edge is the next position's point, or one unit further at the end of the logical
        /// line. The vertical extent uses the caret formula. When the next point is looked up, that
        /// call's height output replaces the first one.
        /// </summary>
        public SKRect GetCharacterRect(TextPosition position)
        {
            SKPoint point = GetPointFromTextPosition(position, out float rowHeight, out float bottomMargin, out float heightAtPosition, out float baselineOffset, out TextLine textLine);

            if (point.IsEmpty)
                return SKRect.Empty;

            SKPoint nextPoint;
            if (Document.GetLineEnd(position.LogicalLineNumber) == position)
                nextPoint = new SKPoint(point.X + 1, point.Y);
            else
                nextPoint = GetPointFromTextPosition(TextPosition.FromPosition(position, 1), out bottomMargin, out rowHeight, out heightAtPosition, out baselineOffset, out textLine);

            heightAtPosition *= KezaViewConstants.CursorHeightFactor;
            float bottomExtra = heightAtPosition * KezaViewConstants.CursorDistanceBelowBaseline;

            return new SKRect(point.X, point.Y - heightAtPosition + bottomExtra, nextPoint.X, point.Y + bottomExtra);
        }

        public SKRect GetCursorRectFromTextPosition(TextPosition position)
        {
            return GetCursorRectFromTextPosition(position, out float rowHeight, out float bottomMargin, out TextLine textLine);
        }

        /// <summary>
        /// Finds a position's baseline point in sheet coordinates, including YOffset. It also
        /// reports the row height, bottom padding, text size and baseline offset of the visual line
        /// it falls on. On a missing cache, an undefined position, a line past the document, or a
        /// position no sequence accepts, it returns SKPoint.Empty with zero outputs and a null
        /// textLine.
        /// </summary>
        public SKPoint GetPointFromTextPosition(TextPosition position, out float rowHeight, out float bottomMargin, out float heightAtPosition, out float baselineOffset, out TextLine textLine)
        {
            if (ViewInfoCache == null || position == TextPosition.Undefined || position.LogicalLineNumber >= Document.LineCount)
            {
                rowHeight = 0;
                bottomMargin = 0;
                heightAtPosition = 0;
                baselineOffset = 0;
                textLine = null;
                return SKPoint.Empty;
            }

            // heightsSoFar is reset for each group, so table columns stack their wrapped lines
            // side by side from the same logical-line Y.
            float lineY = ViewInfoCache.GetLineY(position.LogicalLineNumber) + KezaSheet.YOffset;
            baselineOffset = 0;
            List<AutoDisposingList<TextLine>> groups = ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, false);
            for (int g = 0; g < groups.Count; g++)
            {
                AutoDisposingList<TextLine> lines = groups[g];
                float heightsSoFar = 0;
                int lineNum = 0;
                heightAtPosition = 0;
                float prevSequenceHeight = 0;
                foreach (TextLine line in lines)
                {
                    // This is the position's offset within this visual line; lines that start
                    // after the position clamp it to 0.
                    int offset = position.Offset - line.StartPosition.Offset;
                    if (offset <= 0)
                        offset = 0;

                    float startX = GetStartingXForTextLine(line, true);
                    int containingHeight = line.GetHeight(Document);

                    // Heights accumulate through the group so the returned Y lands on the visual
                    // line where the match is made.
                    heightsSoFar += containingHeight;
                    baselineOffset = line.GetBaselineOffset(KezaSheet.LineSpacing);

                    int numSequences = line.SequenceCount;
                    int sequenceNum = 0;
                    List<TextSequence> sequenceList = line.GetTextSequences().ToList();
                    foreach (TextSequence sequence in sequenceList)
                    {
                        bool lastSequence = sequenceNum == numSequences - 1;
                        int textLength = sequence.Text.Length;

                        if (textLength != 0)
                            heightAtPosition = sequence.TextSize;

                        // An empty sequence matches only when it is the last sequence of a line
                        // that does not wrap further and sits exactly at the position. The point
                        // is then the line's starting X.
                        if (textLength == 0)
                        {
                            if (line.DoesNotWrapBeyondHere && lastSequence && sequence.Position == position)
                            {
                                heightsSoFar -= line.PaddingBottom;
                                rowHeight = containingHeight;
                                bottomMargin = line.PaddingBottom;
                                heightAtPosition = sequence.TextSize;
                                textLine = line;
                                return new SKPoint(startX, lineY + heightsSoFar + baselineOffset);
                            }
                        }
                        else if (textLength < offset
                                || (textLength == offset && !line.DoesNotWrapBeyondHere))
                        {
                            // The position is beyond this sequence, or at its end on a line that
                            // wraps further. The sequence's full width is added and matching
                            // continues, so a wrapped line's end offset lands at the start of the
                            // next visual line.
                            offset -= textLength;
                            startX += KezaSheet.MeasureText(sequence, line, -1);
                        }
                        else
                        {
                            // The position falls in this sequence, and the width up to offset
                            // gives X. Right-to-left text, detected from its first character, is
                            // counted back from the sequence's full width. Offset 0 sits at its
                            // right end, the end offset at its left start, and a middle offset at
                            // full width minus the prefix. Example: full width 60 and prefix 20
                            // give startX + 40.
                            float characterSeriesLength = KezaSheet.MeasureText(sequence, line, offset);
                            float fullSeriesLength = 0;
                            heightsSoFar -= line.PaddingBottom;
                            rowHeight = containingHeight;
                            bottomMargin = line.PaddingBottom;

                            bool isRTL = WordBreaker.IsRTL(sequence.Text[0]);

                            if (isRTL)
                                fullSeriesLength = KezaSheet.MeasureText(sequence, line, -1);

                            // At the start of a system sequence, the caret keeps the height seen
                            // from earlier sequences when there is one. At the end of a system
                            // sequence, it takes the size of the next non-empty sequence on the
                            // line, if any.
                            if (offset == 0)
                            {
                                if (sequence.IsSystem && prevSequenceHeight > 0)
                                    heightAtPosition = prevSequenceHeight;
                                else
                                    heightAtPosition = sequence.TextSize;

                                if (isRTL)
                                    startX += fullSeriesLength;
                            }
                            else if (offset == textLength)
                            {
                                if (!sequence.IsSystem)
                                {
                                    heightAtPosition = sequence.TextSize;
                                }
                                else
                                {
                                    heightAtPosition = sequence.TextSize;
                                    for (int nextSequenceNum = sequenceNum + 1; nextSequenceNum < numSequences; nextSequenceNum++)
                                    {
                                        if (sequenceList[nextSequenceNum].Text.Length > 0)
                                        {
                                            heightAtPosition = sequenceList[nextSequenceNum].TextSize;
                                            break;
                                        }
                                    }
                                }
                                if (!isRTL)
                                    startX += characterSeriesLength;
                            }
                            else
                            {
                                heightAtPosition = sequence.TextSize;
                                if (isRTL)
                                    startX += fullSeriesLength - characterSeriesLength;
                                else
                                    startX += characterSeriesLength;
                            }
                            textLine = line;
                            return new SKPoint(startX, lineY + heightsSoFar + baselineOffset);
                        }
                        sequenceNum++;
                        prevSequenceHeight = heightAtPosition;
                    }
                    lineNum++;
                }
            }
            // A failure is logged only when the position differs from the last one logged.
            if (position != lastWarnedPosition)
            {
                logger.Warn(LogMessage.Create($"Unable to calculate point from position {position}"));
                lastWarnedPosition = position;
            }
            rowHeight = 0;
            bottomMargin = 0;
            heightAtPosition = 0;
            textLine = null;
            return SKPoint.Empty;
        }

        /// <summary>
        /// Takes sheet coordinates. With validatePosition false, the raw hit position is returned
        /// without the organizer's adjustment.
        /// </summary>
        public TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition = true)
        {
            return GetTextPositionFromPoint(new SKPoint(x, y), validatePosition, out TextSequence _, out bool _, out bool _);
        }

        internal TextPosition GetTextPositionFromPoint(float x, float y, bool validatePosition,
            out TextSequence sequenceClosestToPoint, out bool isBefore, out bool isDirectlyOverSequence)
        {
            return GetTextPositionFromPoint(new SKPoint(x, y), validatePosition,
                out sequenceClosestToPoint, out isBefore, out isDirectlyOverSequence);
        }

        /// <summary>
        /// Left edge of a visual line in sheet coordinates: MarginLeft plus the widths of the
        /// groups before it, then table and justification shifts. The flag adds the line's own left
        /// margin and applies its justification. Without the flag, the result is the group's bare
        /// start, which is what GetGroupAt counts from.
        /// </summary>
        public float GetStartingXForTextLine(TextLine textLine, bool includeTextLineMarginAndJustfication)
        {
            int estimatedAvailableWidth = GetGroupWidth(textLine.StartPosition.LogicalLineNumber, textLine.GroupNumber, false);
            int paddingLeft = 0;
            if (textLine.GroupNumber == 0)
                paddingLeft = estimatedAvailableWidth;
            int widthsPriorToThisOne = 0;
            for (int g = 0; g < textLine.GroupNumber; g++)
            {
                int groupWidth = GetGroupWidth(textLine.StartPosition.LogicalLineNumber, g, false);
                widthsPriorToThisOne += groupWidth;

                if (g == 0)
                    paddingLeft = groupWidth;
            }

            float x = KezaSheet.MarginLeft + widthsPriorToThisOne;
            if (includeTextLineMarginAndJustfication)
                x += textLine.LeftMargin;

            Justification justification = textLine.Justification;

            // On table lines, group 0 is right-justified and group 0's width is subtracted, so
            // group 0 sits to the left of MarginLeft. Example with padding 4: group 1 starts at
            // MarginLeft + 4 whatever group 0's width is, and group 2 starts at MarginLeft + w1 +
            // 4. The available width loses both paddings.
            if (Document.IsTable(textLine.StartPosition.LogicalLineNumber))
            {
                // We're in a table
                if (textLine.GroupNumber == 0)
                    justification = Justification.Right;
                x += KezaSheet.TableCellPadding - paddingLeft;
                estimatedAvailableWidth -= KezaSheet.TableCellPadding * 2;
                TableInfo tableInfo = ViewInfoCache.GetTableInfo(textLine.StartPosition.LogicalLineNumber);
                Justification tableJustification = tableInfo.Justification;
                // A right-aligned or centred table is shifted by all or half of the sheet width
                // left over beside its inner columns (groups 1 to Columns - 2). Example:
                // AvailableWidth 600 with inner columns totalling 400 shifts by 200 or 100.
                if (tableJustification != Justification.Left)
                {
                    float totalCellWidth = 0;
                    for (int g = 1; g < tableInfo.Columns - 1; g++)
                        totalCellWidth += GetGroupWidth(textLine.StartPosition.LogicalLineNumber, g, false);

                    if (tableJustification == Justification.Right)
                        x += KezaSheet.AvailableWidth - totalCellWidth;
                    else if (tableJustification == Justification.Center)
                        x += (KezaSheet.AvailableWidth - totalCellWidth) / 2;
                }
            }

            if (justification == Justification.Default)
                justification = Document.DefaultJustification;

            // Justification needs the line's text width. A trailing space on the last sequence is
            // left out, and the hanging amount is added back. Example: available width 400, text
            // width 100, no hanging: right alignment adds 300 and centring adds 150, with the half
            // taken in integer division.
            if (includeTextLineMarginAndJustfication && justification != Justification.Left)
            {
                float justifyingWidth = 0;
                List<TextSequence> textSequences = textLine.GetTextSequences().ToList();

                for (int sequenceNum = 0; sequenceNum < textSequences.Count; sequenceNum++)
                {
                    TextSequence sequence = textSequences[sequenceNum];
                    if (sequenceNum == textSequences.Count - 1 && sequence.Text.EndsWith(" ", StringComparison.OrdinalIgnoreCase))
                        justifyingWidth += KezaSheet.MeasureText(sequence, textLine, sequence.Text.Length - 1);
                    else
                        justifyingWidth += KezaSheet.MeasureText(sequence, textLine, -1);
                }
                if (justification == Justification.Right)
                    x += estimatedAvailableWidth + textLine.HangingAmount - justifyingWidth;
                else if (justification == Justification.Center)
                    x += estimatedAvailableWidth / 2 - (justifyingWidth - textLine.HangingAmount) / 2;
            }

            return x;
        }

        /// <summary>
        /// Returns the sheet's AvailableWidth outside tables or without a cache. Otherwise it
        /// returns the table column's width, less both cell paddings when removeSidePadding is set.
        /// </summary>
        internal int GetGroupWidth(int logicalLineNumber, int groupNum, bool removeSidePadding = false)
        {
            TableInfo tableInfo = ViewInfoCache?.GetTableInfo(logicalLineNumber);
            int estimatedAvailableWidth = KezaSheet.AvailableWidth;
            if (tableInfo != null)
                estimatedAvailableWidth = tableInfo.GetColumnWidth(groupNum) - (removeSidePadding ? KezaSheet.TableCellPadding * 2 : 0);
            return estimatedAvailableWidth;
        }

        /// <summary>
        /// Returns the column under x on a table line; non-table lines give 0. Starting from group
        /// 0's bare left edge, column widths are added until the running edge passes x. Points past
        /// the last column give the last one. A line reporting no groups is logged and treated as
        /// group 0.
        /// </summary>
        private int GetGroupAt(float x, int logicalLineNumber, List<AutoDisposingList<TextLine>> textLineGroups)
        {
            if (!Document.IsTable(logicalLineNumber))
                return 0;

            int groupsAtThisLine = KezaSheet.GetGroupsOnLine(logicalLineNumber);
            if (groupsAtThisLine <= 0)
            {
                logger.Debug(LogMessage.Create($"groupCount {groupsAtThisLine} at line {logicalLineNumber}"));
                return 0;
            }
            float startX = GetStartingXForTextLine(textLineGroups[0][0], false);
            for (int num = 0; num < groupsAtThisLine; num++)
            {
                startX += GetGroupWidth(logicalLineNumber, num, false);
                if (startX > x)
                    return num;
            }
            return groupsAtThisLine - 1;
        }

        /// <summary>
        /// Returns lineNum if neither the organizer nor the document hides it. Otherwise it returns
        /// the nearest visible line below, then the nearest one above. Throws when every line is
        /// hidden.
        /// </summary>
        private int GetVisibleLineNumber(int lineNum)
        {
            if (!KezaSheet.KezaOrganizer.IsHidden(lineNum) && !Document.IsHidden(lineNum))
                return lineNum;

            for (int i = lineNum + 1; i < Document.LineCount; i++)
            {
                if (!KezaSheet.KezaOrganizer.IsHidden(i) && !Document.IsHidden(i))
                    return i;
            }
            for (int i = lineNum - 1; i >= 0; i--)
            {
                if (!KezaSheet.KezaOrganizer.IsHidden(i) && !Document.IsHidden(i))
                    return i;
            }
            throw new Exception("All lines are hidden");
        }

        /// <summary>
        /// This is the inverse of GetPointFromTextPosition. Sheet offsets are removed, the logical
        /// line under Y is found (moved to a visible line if hidden), the column is chosen from X,
        /// and the group's visual lines and sequences are walked to the closest character. Without
        /// a cache, or when the line has no layout, it returns the document's start.
        /// </summary>
        private TextPosition GetTextPositionFromPoint(SKPoint point, bool validatePosition,
            out TextSequence sequenceClosestToPoint, out bool isBefore, out bool isDirectlyOverSequence)
        {
            if (ViewInfoCache == null)
            {
                sequenceClosestToPoint = null;
                isBefore = false;
                isDirectlyOverSequence = false;
                return Document.StartPosition(Document.FirstSectionId);
            }

            point.X -= KezaSheet.XOffset;
            point.Y -= KezaSheet.YOffset;
            isDirectlyOverSequence = false;

            int logicalLineNumber = ViewInfoCache.GetLogicalLineNumberAtY(point.Y, out float displacement, false);
            // The checks below treat adjustedY as the distance down from the top of the current
            // visual line.
            float adjustedY = -displacement;

            logicalLineNumber = GetVisibleLineNumber(logicalLineNumber);

            List<AutoDisposingList<TextLine>> textLineGroups = ViewInfoCache.GetTextLineGroups(logicalLineNumber, false);
            if (textLineGroups.Count == 0)
            {
                logger.Warn(LogMessage.Create($"Line {logicalLineNumber} is hidden"));
                sequenceClosestToPoint = null;
                isBefore = false;
                isDirectlyOverSequence = false;
                return Document.StartPosition(Document.FirstSectionId);
            }

            bool atTable = Document.IsTable(logicalLineNumber);

            int groupNum = GetGroupAt(point.X, logicalLineNumber, textLineGroups);
            // GetGroupAt counts from the line's group count, which can exceed the groups laid out,
            // so the result is clamped to the last laid-out group.
            if (groupNum >= textLineGroups.Count)
                groupNum = textLineGroups.Count - 1;
            AutoDisposingList<TextLine> lines = textLineGroups[groupNum];
            int lineNum = 0;
            foreach (TextLine line in lines)
            {
                float adjustedX = GetStartingXForTextLine(line, false);
                float startX = GetStartingXForTextLine(line, true);
                float heightAtPosition2 = line.GetHeight(Document);
                // If the point is below this visual line, matching moves to the next one and
                // subtracts this line's height. Below the last visual line of a non-table line, it
                // returns the document's end. The closest sequence is then this line's last when
                // the line ends the document, otherwise the last of the final group. On a table
                // line, the last visual line is hit-tested as if the point were on it.
                if (adjustedY > heightAtPosition2)
                {
                    if (lineNum < lines.Count - 1)
                    {
                        adjustedY -= heightAtPosition2;
                        lineNum++;
                        continue;
                    }
                    if (!atTable)
                    {
                        TextLine prevLine;
                        if (Document.EndPosition(Document.LastSectionId) != line.EndPosition)
                        {
                            AutoDisposingList<TextLine> textLineGroup = textLineGroups[textLineGroups.Count - 1];
                            prevLine = textLineGroup[textLineGroup.Count - 1];
                        }
                        else
                        {
                            prevLine = line;
                        }
                        sequenceClosestToPoint = prevLine.GetTextSequences().Last();
                        isBefore = false;
                        return Document.EndPosition(Document.LastSectionId);
                    }
                }
                else if (adjustedY < 0)
                {
                    // A point above the line's top returns the document's start.
                    sequenceClosestToPoint = line.GetTextSequences().ElementAt(0);
                    isBefore = true;
                    return Document.StartPosition(Document.FirstSectionId);
                }
                IEnumerable<TextSequence> sequences = line.GetTextSequences();
                // On a table line, a point left of the cell's padding counts as the leading column
                // and maps to offset 0 of the logical line.
                if (atTable && point.X < adjustedX - KezaSheet.TableCellPadding)
                {
                    sequenceClosestToPoint = sequences.ElementAt(0);
                    isBefore = true;
                    return new TextPosition(logicalLineNumber, 0);
                }

                TextSequence lastSequence = null;
                int validSequenceNum = 0;
                foreach (TextSequence sequence in sequences)
                {
                    lastSequence = sequence;
                    // Empty sequences have no width but still count toward deciding which sequence
                    // is last on the line.
                    if (string.IsNullOrEmpty(sequence.Text))
                    {
                        validSequenceNum++;
                    }
                    else
                    {
                        bool lastSequence2 = validSequenceNum == line.SequenceCount - 1;
                        float seriesLength = KezaSheet.MeasureText(sequence, line, -1);
                        if (startX + seriesLength > point.X)
                        {
                            // FindCharacterClosest gives the nearest offset and whether the point
                            // is before it. On the line's last sequence, a left-to-right hit after
                            // the final character is pulled back one. This keeps the result off
                            // the end offset, which GetPointFromTextPosition places on the next
                            // visual line when the line wraps.
                            int offset = KezaSheet.FindCharacterClosest(sequence, line, point.X - startX, out isBefore);

                            if (lastSequence2 && offset > 0 && offset == sequence.Text.Length && !isBefore && !sequence.IsRTL)
                                offset--;

                            sequenceClosestToPoint = sequence;
                            TextPosition pos = TextPosition.FromPosition(sequence.Position, offset);
                            if (validatePosition)
                                pos = KezaOrganizer.ValidateTextPosition(pos, DirectionPreference.None, KezaSheet.HideSystemText, false, false, false);
                            // isDirectlyOverSequence is false when the point is at or left of the
                            // sequence's start, as for points in the line's left margin.
                            isDirectlyOverSequence = startX < point.X;
                            return pos;
                        }
                        else
                        {
                            startX += seriesLength;
                        }
                        validSequenceNum++;
                    }
                }
                // The point is past every sequence. A br tag or a right-to-left sequence returns
                // its start position. Otherwise the sequence's end is returned, less one on a line
                // that wraps further. Example: a sequence at offset 10 with text "abc" gives 12
                // when the line wraps and 13 when it does not.
                sequenceClosestToPoint = lastSequence;
                isBefore = false;
                if (lastSequence.IsBrTag)
                    return lastSequence.Position;

                if (lastSequence.IsRTL)
                    return lastSequence.Position;

                return TextPosition.FromPosition(lastSequence.Position, lastSequence.Text.Length - (lastSequence.DoesNotWrapBeyondHere ? 0 : 1));
            }
            sequenceClosestToPoint = null;
            isBefore = logicalLineNumber == 0 && adjustedY <= 0;
            return new TextPosition(logicalLineNumber, isBefore ? 0 : Document.GetLogicalLine(logicalLineNumber).Length);
        }
    }
}
