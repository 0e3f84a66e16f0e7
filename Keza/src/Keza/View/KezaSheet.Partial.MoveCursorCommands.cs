/*
 * Works out where a movement command would put the cursor without moving it. Horizontal and
 * line-boundary commands flag the remembered ideal column for an update. Vertical commands instead
 * aim at that column and probe the layout by y until they land past the current row. Every result
 * is finally passed through KezaOrganizer.ValidateTextPosition with a direction preference matched
 * to the command.
 */
using System;
using System.Linq;
using Keza.Model;
using SkiaSharp;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

using static Keza.View.KezaViewConstants;
using Ixlerio.Model;

namespace Keza.View
{
    public partial class KezaSheet: IKezaSheet
    {
        #region Navigation in Document

        public TextPosition GetTextPositionAfterMoveCursorCommand(MoveCursorCommand command, TextPosition startPosition)
        {
            bool isPressingLeft = leftwardMoveCursorCommands.Contains(command);
            bool isPressingRight = rightwardMoveCursorCommands.Contains(command);
            bool isPressingUp = upwardMoveCursorCommands.Contains(command);
            bool isPressingDown = downwardMoveCursorCommands.Contains(command);
            var outPosition = startPosition;
            SKRect curRect = sheetGeometry.GetCursorRectFromTextPosition(startPosition);
            var curPointInWrapper = new SKPoint(curRect.MidX, curRect.MidY);
            // The ideal column is kept separately for the left and right ends, and the end that
            // matches the direction of travel is used.
            float idealX = (isPressingLeft || isPressingUp) ? ExtraCursorInfo.idealCursorXLeft: ExtraCursorInfo.idealCursorXRight;
            float extra;
            // A page jump is the visible height minus two rows: an 800 px view with 20 px rows
            // jumps 760 px.
            int pageJump = (int)KezaWrapperView.GetVisibleRect().Height - NormalRowHeight * 2;
            switch (command)
            {
                case MoveCursorCommand.LeftCharacter:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = TextPosition.FromPosition(outPosition, -1);
                    break;
                case MoveCursorCommand.LeftWord:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = MovePositionByWordUnvalidated(outPosition, -1);
                    break;
                case MoveCursorCommand.LeftSentence:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = MovePositionBySentence(outPosition, -1);
                    break;
                case MoveCursorCommand.StartOfLine:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = GetPositionAtStartOfPhysicalLineOrCurrentBoundedArea(outPosition);
                    // At offset 0 on a markdown line with a paragraph prefix, Home toggles between
                    // 0 and the end of the prefix. With a 2-character prefix, offset 10 goes to 2,
                    // offset 2 goes to 0, and offset 0 goes to 2.
                    if (outPosition.Offset == 0)
                    {
                        var logicalLine = Document.GetLogicalLine(outPosition.LogicalLineNumber);
                        var paragraphPrefixLength = Document.IsText ? 0 : MarkdownParseUtilities.GetParagraphPrefixLength(logicalLine);
                        if (paragraphPrefixLength > 0) // No support for left of tabbed lines
                        {
                            // Text documents have no markdown prefixes so this doesn't apply anyway
                            if (startPosition == outPosition)
                            {
                                // Go to the right side if already at the position
                                outPosition = new TextPosition(outPosition.LogicalLineNumber, paragraphPrefixLength);
                            }
                            else if (startPosition.Offset > paragraphPrefixLength)
                            {
                                // Otherwise go to the left if we're at the right
                                outPosition = new TextPosition(outPosition.LogicalLineNumber, paragraphPrefixLength);
                            }
                        }
                        else if (!KezaPreferences.AllowCursorLeftOfTabs)
                        {
                            var tabCount = MarkdownParseUtilities.GetTabCount(logicalLine);
                            if (tabCount > outPosition.Offset)
                                outPosition = new TextPosition(outPosition.LogicalLineNumber, tabCount);
                        }
                    }
                    break;
                case MoveCursorCommand.RightCharacter:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = TextPosition.FromPosition(outPosition, 1);
                    break;
                case MoveCursorCommand.RightWord:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = MovePositionByWordUnvalidated(outPosition, 1);
                    break;
                case MoveCursorCommand.RightSentence:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = MovePositionBySentence(outPosition, 1);
                    break;
                case MoveCursorCommand.EndOfLine:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = GetPositionAtEndOfPhysicalLineOrCurrentBoundedArea(outPosition);
					break;
				case MoveCursorCommand.UpLine:
				case MoveCursorCommand.DownLine:
				case MoveCursorCommand.UpPage:
				case MoveCursorCommand.DownPage:
                    // A line move probes a quarter row away and a page move probes pageJump away,
                    // at the ideal column. The probe is accepted only if the caret's real midline
                    // moved strictly past the current one in the travel direction.
                    int directionOffset = isPressingDown ? 1 : -1;
                    if (command == MoveCursorCommand.DownLine || command == MoveCursorCommand.UpLine)
                    {
                        extra = NormalRowHeight * 0.25f;
                    }
                    else
                    {
                        extra = pageJump;
                    }
					outPosition = sheetGeometry.GetTextPositionFromPoint(idealX, curPointInWrapper.Y + extra * directionOffset);
					outPosition = KezaOrganizer.ValidateTextPosition(outPosition, DirectionPreference.None, HideSystemText);
					float realY = sheetGeometry.GetCursorRectFromTextPosition(outPosition).MidY;
                    int iterateCount = 0;

                    bool tooManyIterations = false;
					while ((isPressingDown && realY <= curPointInWrapper.Y) || (!isPressingDown && realY >= curPointInWrapper.Y))
                    {

                        bool hasFoundAtleastOneValidHiddenLine = false;
                        int logicalLineNumber;
                        float yInLine;
                        // The probe y is converted to view-cache coordinates by removing YOffset.
                        // While that lands on a hidden line, the probe keeps stepping 10 px
                        // further until it leaves the hidden lines.
                        logicalLineNumber = ViewInfoCache.GetLogicalLineNumberAtY(curPointInWrapper.Y + extra * directionOffset - YOffset, out yInLine);
                        
                        if (KezaOrganizer.IsHidden(logicalLineNumber))
                        {
                            hasFoundAtleastOneValidHiddenLine = true;
                            while (KezaOrganizer.IsHidden(logicalLineNumber))
                            {
                                extra += 10;
                                logicalLineNumber = ViewInfoCache.GetLogicalLineNumberAtY(curPointInWrapper.Y + extra * directionOffset - YOffset, out yInLine);
                            }
                        }

                        if (!hasFoundAtleastOneValidHiddenLine)
                        {
                            // When no hidden line was involved, the probe still advances 10 px, so
                            // every iteration moves it further away.
                            extra += 10;
                        }

                        outPosition = sheetGeometry.GetTextPositionFromPoint(idealX, curPointInWrapper.Y + extra * directionOffset);
                        outPosition = KezaOrganizer.ValidateTextPosition(outPosition, DirectionPreference.None, HideSystemText);
                        realY = sheetGeometry.GetCursorRectFromTextPosition(outPosition).MidY;

                        ++iterateCount;
                        // The search stops after 100 probes. Without the cap, a probe that can
                        // never get past the current row, as at a section edge, would never end
                        // the loop.
                        if (iterateCount == 100)
                        {
                            tooManyIterations = true;
                            break;
                        }
                    }

                    // After hitting the cap, the cursor jumps to the section's end (or start) only
                    // if it started on or beyond that line. Otherwise the last probed position
                    // stands.
                    if (tooManyIterations)
                    {
                        if (isPressingDown)
                        {
                            var lastPosition = Document.EndPosition(Document.GetSectionId(startPosition));
                            if (startPosition.LogicalLineNumber >= lastPosition.LogicalLineNumber)
                            {
                                ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                                outPosition = lastPosition;
                            }
                        }
                        else
                        {
                            var lastPosition = Document.StartPosition(Document.GetSectionId(startPosition));
                            if (startPosition.LogicalLineNumber <= lastPosition.LogicalLineNumber)
                            {
                                ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                                outPosition = lastPosition;
                            }
                        }
                    }
                    break;

				case MoveCursorCommand.UpParagraph:
					// Paragraph moves step by logical line and leave the ideal column as it is.
					outPosition = MovePositionByLine(outPosition, -1);
					break;
				case MoveCursorCommand.DownParagraph:
					outPosition = MovePositionByLine(outPosition, 1);
					break;

				case MoveCursorCommand.StartOfDocument:
                    {
                        ExtraCursorInfo.isIdealCursorXUpdateNeeded = true; 
                        var inBoundsRanges = Document.GetInBoundsRanges();
                        var curRangeIndex = TextRange.GetRangeNumberContainingPosition(startPosition, inBoundsRanges);
                        // A start outside every in-bounds range falls back to the first range here
                        // and to the last range for EndOfDocument.
                        if (curRangeIndex == -1)
                        {
                            curRangeIndex = 0;
                        }
                        outPosition = inBoundsRanges[curRangeIndex].Start;
                    }
                    break;
                case MoveCursorCommand.EndOfDocument:
                    {
                        ExtraCursorInfo.isIdealCursorXUpdateNeeded = true; 
                        var inBoundsRanges = Document.GetInBoundsRanges();
                        var curRangeIndex = TextRange.GetRangeNumberContainingPosition(startPosition, inBoundsRanges);
                        if (curRangeIndex == -1)
                        {
                            curRangeIndex = inBoundsRanges.Count - 1;
                        }
                        outPosition = inBoundsRanges[curRangeIndex].End;
                    }
                    break;
                case MoveCursorCommand.NextTableCell:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = MovePositionByTableCell(outPosition, 1);
                    break;
                case MoveCursorCommand.PreviousTableCell:
                    ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
                    outPosition = MovePositionByTableCell(outPosition, -1);
                    break;
            }
            DirectionPreference dirPref;
            // The document end is validated with a left preference and the document start with a
            // right preference. Other horizontal moves prefer their own direction, and vertical
            // moves have no preference.
            if (command == MoveCursorCommand.EndOfDocument)
                dirPref = DirectionPreference.Left;
            else if (command == MoveCursorCommand.StartOfDocument)
                dirPref = DirectionPreference.Right;
            else if (isPressingLeft)
                dirPref = DirectionPreference.Left;
			else if (isPressingRight)
				dirPref = DirectionPreference.Right;
			else
                dirPref = DirectionPreference.None;
            outPosition = KezaOrganizer.ValidateTextPosition(outPosition, dirPref, HideSystemText);
            return outPosition;
        }

        #endregion
    }
}
