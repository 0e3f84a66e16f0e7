/*
 * Computes caret destinations for movement by wrapped line, logical line, sentence, word and table
 * cell, and also handles pointer-drag auto-scrolling, scroll compensation after image loads, fade
 * state and selection formatting for the sheet. The movement helpers take a TextPosition and
 * return a new one, reading line text from Document and wrapped-line layout from ViewInfoCache;
 * they never change the cursor themselves. ScrollLineToTop records the target line and time,
 * LineHeightChanged records the last height change, and ImageLoaded reads both, so the height
 * change must be reported before ImageLoaded for the same line. The formatting methods first call
 * CreateSelectionToApplyFormatting, then pass the value either to each selected table cell's
 * organizer through PerformActionOnMultipleTableCells or to the main organizer's FtlHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using SkiaSharp;

using WelreLio.Sys.Logging;
using WelreLio.SkiaCommon;

using Keza.Model;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.View
{
    public partial class KezaSheet : IKezaSheet
    {
        #region Public Methods (18) 

        public int GetGroupsOnLine(int logicalLineNumber)
        {
            // Delegates to the view info cache, so the count reflects whatever layout is currently
            // cached for that logical line.
            return ViewInfoCache.GetGroupsOnLine(logicalLineNumber);
        }

        #endregion Public Methods 

        #region Internal Methods (5) 

        /// <summary>
        /// Corrects the scroll when an image finishing its load changed the height of a line above
        /// the one most recently scrolled to the top, so that line stays in place.
        /// </summary>
        internal void ImageLoaded(TextPosition position)
        {
            if (SecondsSinceLastScrollLineToTop < 1.0d && lastScrollLineToTop != -1 && lastScrollLineToTop > position.LogicalLineNumber && lastLineHeightChangeLineNum == position.LogicalLineNumber)
            {
                SetOffsetNeededAfterHeightChange(lastLineHeightChangeDelta);
            }
        }

        /// <summary>
        /// Remembers only the most recent change; each call overwrites the previous line and delta
        /// that ImageLoaded compares against.
        /// </summary>
        internal void LineHeightChanged(int lineNum, float deltaHeight)
        {
            lastLineHeightChangeLineNum = lineNum;
            lastLineHeightChangeDelta = deltaHeight;
        }

        #endregion Internal Methods 

        #region Private Methods (18) 

        /// <summary>
        /// Timer handler that auto-scrolls while the pointer is held above or below the visible
        /// area during a drag.
        /// </summary>
        private void OnPointerScrollTimer(object source, EventArgs e)
        {
            // The stopwatch throttles scrolling to at most once per 20 ms; when it is not yet
            // running the first tick scrolls immediately.
            if (IsPointerPressing && (scrollTimerStopwatch.IsRunning == false || scrollTimerStopwatch.ElapsedMilliseconds >= 20.0d))
            {
                scrollTimerStopwatch.Restart();
                // Dividing by the organizer scale puts the visible rect in unscaled sheet units,
                // the same space as lastPointerY plus YOffsetFromView.
                var visible = KezaWrapperView.GetVisibleRect().Scale(1 / KezaOrganizer.Scale);
                var absolutePointerPosition = lastPointerY + YOffsetFromView;
                if (absolutePointerPosition < visible.Top)
                {
                    // A one-unit rect placed PointerScrollSpeed above the current top makes
                    // EnsureVisible scroll up by about that distance per tick.
                    visible.Top -= KezaViewConstants.PointerScrollSpeed;
                    visible.Bottom = visible.Top + 1;
                    KezaWrapperView.EnsureVisible(visible);
                }
                else if (absolutePointerPosition > visible.Bottom)
                {
                    // Mirror of the upward case: a one-unit rect PointerScrollSpeed below the
                    // bottom scrolls down.
                    visible.Bottom += KezaViewConstants.PointerScrollSpeed;
                    visible.Top = visible.Bottom - 1;
                    KezaWrapperView.EnsureVisible(visible);
                }
            }
        }

        /// <summary>
        /// Measured against UTC so the one-second window in ImageLoaded is not affected by local
        /// clock changes.
        /// </summary>
        private double SecondsSinceLastScrollLineToTop { get { return (DateTime.UtcNow - LastScrollLineToTopTime).TotalSeconds; } }

        /// <summary>
        /// Shifts the visible rect by the gap between its top and the top of the line's first
        /// position, then asks the wrapper to show it. Example: visible top 300 and line top 820
        /// give a difference of 520, so the rect moves down 520.
        /// </summary>
        public void ScrollLineToTop(int lineNum)
        {
            var visibleRect = KezaWrapperView.GetVisibleRect().Scale(1 / KezaOrganizer.Scale);
            var textPosition = new TextPosition(lineNum, 0);
            SKRect coveringRect = sheetGeometry.GetCoveringRectFromTextPosition(textPosition, out _);
            var difference = coveringRect.Top - visibleRect.Top;

            visibleRect.Offset(0, difference);
            KezaWrapperView.EnsureVisible(visibleRect);
            // Recorded for ImageLoaded, which compensates height changes above this line for one
            // second afterwards.
            lastScrollLineToTop = lineNum;
            LastScrollLineToTopTime = DateTime.UtcNow;
        }

        /// <summary>
        /// A zero delay sets the hidden-area alpha to 0 at once with the animation flag false; any
        /// other delay animates after the wait.
        /// </summary>
        public void FadeIn(int delayMillis)
        {
            if (delayMillis == 0)
            {
                SetHiddenAreaAlpha(0, false);
            }
            else
            {
                // Keeps IsFadedOut false during the delay, even though the alpha values still read
                // as faded out.
                isFadeInPending = true;
                KezaUtilities.ExecuteAfterDelay(delayMillis, () =>
                {
                    SetHiddenAreaAlpha(0, true);
                    isFadeInPending = false;
                });
            }
        }

        /// <summary>
        /// Unlike FadeIn, even a zero delay goes through ExecuteAfterDelay, and the pending flag
        /// makes IsFadedOutOrFading true at once.
        /// </summary>
        public void FadeOut(int delayMillis)
        {
            isFadeOutPending = true;
            KezaUtilities.ExecuteAfterDelay(delayMillis, () =>
            {
                SetHiddenAreaAlpha(1, true);
                isFadeOutPending = false;
            });
        }

        /// <summary>
        /// True only when both the current and destination alpha are 1 and no delayed fade-in is
        /// queued.
        /// </summary>
        public bool IsFadedOut => hiddenAreaAlpha == 1 && hiddenAreaDestAlpha == 1 && isFadeInPending == false;
        /// <summary>
        /// True as soon as a fade-out is requested or the destination alpha is 1, before the
        /// animation finishes.
        /// </summary>
        public bool IsFadedOutOrFading => hiddenAreaDestAlpha == 1 || isFadeOutPending;

        /// <summary>
        /// The scaled padding is cast to int, so any fractional part is truncated.
        /// </summary>
        public int TableCellPadding => (int)(this.Scale * KezaViewConstants.TableCellPadding);

        private void SetNeedsDisplay(SKRect rect)
        {
            // Passes this sheet along with the rect so the organizer knows which sheet needs
            // redrawing.
            KezaOrganizer.SetNeedsDisplay(this, rect);
        }

        /// <summary>
        /// Returns the character index nearest to x within the sequence; isBefore is true when the
        /// nearer edge is the right edge of the character hit. Left-to-right example with three
        /// 10-wide characters: x=17 hits the second character (10..20), 7 from the left and 3 from
        /// the right, so it returns 2 with isBefore true; x=12 returns 1 with isBefore false.
        /// </summary>
        public int FindCharacterClosest(TextSequence sequence, TextLine textLine, float x, out bool isBefore)
        {
            var leftEdge = 0.0f;
            // Text starting with a right-to-left character is measured from the end, since its
            // later characters sit further left.
            if (String.IsNullOrEmpty(sequence.Text) == false && WordBreaker.IsRTL(sequence.Text[0]))
            {
                // The width measured with -1 is used as the total; subtracting the width of the
                // first i characters gives the width of the trailing characters, which grows as i
                // falls.
                var sequenceWidth = MeasureText(sequence, textLine, -1);
                for (var i = sequence.Text.Length; i > 0; i--)
                {
                    // Example with a total of 30 and three 10-wide characters, x=12: i=3 gives 0,
                    // i=2 gives 10, i=1 gives 20 > 12; the distances are 2 and 8, so it returns
                    // Math.Min(2, 3) = 2 with isBefore false.
                    var width = sequenceWidth - MeasureText(sequence, textLine, i);
                    if (width > x)
                    {
                        var distanceFromLeftEdge = x - leftEdge;
                        var distanceFromRightEdge = width - x;
                        if (distanceFromLeftEdge < distanceFromRightEdge)
                        {
                            isBefore = false;
                            return Math.Min(i + 1, sequence.Text.Length);
                        }
                        else
                        {
                            isBefore = true;
                            return i;
                        }
                    }
                    leftEdge = width;
                }
                // x is past the left end of all right-to-left text.
                isBefore = false;
                return 0;
            }

            // Left-to-right: width of the first i characters; the first width beyond x locates the
            // character under x, spanning leftEdge to width.
            for (var i = 1; i < sequence.Text.Length + 1; i++)
            {
                var width = MeasureText(sequence, textLine, i);
                if (width > x)
                {
                    var distanceFromLeftEdge = x - leftEdge;
                    var distanceFromRightEdge = width - x;
                    if (distanceFromLeftEdge < distanceFromRightEdge)
                    {
                        isBefore = false;
                        return i - 1;
                    }
                    else
                    {
                        isBefore = true;
                        return i;
                    }
                }
                leftEdge = width;
            }
            // x lies beyond the whole sequence, or the text is empty, so the caret goes after the
            // last character.
            isBefore = false;
            return sequence.Text.Length;
        }

        /// <summary>
        /// Finds the start of the wrapped visual line holding position, but not before the start of
        /// the math source range or in-bounds range that contains it.
        /// </summary>
        private TextPosition GetPositionAtStartOfPhysicalLineOrCurrentBoundedArea(TextPosition position)
        {
            var positionFromMathSource = TextPosition.Undefined;
            // Inside math source and not already at its start, that range's start becomes the
            // lower limit.
            if (Document.IsInMathSource(position, out var range) && position > range.Start)
            {
                positionFromMathSource = range.Start;
            }

            // Lines with a bounding command use the in-bounds range holding the position, falling
            // back to the first range when none holds it.
            if (positionFromMathSource == TextPosition.Undefined && Document.LogicalLineContainsBoundingCommand(position.LogicalLineNumber))
            {
                var ranges = Document.GetInBoundsRangesForLine(position.LogicalLineNumber);
                var rangeNumber = TextRange.GetRangeNumberContainingPosition(position, ranges);
                if (rangeNumber == -1)
                {
                    rangeNumber = 0;
                }
                positionFromMathSource = ranges[rangeNumber].Start;
            }

            var textLineGroups = ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, false);
            // Default when no wrapped line qualifies: the start of the last line of the last
            // group.
            var greatestPosition = textLineGroups[textLineGroups.Count - 1][textLineGroups[textLineGroups.Count - 1].Count - 1].StartPosition;

            var foundPosition = false;
            for (var groupNum = 0; groupNum < textLineGroups.Count && !foundPosition; groupNum++)
            {
                var group = textLineGroups[groupNum];
                for (var lineNum = 0; lineNum < group.Count && !foundPosition; lineNum++)
                {
                    // A line that does not wrap further owns a position equal to its end; a
                    // wrapped line does not, so a position exactly at a wrap point belongs to the
                    // next visual line.
                    if ((group[lineNum].DoesNotWrapBeyondHere && group[lineNum].EndPosition >= position) || (!group[lineNum].DoesNotWrapBeyondHere && group[lineNum].EndPosition > position))
                    {
                        foundPosition = true;
                        greatestPosition = group[lineNum].StartPosition;
                        // Already at the start of a wrapped line, the move goes to offset 0 of the
                        // logical line instead.
                        if (greatestPosition == position)
                        {
                            greatestPosition = new TextPosition(position.LogicalLineNumber, 0);
                        }
                    }
                }
            }

            // Clamps the result so it never lies before the start of the current bounded area.
            if (positionFromMathSource != TextPosition.Undefined && greatestPosition < positionFromMathSource)
            {
                greatestPosition = positionFromMathSource;
            }
            return greatestPosition;
        }

        /// <summary>
        /// Mirror of the start search: finds the end of the wrapped visual line holding position,
        /// but not past the end of the math source or in-bounds range containing it.
        /// </summary>
        private TextPosition GetPositionAtEndOfPhysicalLineOrCurrentBoundedArea(TextPosition position)
        {
            var positionFromMathSource = TextPosition.Undefined;
            if (Document.IsInMathSource(position, out var range) && position < range.End)
            {
                positionFromMathSource = range.End;
            }

            if (positionFromMathSource == TextPosition.Undefined && Document.LogicalLineContainsBoundingCommand(position.LogicalLineNumber))
            {
                var ranges = Document.GetInBoundsRangesForLine(position.LogicalLineNumber);
                var rangeNumber = TextRange.GetRangeNumberContainingPosition(position, ranges);
                if (rangeNumber == -1)
                {
                    // With no containing range, the last range's end is used as the upper limit.
                    rangeNumber = ranges.Count - 1;
                }
                positionFromMathSource = ranges[rangeNumber].End;
            }

            var textLineGroups = ViewInfoCache.GetTextLineGroups(position.LogicalLineNumber, false);
            // Default when no wrapped line qualifies: the end of the last line of the last group.
            var leastPosition = textLineGroups[textLineGroups.Count - 1][textLineGroups[textLineGroups.Count - 1].Count - 1].EndPosition;

            var foundPosition = false;
            for (var groupNum = 0; groupNum < textLineGroups.Count && !foundPosition; groupNum++)
            {
                var group = textLineGroups[groupNum];
                for (var lineNum = 0; lineNum < group.Count && !foundPosition; lineNum++)
                {
                    if ((group[lineNum].DoesNotWrapBeyondHere && group[lineNum].EndPosition >= position) || (!group[lineNum].DoesNotWrapBeyondHere && group[lineNum].EndPosition > position))
                    {
                        foundPosition = true;
                        // A line ending in a br tag stops at the tag's position, leaving the caret
                        // before the tag.
                        if (group[lineNum].LastSequence.IsBrTag)
                        {
                            leastPosition = group[lineNum].LastSequence.Position;
                        }
                        else
                        {
                            // On a wrapped line the end is stepped back one, so the caret stays on
                            // this visual line instead of matching the next line's start.
                            leastPosition = group[lineNum].DoesNotWrapBeyondHere ? group[lineNum].EndPosition : TextPosition.FromPosition(group[lineNum].EndPosition, -1);
                            // Already at that end, the move continues to the full end of the
                            // logical line.
                            if (leastPosition == position)
                            {
                                leastPosition = new TextPosition(position.LogicalLineNumber, Document.GetLogicalLine(position.LogicalLineNumber).Length);
                            }
                        }
                    }
                }
            }

            // Clamps the result so it never lies past the end of the current bounded area.
            if (positionFromMathSource != TextPosition.Undefined && leastPosition > positionFromMathSource)
            {
                leastPosition = positionFromMathSource;
            }
            return leastPosition;
        }

        private TextPosition MovePositionByLine(TextPosition position, int delta)
        {
            if (delta != -1 && delta != 1)
            {
                throw new Exception("Invalid delta");
            }

            if (delta == 1)
            {
                var logicalLine = Document.GetLogicalLine(position.LogicalLineNumber);
                if (position.Offset == logicalLine.Length)
                {
                    if (position.LogicalLineNumber == Document.LineCount - 1)
                    {
                        return position;
                    }
                    logicalLine = Document.GetLogicalLine(position.LogicalLineNumber + 1);
                    return new TextPosition(position.LogicalLineNumber + 1, logicalLine.Length);
                }
                return new TextPosition(position.LogicalLineNumber, logicalLine.Length);
            }
            else
            {
                if (position.Offset == 0)
                {
                    if (position.LogicalLineNumber == 0)
                    {
                        return position;
                    }
                    return new TextPosition(position.LogicalLineNumber - 1, 0);
                }
                return new TextPosition(position.LogicalLineNumber, 0);
            }
        }

        /// <summary>
        /// Forward: at line end it jumps to the start of the next line; otherwise it scans to the
        /// next sentence-ending character, steps past it, then over any word characters. Example:
        /// "Hi. Go now." from offset 0 stops before '.', steps to 3, and ' ' ends the scan, giving
        /// 3.
        /// </summary>
        private TextPosition MovePositionBySentence(TextPosition position, int delta)
        {
            if (delta != -1 && delta != 1)
            {
                throw new Exception("Invalid delta");
            }

            var logicalLine = Document.GetLogicalLine(position.LogicalLineNumber);
            if (delta == 1)
            {
                if (position.Offset == logicalLine.Length)
                {
                    if (position.LogicalLineNumber == Document.LineCount - 1)
                    {
                        return position;
                    }
                    return new TextPosition(position.LogicalLineNumber + 1, 0);
                }
                var i = position.Offset;
                while (true)
                {
                    WordBreaker.GetLeftRightCharacters(logicalLine, i, out var left, out var right);
                    if (WordBreaker.IsEndOfSentenceCharacter(right) || i == logicalLine.Length)
                    {
                        break;
                    }
                    i++;
                }
                // Steps over the sentence-ending character itself when the scan stopped on one
                // rather than at the line end.
                if (i < logicalLine.Length)
                {
                    i++;
                }
                while (true)
                {
                    WordBreaker.GetLeftRightCharacters(logicalLine, i, out var left, out var right);
                    if (!WordBreaker.IsWordCharacter(right) || i == logicalLine.Length)
                    {
                        break;
                    }
                    i++;
                }
                return new TextPosition(position.LogicalLineNumber, i);
            }
            else
            {
                // Backward from offset 0 goes to the end of the previous line, or stays put on the
                // first line.
                if (position.Offset == 0)
                {
                    if (position.LogicalLineNumber == 0)
                    {
                        return position;
                    }
                    var previousLogicalLine = Document.GetLogicalLine(position.LogicalLineNumber - 1);
                    return new TextPosition(position.LogicalLineNumber - 1, previousLogicalLine.Length);
                }
                var i = position.Offset;
                // Scans left until the character to the left ends a sentence or the line start is
                // reached.
                while (true)
                {
                    WordBreaker.GetLeftRightCharacters(logicalLine, i, out var left, out var right);
                    if (WordBreaker.IsEndOfSentenceCharacter(left) || i == 0)
                    {
                        break;
                    }
                    i--;
                }
                return new TextPosition(position.LogicalLineNumber, i);       
            }
        }

        /// <summary>
        /// Moves by word within the logical line, crossing to the adjacent line only from its end
        /// or start. It collects every stop on the line in ascending order, then forward picks the
        /// first stop after the offset and backward picks the last stop before it.
        /// </summary>
        private TextPosition MovePositionByWordUnvalidated(TextPosition position, int delta, bool alwaysExcludeSpaceAtEnd = false)
        {
            if (delta != -1 && delta != 1)
            {
                throw new Exception("Invalid delta");
            }

            var logicalLine = Document.GetLogicalLine(position.LogicalLineNumber);
            if (delta == 1)
            {
                if (position.Offset == logicalLine.Length)
                {
                    if (position.LogicalLineNumber == Document.LineCount - 1)
                    {
                        return position;
                    }
                    return new TextPosition(position.LogicalLineNumber + 1, 0);
                }
            }
            else
            {
                if (position.Offset == 0)
                {
                    if (position.LogicalLineNumber == 0)
                    {
                        return position;
                    }
                    var previousLogicalLine = Document.GetLogicalLine(position.LogicalLineNumber - 1);
                    return new TextPosition(position.LogicalLineNumber - 1, previousLogicalLine.Length);
                }
            }


            var inTable = Document.IsTable(position.LogicalLineNumber);
            List<int> pipeIndexes = null;
            if (inTable)
            {
                // In table lines, the group-1 index of each pipe match is kept so stops can be
                // added on either side of each pipe.
                pipeIndexes = MarkdownParseUtilities.PipeRx.Matches(logicalLine).Cast<Match>().Select(m => m.Groups[1].Index).ToList();
            }

            var possiblePositions = new List<int>();
            // The preference decides whether a forward word move ends after the trailing spaces;
            // alwaysExcludeSpaceAtEnd overrides it.
            bool includeSpaceAtEnd = KezaPreferences.MoveRightByWordIncludesSpace && !alwaysExcludeSpaceAtEnd;
            bool movePastWordBeforeSpace = !includeSpaceAtEnd && delta == 1;
            // Backward moves always stop at word starts after whitespace. Example "ab cd": without
            // the space, forward stops are 0, 2, 5; with it, or backward, they are 0, 3, 5.
            bool movePastSpaceAfterWord = includeSpaceAtEnd || delta == -1;
            for (var i = 0; i < logicalLine.Length + 1; i++)
            {
                // Both line ends are always stops, which guarantees a result for any offset inside
                // the line.
                if (i == 0 || i == logicalLine.Length)
                {
                    possiblePositions.Add(i);
                }
                else 
                {
                    if (inTable)
                    {
                        // Positions on either side of a pipe are stops, so word moves halt at cell
                        // borders.
                        if (pipeIndexes.Contains(i - 1) || pipeIndexes.Contains(i))
                        {
                            possiblePositions.Add(i);
                            continue;
                        }
                    }

                    var left = logicalLine[i - 1];
                    var right = logicalLine[i];

                    var leftIsWord = WordBreaker.IsWordCharacter(left);
                    var rightIsWord = WordBreaker.IsWordCharacter(right);
                    var leftIsWhite = WordBreaker.IsWhitespace(left);
                    var rightIsWhite = WordBreaker.IsWhitespace(right);
                    var leftIsPunctuation = WordBreaker.IsPunctuation(left);
                    var rightIsPunctuation = WordBreaker.IsPunctuation(right);

                    // Word/punctuation changes are always stops; whitespace boundaries are added
                    // only in the direction chosen by the flags above.
                    if 
                    (
                        (leftIsWord && rightIsPunctuation)
                     || (leftIsPunctuation && rightIsWord)
                     || (movePastSpaceAfterWord && ((leftIsWhite && rightIsWord)
                                                 || (leftIsWhite && rightIsPunctuation)))
                     || (movePastWordBeforeSpace && ((leftIsWord && rightIsWhite)
                                                  || (leftIsPunctuation && rightIsWhite)))                     
                     )
                    {
                        possiblePositions.Add(i);
                    }
                }
            }

            if (delta == 1)
            {
                foreach (var possiblePosition in possiblePositions)
                {
                    if (possiblePosition > position.Offset)
                    {
                        return new TextPosition(position.LogicalLineNumber, possiblePosition);
                    }
                }
            }
            else
            {
                var lastPossiblePosition = -1;
                foreach (var possiblePosition in possiblePositions)
                {
                    
                    // The first stop at or beyond the offset ends the search; the stop before it
                    // is returned. Example "ab cd" backward from 5 returns 3.
                    if (possiblePosition >= position.Offset)
                    {
                        return new TextPosition(position.LogicalLineNumber, lastPossiblePosition);
                    }
                    lastPossiblePosition = possiblePosition;
                }
            }

            // Because 0 and the line length are always stops and the line-end cases returned
            // earlier, this is reached only when the offset exceeds the line length.
            logger.Warn(LogMessage.Create($"Logical error in MovePositionByWordUnvalidated for '{logicalLine}' delta:'{delta}' offset:'{position.Offset}'"));

            if (delta == 1)
            {
                return new TextPosition(position.LogicalLineNumber, possiblePositions.Last());
            }
            else
            {
                return new TextPosition(position.LogicalLineNumber, possiblePositions.First());
            }
        }

        /// <summary>
        /// Moves to the start index of the neighbouring table cell, wrapping to the first cell of
        /// the next table line or the last cell of the previous one; it returns the position
        /// unchanged when that neighbouring line is not a table. It throws when the delta is not ±1
        /// or the line is not a table.
        /// </summary>
        private TextPosition MovePositionByTableCell(TextPosition position, int delta)
        {
            if (delta != -1 && delta != 1)
            {
                throw new Exception("Invalid delta");
            }

            if (Document.IsTable(position.LogicalLineNumber) == false)
            {
                throw new Exception("Attempt to move by cell outside of a table");
            }

            var pipeIndexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(Document.GetLogicalLine(position.LogicalLineNumber), false);
            var columnNumber = MarkdownParseUtilities.GetColumnNumber(pipeIndexes, position.Offset);

            var lineNumber = position.LogicalLineNumber;
            var destColumnNumber = columnNumber + delta;
            // The column-index array has one more entry than there are cells, so the last valid
            // cell number is Length - 2.
            if (destColumnNumber < 0 || destColumnNumber >= pipeIndexes.Length - 1)
            {
                lineNumber += delta;
                if (!Document.IsTable(lineNumber))
                {
                    return position;
                }
                pipeIndexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(Document.GetLogicalLine(lineNumber), false);
                if (delta == -1)
                {
                    // Wrapping backward lands on the last cell of the previous line, Length - 2.
                    destColumnNumber = pipeIndexes.Length - 2;
                }
                else
                {
                    destColumnNumber = 0;
                }
            }
            // The caret is placed at the column index returned for the destination cell.
            return new TextPosition(lineNumber, pipeIndexes[destColumnNumber]);
        }

        /// <summary>
        /// Applies a paragraph type to the selection, or to each selected table cell, keeping the
        /// first selected line's justification, blockquote level and tab count unless the type is
        /// Code.
        /// </summary>
        internal void SetTopLevelStyle(ParagraphType paragraphType, CursorState cursorState)
        {
            // HR is never applied through this path.
            if (paragraphType == ParagraphType.HR)
            {
                return;
            }
            if (paragraphType == ParagraphType.Code)
            {
                // Code is refused when any selected line is a table.
                for (var i = cursorState.SelectionStart.LogicalLineNumber; i <= cursorState.SelectionEnd.LogicalLineNumber; i++)
                {
                    if (Document.IsTable(i))
                    {
                        return;
                    }
                }
            }

            Justification? lineJustification = null;
            int? lineBlockQuoteLevel = null;
            int? lineTabCount = null;
            // For non-code types, the first selected line is parsed so its justification,
            // blockquote level and tab count are passed through with the new type; for Code they
            // stay null.
            if (paragraphType != ParagraphType.Code)
            {
                MarkdownParseUtilities.GetParagraphType(Document.GetLogicalLine(cursorState.SelectionStart.LogicalLineNumber), Document.IsTable(cursorState.SelectionStart.LogicalLineNumber), out var lineJustificationVal, out var lineBlockQuoteLevelVal, out var lineParagraphType, out var lineTabCountVal);
                lineJustification = lineJustificationVal;
                lineBlockQuoteLevel = lineBlockQuoteLevelVal;
                lineTabCount = lineTabCountVal;
            }

            if (AreTableCellsSelected(cursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, paragraphType, lineJustification, lineBlockQuoteLevel, lineTabCount, null, null, null, null, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(cursorState, null, paragraphType, lineJustification, lineBlockQuoteLevel, lineTabCount, null, null, null, null, null);
            }            
        }

        /// <summary>
        /// Makes a selection to format when there is none: with selectRightOfCursorOnly and text to
        /// the right, it extends one word right; otherwise it selects the word only when the caret
        /// is mid-word.
        /// </summary>
        private void CreateSelectionToApplyFormatting(bool selectRightOfCursorOnly = false)
        {
            if (!CursorState.SelectionExists)
            {
                // The length excludes the placeholder, so a caret before only the placeholder does
                // not extend right.
                if (selectRightOfCursorOnly && Document.GetLogicalLineLengthExcludingPlaceHolder(CursorState.SelectionStart.LogicalLineNumber) > CursorState.SelectionStart.Offset)
                {
                    MoveCursor(MoveCursorCommand.RightWord, true, false); 
                }
                else
                {
                    // Between words nothing is selected, and the formatting is applied to the
                    // caret state as it stands.
                    if (Document.IsMidWord(CursorState.SelectionStart))
                    {
                        SelectAdjacentText(false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Passes only the color in the foreground-color argument; every other formatting argument
        /// is null.
        /// </summary>
        public void ApplyColorToSelection(SKColor color)
        {
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, null, null, color, null, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, null, null, color, null, null);
            }
        }

        /// <summary>
        /// Same flow as ApplyColorToSelection, but the color goes into the background-color
        /// argument.
        /// </summary>
        public void ApplyBackgroundColorToSelection(SKColor color)
        {
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, null, null, null, color, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, null, null, null, color, null);
            }
        }

        /// <summary>
        /// Passes only the font family; every other formatting argument is null.
        /// </summary>
        public void ApplyFontFamilyToSelection(string fontFamily)
        {
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, fontFamily, null, null, null, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, fontFamily, null, null, null, null);
            }
        }

        /// <summary>
        /// Passes the font size string unchanged; every other formatting argument is null.
        /// </summary>
        public void ApplyFontSizeToSelection(string fontSize)
        {        
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, null, fontSize, null, null, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, null, fontSize, null, null, null);
            }
        }

        /// <summary>
        /// Same argument as ApplyColorToSelection, but SKColor.Empty is passed as the color.
        /// </summary>
        public void RemoveColorFromSelection() 
        {
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, null, null, SKColor.Empty, null, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, null, null, SKColor.Empty, null, null);
            }
        }

        /// <summary>
        /// Same argument as ApplyBackgroundColorToSelection, but SKColor.Empty is passed as the
        /// color.
        /// </summary>
        public void RemoveBackgroundColorFromSelection()
        {
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, null, null, null, SKColor.Empty, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, null, null, null, SKColor.Empty, null);
            }
        }

        /// <summary>
        /// Same argument as ApplyFontFamilyToSelection, but a zero-length family name is passed.
        /// </summary>
        public void RemoveFontFamilyFromSelection()
        {            
            CreateSelectionToApplyFormatting();
            if (AreTableCellsSelected(CursorState))
            {
                PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) => subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState, null, null, null, null, null, "", null, null, null, null));
            }
            else
            {
                KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState, null, null, null, null, null, "", null, null, null, null);
            }
        }

        #endregion Private Methods 
    }
}
