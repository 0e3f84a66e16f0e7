/*
 * Handles keyboard editing for the sheet view: tab handling, paragraph and table-cell
 * justification, deletion next to the cursor or over a selection, and inserting typed text. Every
 * edit reads and rewrites the shared CursorInfo and goes through either Document directly or
 * KezaOrganizer.FtlHelper. The FtlHelper route is taken when system text is hidden and the range
 * is markdown outside math source. Multi-step edits are wrapped in
 * StartGroupingActions/StopGroupingActions pairs with matching names, so their document changes
 * are grouped together. UpdateTextPositionsHandler shifts the cursor anchors and popup positions
 * after each text change so that they keep pointing at the same text.
 */
using Ixlerio.Model;
using Keza.Model;
namespace Keza.View
{
    using CSharpMath.Editor;
    using Keza.Model;
    using SkiaSharp;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    public partial class KezaSheet : IKezaSheet, IDisposable
    {
        public void TabKeyPressed(bool leftward)
        {
            // Inside a table, Tab moves between cells instead of indenting. Outside a table, the
            // tab at the start of the line is changed through a snapshot of the current cursor
            // state.
            if (Document.IsTable(CursorInfo.SelectionStart.LogicalLineNumber))
                this.MoveCursor(leftward ? MoveCursorCommand.PreviousTableCell : MoveCursorCommand.NextTableCell, false, true);
            else
                ChangeTabAtStartOfLineReplacingTextLines(new CursorState(CursorInfo), leftward);
        }

        /// <summary>
        /// Computes the re-indented logical line and the cursor that goes with it, then writes both
        /// back through ReplaceTextLines. Both steps run inside one named action group.
        /// </summary>
        private void ChangeTabAtStartOfLineReplacingTextLines(CursorState cursorState, bool leftward)
        {
            // A single-line document never gets tab changes at the start of a line, so it returns
            // before any action group is opened.
            if (Document.IsSingleLine)
                return;
            this.StartGroupingActions(nameof(ChangeTabAtStartOfLineReplacingTextLines));
            var newLogicalLine = KezaOrganizer.FtlHelper.ChangeTabAtStartOfLine(cursorState, out CursorState newCursorState, leftward);
            KezaOrganizer.FtlHelper.ReplaceTextLines(KezaOrganizer, newLogicalLine, newCursorState);
            this.StopGroupingActions(nameof(ChangeTabAtStartOfLineReplacingTextLines));
        }

        /// <summary>
        /// Returns the justification a cell would have without its own markup. The table's start
        /// line yields Default, and any other row takes the justification stored for the column
        /// under position.Offset. Throws for positions outside a table.
        /// </summary>
        public Justification GetTableCellDefaultJustification(TextPosition position)
        {
            if (!Document.IsTable(position.LogicalLineNumber))
                throw new Exception($"{position} is not inside of a table cell");
            var tableInfo = this.ViewInfoCache.GetTableInfo(position.LogicalLineNumber);
            if (position.LogicalLineNumber == tableInfo.StartLine)
                return Justification.Default;
            var logicalLine = Document.GetLogicalLine(position.LogicalLineNumber);
            // Column boundaries come from the raw line text. GetColumnNumber maps the offset to
            // the column that contains it.
            var columnIndexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(logicalLine, false);
            var currentColumn = MarkdownParseUtilities.GetColumnNumber(columnIndexes, position.Offset);
            return tableInfo.GetColumnJustfication(currentColumn);
        }

        /// <summary>
        /// Cycles justification Left → Center → Right → Left for markdown documents. The current
        /// value comes from the paragraph text after its blockquote prefix is stripped, and falls
        /// back to the document default.
        /// </summary>
        public void SwitchSelectionJustification()
        {
            if (!Document.IsMarkdown)
                return;
            var startLine = CursorInfo.SelectionStart.LogicalLineNumber;
            var endLine = CursorInfo.SelectionEnd.LogicalLineNumber;
            var justification = Justification.Default;
            // Code lines and empty paragraphs are skipped. Because the value is overwritten on
            // each remaining iteration, the value from the last one is kept.
            for (var i = startLine; i <= endLine; i++)
            {
                if (Document.IsCode(i))
                    continue;
                Document.GetParagraphFromLogicalLine(startLine, out var result, out _,
                    out _);
                if (string.IsNullOrEmpty(result))
                    continue;
                MarkdownParseUtilities.GetBlockquoteLevel(result, out var sb);
                result = sb;
                justification = MarkdownParseUtilities.GetJustification(result, out _);
                if (justification == Justification.Default)
                {
                    justification = Document.DefaultJustification;
                }
            }
            // If nothing usable was found and the document default is also Default, there is
            // nothing to cycle, so the selection is left unchanged.
            if (justification == Justification.Default)
                return;
            var newJustification = Justification.Default;
            switch (justification)
            {
                case Justification.Left:
                    newJustification = Justification.Center;
                    break;
                case Justification.Center:
                    newJustification = Justification.Right;
                    break;
                case Justification.Right:
                    newJustification = Justification.Left;
                    break;
            }
            // Landing on the document's own default stores Default, so no explicit marker is
            // written. Example: with a Center default and a Left paragraph, the next value would
            // be Center, which becomes Default.
            if (newJustification == Document.DefaultJustification)
                newJustification = Justification.Default;
            SetJustification(newJustification);
        }

        /// <summary>
        /// Routes a justification change to one of three places. Several selected table cells are
        /// formatted one by one. A table selection that is not inside a single cell justifies the
        /// whole table. Anything else formats the selected paragraph text.
        /// </summary>
        public void SetJustification(Justification newJustification)
        {
            if (!Document.IsMarkdown)
                return;
            if (Document.IsTable(this.CursorState.SelectionStart.LogicalLineNumber))
            {
                if (this.AreTableCellsSelected(this.CursorState))
                {
                    // Each selected cell gets its own sub-organizer and cursor state. Only the
                    // justification argument is non-null, so other formatting stays as it is.
                    this.PerformActionOnMultipleTableCells(null, (subOrganizer, forceTurnOffFormatFlagType) =>
                        subOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(subOrganizer.CursorState,
                        null, null, newJustification, null, null, null, null, null, null));
                    return;
                }
                else if (!Document.IsRangeInTableCell(CursorState.SelectionStart, CursorState.SelectionEnd))
                {
                    KezaOrganizer.JustifyTable(CursorState.SelectionStart, newJustification);
                    return;
                }
            }
            // Plain text, or a range inside a single table cell, is formatted in place.
            KezaOrganizer.FtlHelper.ApplyFormattingReplacingTextLines(CursorState,
                null, null, newJustification, null, null, null, null, null, null);
        }

        /// <summary>
        /// Runs after each text change. It moves the three cursor anchors, the math preview
        /// position and the link popup position so that they stay on the same characters. Deletions
        /// collapse positions inside the removed span, and insertions shift positions by the
        /// inserted length.
        /// </summary>
        void UpdateTextPositionsHandler(object sender, TextChangesSummaryEventArgs e)
        {
            if (e.IsDeletion)
            {
                CursorInfo.Left = CursorInfo.Left.AdjustForDeletion(e.position, e.deletedToPosition);
                CursorInfo.Right = CursorInfo.Right.AdjustForDeletion(e.position, e.deletedToPosition);
                CursorInfo.Select = CursorInfo.Select.AdjustForDeletion(e.position, e.deletedToPosition);
                mathPreviewPosition = mathPreviewPosition.AdjustForDeletion(e.position, e.deletedToPosition);
                linkTargetPopupPosition = linkTargetPopupPosition.AdjustForDeletion(e.position, e.deletedToPosition);
            }
            else
            {
                CursorInfo.Left = CursorInfo.Left.AdjustForInsertion(e.position, e.insertedTextLength, Document);
                CursorInfo.Right = CursorInfo.Right.AdjustForInsertion(e.position, e.insertedTextLength, Document);
                CursorInfo.Select = CursorInfo.Select.AdjustForInsertion(e.position, e.insertedTextLength, Document);
                mathPreviewPosition = mathPreviewPosition.AdjustForInsertion(e.position, e.insertedTextLength, Document);
                linkTargetPopupPosition = linkTargetPopupPosition.AdjustForInsertion(e.position, e.insertedTextLength, Document);
            }
        }

        /// <summary>
        /// Implements Backspace (leftward) and Delete, with optional whole-word deletion. With no
        /// selection, the one-character range is widened past hidden system text or across an
        /// adjacent line macro before it is removed. Several table cases return without deleting so
        /// that the table structure stays intact.
        /// </summary>
        public void DeleteNextToCursor(bool leftward, bool deleteWord, bool isCut = false)
        {
            // CursorMoved is notified first, before any anchor is read.
            CursorMoved();
            var positionToDelete = leftward ? CursorInfo.Left : CursorInfo.Right;
            var logicalLineNumber = positionToDelete.LogicalLineNumber;
            if (!CursorInfo.SelectionExists)
            {
                var logicalLine = Document.GetLogicalLine(logicalLineNumber);
                if (Document.IsTable(logicalLineNumber))
                {
                    MarkdownParseUtilities.GetAttributesString(logicalLine, out _, out var tableAttributesLength);
                    // Index where the row's trailing attribute text begins. It acts as the row's
                    // logical end for forward delete.
                    var attributesLeftIndex = logicalLine.Length - tableAttributesLength;
                    if (positionToDelete.Offset == 0)
                    {
                        // Backspace at the start of a table row would merge it into the previous
                        // line. That is only allowed when the previous line is an empty non-table
                        // line.
                        if (leftward && logicalLineNumber > 0)
                        {
                            if (!Document.IsTable(logicalLineNumber - 1))
                            {
                                var precedingLine = Document.GetLogicalLine(logicalLineNumber - 1);
                                if (precedingLine.Length > 0)
                                    return;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                    else if (positionToDelete.Offset == attributesLeftIndex)
                    {
                        // Forward delete at the row's logical end is allowed only when the
                        // following line is an empty non-table line.
                        if (!leftward && logicalLineNumber < Document.LineCount - 1)
                        {
                            if (!Document.IsTable(logicalLineNumber + 1))
                            {
                                var followingLine = Document.GetLogicalLine(logicalLineNumber + 1);
                                if (followingLine.Length > 0)
                                    return;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                    // Refuses to delete a pipe delimiter, whether it is the character before the
                    // cursor (Backspace) or the one after it (Delete).
                    var pipeMatches = MarkdownParseUtilities.PipeRx.Matches(logicalLine);
                    foreach (Match match in pipeMatches)
                    {
                        if (leftward && match.Groups[1].Index == positionToDelete.Offset - 1)
                            return;
                        else if (!leftward && match.Groups[1].Index == positionToDelete.Offset)
                            return;
                    }
                }
                else if (Document.IsTable(logicalLineNumber + 1) && !leftward && positionToDelete.Offset == logicalLine.Length
                    && logicalLine.Length != 0)
                    return;
                else if (Document.IsTable(logicalLineNumber - 1) && leftward && positionToDelete.Offset == 0 && logicalLine.Length != 0)
                    return;
            }
            // For word deletion, the cursor is moved across the word so that the word range
            // becomes the selection that the branch below deletes.
            if (!CursorInfo.SelectionExists && deleteWord)
            {
                if (leftward)
                {
                    MoveCursor(MoveCursorCommand.LeftWord, true, true);
                }
                else
                {
                    // When forward deletion starts mid-word, the move can reach the start of the
                    // next word. Stepping back one character keeps the separator before that word.
                    var wasAtStartOfWord = Document.IsStartOfWord(KezaOrganizer.CursorState.Left);
                    MoveCursor(MoveCursorCommand.RightWord, true, true);
                    if (!wasAtStartOfWord && Document.IsStartOfWord(KezaOrganizer.CursorState.Right))
                        MoveCursor(MoveCursorCommand.LeftCharacter, true, true);
                }
            }
            var start = TextPosition.Undefined;
            var end = TextPosition.Undefined;
            var deletingLineMacroIndex = CursorInfo.SelectionStart.LogicalLineNumber;
            // A line macro next to the cursor is removed whole. This applies to Backspace at
            // offset 0 below a macro line, or to Delete at the line end above one.
            var shouldDeleteLineMacro = ((CursorInfo.SelectionStart.Offset == 0 && deletingLineMacroIndex > 0 && Document.IsLineMacro(deletingLineMacroIndex - 1)) && leftward)
                || ((CursorInfo.SelectionStart.Offset == Document.GetLineEnd(deletingLineMacroIndex).Offset && deletingLineMacroIndex < Document.LineCount - 1
                && Document.IsLineMacro(deletingLineMacroIndex + 1)) && !leftward);
            // Hidden-system-text deletes, and also cuts, go through FtlHelper unless the range
            // lies in math source or a line macro is being removed.
            var shouldHideMathSource = (KezaOrganizer.HideSystemText || isCut) && Document.IsMarkdownEnabled(CursorInfo.SelectionStart)
                && !Document.IsRangeInMathSource(CursorInfo.SelectionStart, CursorInfo.SelectionEnd, out _) && !shouldDeleteLineMacro;
            if (CursorInfo.SelectionExists)
            {
                start = CursorInfo.SelectionStart;
                end = CursorInfo.SelectionEnd;
                // A selection that covers whole table cells is handled entirely by
                // MaybeDeleteTableCells.
                if (MaybeDeleteTableCells(start, end))
                    return;
                // A multi-line selection that starts or ends in a table is widened to whole table
                // lines, so no row is left partly cut.
                if (start.LogicalLineNumber != end.LogicalLineNumber)
                {
                    if (Document.IsTable(start.LogicalLineNumber))
                        start = new TextPosition(start.LogicalLineNumber, 0);
                    if (Document.IsTable(end.LogicalLineNumber))
                        end = Document.GetLineEnd(end.LogicalLineNumber);
                }
            }
            else if (!shouldHideMathSource)
                {
                if (leftward)
                {
                    // Backspace removes one character before the cursor. ValidateTextPosition then
                    // moves the start leftward off any position that is not valid for the cursor
                    // in the current hidden-text mode.
                    start = TextPosition.FromPosition(positionToDelete, -1);
                    if (shouldDeleteLineMacro)
                        start = new TextPosition(start.LogicalLineNumber - 1, 0);
                    else
                        start = KezaOrganizer.ValidateTextPosition(start, DirectionPreference.Left, HideSystemText, true, false, false);
                    end = positionToDelete;
                }
                else
                {
                    end = TextPosition.FromPosition(positionToDelete, 1);
                    if (shouldDeleteLineMacro)
                        end = Document.GetLineEnd(end.LogicalLineNumber + 1);
                    else
                        end = KezaOrganizer.ValidateTextPosition(end, DirectionPreference.Right, HideSystemText, true, false, false);
                    start = positionToDelete;
                }
            }
            var cursorState = CursorState;
            bool didDeleteSomething;
            if (shouldHideMathSource)
            {
                CursorState cursorStateWhileHidingMath;
                // start stays Undefined when there is no selection and math source is hidden. In
                // that case FtlHelper works from the organizer's own cursor.
                if (start != TextPosition.Undefined)
                {
                    cursorStateWhileHidingMath = new CursorState(new CursorInfo() 
                    { Left = start, Right = start, Select = end});
                }
                else
                {
                    cursorStateWhileHidingMath = KezaOrganizer.CursorState;
                }
                KezaOrganizer.FtlHelper.DeleteTextReplacingTextLines(cursorStateWhileHidingMath, 
                    leftward, shouldDeleteLineMacro);
                didDeleteSomething = true;
            }
            else
            {
                // The cursor is collapsed to the deletion start before DeleteText. The saved
                // cursorState is used to restore it if nothing gets deleted.
                CursorInfo.Left = CursorInfo.Right = CursorInfo.Select = start;
                
                Document.DeleteText(start, end, cursorState, out didDeleteSomething, shouldDeleteLineMacro);
            }
            if (!didDeleteSomething)
            {
                SetCursorState(cursorState, false);
                return;
            }
            if(KezaPreferences.AnimateCursorDuringTyping)
                AnimateCursorTo(CursorState, false, false);
            MaybeScrollBasedOnCursorLocation();
        }

        internal void GetSelectedCells(TextPosition startPosition, TextPosition endPosition,
            out int minCol, out int minRow, out int maxCol, out int maxRow) =>
            sheetGeometry.GetSelectedCells(startPosition, endPosition, out minCol, out minRow,
            out maxCol, out maxRow);

        /// <summary>
        /// Returns true when start..end covers table cells and it has applied the deletion. When
        /// every column is selected, whole rows are deleted. When every row is selected, whole
        /// columns are deleted. Otherwise the cells are cleared, except for a single-row case that
        /// deletes the row.
        /// </summary>
        bool MaybeDeleteTableCells(TextPosition start, TextPosition end)
        {
            var selectedCellsExist = sheetGeometry.GetSelectedCells(start, end,
                out int minCol, out int minRow, out int maxCol, out int maxRow);
            if (selectedCellsExist)
            {
                // The geometry's column numbers are one higher than the table editor's column
                // indexes, so both bounds are lowered by one.
                minCol--;
                maxCol--;
                TableEditor.PerformAction(KezaOrganizer, ViewInfoCache, start.LogicalLineNumber,
                    (tableEditor) =>
                    {
                        if (minCol == 0 && maxCol == tableEditor.ColumnCount - 1)
                        {
                            for (var i = minRow; i <= maxRow; i++)
                            {
                                // Deletes at minRow each time because later rows shift up.
                                // Example: rows 2..4 means three deletions of row 2.
                                tableEditor.DeleteRow(minRow);
                            }
                        }
                        else if ((minRow == 0 || (minRow == 1 && tableEditor.IsHeaderRowEmpty))
                            && maxRow == tableEditor.RowCount - 1)
                        {
                            for (var i = minCol; i <= maxCol; i++)
                            {
                                tableEditor.DeleteColumn(minCol);
                            }
                        }
                        else
                        {
                            bool hasDeletedRow = false;
                            // A single row selected from column 0 up to the column that equals the
                            // line's column count minus 3 is treated as the whole row and deleted.
                            if(minRow == maxRow && minCol == 0)
                            {
                                var columns = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(start.LogicalLineNumber), false);
                                if(maxCol == columns.Length - 3)
                                {
                                    hasDeletedRow = true;
                                    tableEditor.DeleteRow(minRow);
                                }
                            }
                            if (!hasDeletedRow)
                            {
                                for (var i = minCol; i <= maxCol; i++)
                                {
                                    for (var j = minRow; j <= maxRow; j++)
                                    { 
                                        tableEditor.SetCell(i, j, "");
                                    }
                                }
                                // Clearing cells can change the widths of the columns, so the
                                // table size is recomputed after all cells are emptied.
                                tableEditor.UpdateTableSize();
                            }
                        }
                        // If the edit moved the cursor out of the table, it is placed in the
                        // top-left cell of the deleted range, as long as any columns remain.
                        if (tableEditor.ContainedCursorAtStart && !tableEditor.ContainsCursor && tableEditor.ColumnCount > 0)
                        {
                            tableEditor.SetCursorInCell(minCol, minRow);
                        }
                    });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scrolls so that the cursor line is visible with one line spacing of margin below and
        /// above. Example: Bottom 100, yCursorOffset 5, YOffsetFromView 20, spacing 4 and
        /// lineHeight 18 give Bottom 129 and Top 107.
        /// </summary>
        public void MaybeScrollBasedOnCursorLocation()
        {
            var cursorRect = sheetGeometry.GetCursorRectFromTextPosition(CursorInfo.Left, out float lineHeight, out float yCursorOffset, out _);
            var lineSpacing = NormalLineSpacing;
            cursorRect.Bottom += yCursorOffset + YOffsetFromView + lineSpacing;
            cursorRect.Top = cursorRect.Bottom - lineHeight - lineSpacing;
            KezaWrapperView.EnsureVisible(cursorRect);
        }

        /// <summary>
        /// Doesn't actually call MaybeScrollBasedOnCursorLocation; it computes the cursor rectangle the same way
        /// and then centers it in a view of the given height.
        /// </summary>
        public void TryCenterSelectionInView(float height)
        {
            // Worked example: with a cursor rectangle spanning 107..129 and a height of 600, the
            // center is 118. The requested area becomes -182..418, and the cursor's line is then
            // highlighted.
            var cursorRect = sheetGeometry.GetCursorRectFromTextPosition(CursorInfo.Left, out float lineHeight, out float yCursorOffset, out _);
            var halfLineSpacing = NormalLineSpacing;
            cursorRect.Bottom += yCursorOffset + YOffsetFromView + halfLineSpacing;
            cursorRect.Top = cursorRect.Bottom - lineHeight - halfLineSpacing;
            var adjustedCursorRect = cursorRect;
            var y = (adjustedCursorRect.Top + adjustedCursorRect.Bottom) / 2;
            var half = (float)(height * 0.5f);
            adjustedCursorRect.Top = y - half;
            adjustedCursorRect.Bottom = y + half;
            KezaWrapperView.EnsureVisible(adjustedCursorRect);
            HighlightLogicalLine(CursorInfo.Left.LogicalLineNumber);
        }


        public void SetCursorPosition(TextPosition position)
        {
            CursorInfo.Left = CursorInfo.Right = CursorInfo.Select = position;
        }

        /// <summary>
        /// Passed to undo so that the restored cursor is set directly, without the begin/end
        /// cursor-change bracket used by SetCursorState.
        /// </summary>
        void SetCursorStateCallbackForUndoRedoOperations(CursorState cursorState)
        {
            CursorInfo.Set(cursorState);
        }

        /// <summary>
        /// The Begin/EndPossibleCursorChange pair around the change lets the view react to the new
        /// cursor. shouldAnimate is passed to EndPossibleCursorChange inverted.
        /// </summary>
        public void SetCursorState(CursorState cursorState, bool shouldAnimate = false)
        {
            BeginPossibleCursorChange();
            CursorInfo.Set(cursorState);
            EndPossibleCursorChange(!shouldAnimate);
        }

        public bool DisableWordWrap => KezaOrganizer.DisableWordWrap;

        public object ImageStyle { get; private set; }

        /// <summary>
        /// Inserts typed or pasted text over the selection or marked text and returns the new
        /// cursor position. Some inputs are refused or redirected, and the cursor is returned
        /// unchanged for them. extraActionsTaken reports side edits such as added table columns,
        /// replaced returns, wrap rollback or text shortcuts. ignoreParagraphTypeChange is set when
        /// a shortcut rewrote the line.
        /// </summary>
        public TextPosition InsertTextReplacingSelection(string text, out bool extraActionsTaken,
                out bool ignoreParagraphTypeChange, bool isAutomation = false)
        {
            extraActionsTaken = false;
            ignoreParagraphTypeChange = false;
            if (Document.IsMarkdown)
            {
                // Typing over several selected table cells is ignored.
                if (AreTableCellsSelected(this.CursorState))
                {
                    return CursorInfo.Left;
                }
                bool isNewline = text == "\r" || text == "\n";
                // With hidden system text, text other than a newline cannot be typed onto rule,
                // page-break or code-fence lines, whose markup is not shown.
                if (HideSystemText && !isNewline)
                {
                    bool isRuler = MarkdownParseUtilities.IsHorizontalRule(Document.GetLogicalLine(this.CursorInfo.Left.LogicalLineNumber));
                    bool isPageBreak = MarkdownParseUtilities.IsPageBreak(Document.GetLogicalLine(this.CursorInfo.Left.LogicalLineNumber));
                    bool isCodeRegionBorder = MarkdownParseUtilities.IsCodeRegionBorder(Document.GetLogicalLine(this.CursorInfo.Left.LogicalLineNumber));
                    if (isRuler || isPageBreak || isCodeRegionBorder)
                    {
                        return CursorInfo.Left;
                    }
                }
            }
            this.BeginPossibleCursorChange();
            var oldCursorState = CursorState;
            CursorMoved();
            var selectionStart = CursorInfo.SelectionStart;
            var logicalLineIndex = selectionStart.LogicalLineNumber;
            if((text == "\r" || text == "\n"))
            {
                // Where newlines are not allowed, Enter inside such a range jumps to just past the
                // range's end instead of splitting it.
                if (Document.PreventNewlines(selectionStart))
                {
                    var rangesInLine = Document.GetInBoundsRangesForLine(selectionStart.LogicalLineNumber);
                    foreach (var range in rangesInLine)
                    {
                        if (range.Contains(selectionStart))
                        {
                            var rangeEnd = range.End;
                            SetCursorPosition(rangeEnd);
                            this.MoveCursor(MoveCursorCommand.RightCharacter, false, true);
                            return CursorInfo.Left;
                        }
                    }
                }
            }
            // Typing at either edge of a table row, outside the pipes, first adds a column so that
            // the text lands in a new cell. Text that already begins (or ends) with an unescaped
            // pipe is inserted as is.
            if (!CursorInfo.SelectionExists && text != "\r" && text != "\n" && Document.IsTable(logicalLineIndex))
            {
                var logicalLine = KezaOrganizer.Document.GetLogicalLine(this.CursorState.SelectionStart.LogicalLineNumber);
                var numCharactersInRow = logicalLine.Length;
                
                var attributesString = MarkdownParseUtilities.GetEndingAttributesTag(logicalLine, out _, out _);
                if (attributesString != null)
                {
                    // The row's logical end excludes any trailing attribute tag, so the right-edge
                    // check is made before the attributes.
                    numCharactersInRow = logicalLine.Length - attributesString.ToString().Length;
                }
                if(CursorInfo.SelectionStart.Offset == 0)
                {
                    if (!text.StartsWith("|", StringComparison.OrdinalIgnoreCase) ||
                        text.StartsWith(@"\|", StringComparison.OrdinalIgnoreCase))
                    {
                        ExecuteTableCommand(CursorInfo.SelectionStart, TableEditCommand.InsertColumn);
                        // The new column adds one character before the cursor on this line, so the
                        // insert point shifts right by one.
                        selectionStart = TextPosition.FromPosition(selectionStart, 1);
                        extraActionsTaken = true;
                    }
                }
                else if(CursorInfo.SelectionStart.Offset == numCharactersInRow)
                {
                    if (!text.EndsWith("|", StringComparison.OrdinalIgnoreCase) ||
                        text.EndsWith(@"\|", StringComparison.OrdinalIgnoreCase))
                    {
                        ExecuteTableCommand(CursorInfo.SelectionStart, TableEditCommand.InsertColumn);
                        extraActionsTaken = true;
                    }
                }
            }
            // Read-only ranges accept no text.
            if (Document.IsReadOnlyRange(CursorInfo.SelectionStart, CursorInfo.SelectionEnd,
                true, false))
                return CursorInfo.Left;

            // Groups the deletion of the selection and the insertion so that they act as one
            // action.
            StartGroupingActions(nameof(InsertTextReplacingSelection));
            TextPosition deleteFrom, deleteTo;
            // Marked (composing) text takes precedence over a normal selection as the span to
            // replace.
            if (CursorInfo.MarkedTextExists)
            {
                deleteFrom = CursorInfo.MarkStart;
                deleteTo = CursorInfo.MarkEnd;
            }
            else if (CursorInfo.SelectionExists)
            {
                deleteFrom = CursorInfo.SelectionStart;
                deleteTo = CursorInfo.SelectionEnd;
            }
            else
            {
                deleteFrom = deleteTo = null;
            }
            TextPosition newSelectionStart = null;
            var replacedReturnCharacter = false;
            // If HideSystemText is enabled, the document is an FTL document, and text is not being typed into a math section,
            // then delete the selected text and add the new text using the FTL equivalent methods.
            // Also, don't do this step if the action is being used for iterative automation testing, since we don't want
            // to have to go tag by tag through the text to detect the positions of math code, much less verify that it was going
            // to have the formatting or attributes that we wanted.
            if (!isAutomation && !CursorInfo.MarkedTextExists && KezaOrganizer.HideSystemText && Document.IsMarkdownEnabled(KezaOrganizer.CursorState.SelectionStart)
                && !Document.IsRangeInMathSource(KezaOrganizer.CursorState.SelectionStart, KezaOrganizer.CursorState.SelectionEnd, out var _))
            {
                if (deleteFrom != null)
                {
                    var newLogicalLine = KezaOrganizer.FtlHelper.DeleteText(KezaOrganizer.CursorState,
                        out var newCursorState, false, false, false);
                    KezaOrganizer.FtlHelper.ReplaceTextLines(KezaOrganizer, newLogicalLine, newCursorState);
                }
                if (text == "\n" || text == "\r" || text == MarkdownParseUtilities.BrTag
                    || text == MarkdownParseUtilities.NewlineTag)
                {
                    // Enter on a table line whose range is not inside one cell is inserted as raw
                    // text rather than through FtlHelper.
                    if (Document.IsTable(KezaOrganizer.CursorState.SelectionStart.LogicalLineNumber) &&
                        !Document.IsRangeInTableCell(KezaOrganizer.CursorState.SelectionStart,
                        KezaOrganizer.CursorState.SelectionEnd))
                    {
                        newSelectionStart = Document.InsertText(selectionStart, text, CursorState,
                            out _, out replacedReturnCharacter, false);
                    }
                    else
                    {
                        // Splits the formatted line through FtlHelper and puts the cursor at the
                        // position it reports. null is passed to ReplaceTextLines, and the cursor
                        // is set from newSelectionStart further below.
                        var newLogicalLine = KezaOrganizer.FtlHelper.InsertReturnCharacterUsingFormattedTextLines(text, KezaOrganizer.CursorState, out var newCursorState);
                        KezaOrganizer.FtlHelper.ReplaceTextLines(KezaOrganizer, newLogicalLine, null);
                        newSelectionStart = newCursorState.Left;
                    }
                }
                else
                {
                    var currentLogicalLine = Document.GetLogicalLine(CursorState.SelectionStart.LogicalLineNumber);
                    if(Document.IsCode(CursorState.SelectionStart.LogicalLineNumber) && currentLogicalLine.StartsWith("``")
                        && text == "`")
                    {
                        //If we're typing the final backtick in a few backticks, just want to delete the line and reset it as non-code.
                        var startPosition = new TextPosition(CursorState.SelectionStart.LogicalLineNumber, 0);
                        Document.DeleteText(startPosition, CursorState.SelectionStart, CursorState, out _);
                        KezaOrganizer.SetTopLevelStyle(ParagraphType.Normal);
                        newSelectionStart = CursorState.SelectionStart;
                    }
                    else
                    {
                        newSelectionStart = Document.InsertText(selectionStart, text, CursorState, out _, out replacedReturnCharacter, false);
                    }
                }
            }
            else // otherwise, if the text is not FTL or is in a math section, no special handling is needed.
            {
                if (deleteFrom != null)
                {
                    var oldCursorState2 = CursorState;
                    SetCursorPosition(deleteFrom);
                    Document.DeleteText(deleteFrom, deleteTo, oldCursorState2, out _);
                    // The insertion point is shifted to where it lies after the deleted span was
                    // removed.
                    selectionStart = selectionStart.AdjustForDeletion(deleteFrom, deleteTo);
                }
                if (!isAutomation)
                    newSelectionStart = Document.InsertText(selectionStart, text, CursorState, out _, out replacedReturnCharacter, false);
                else
                    newSelectionStart = Document.InsertTextForAutomation(selectionStart, text, CursorState, out _, out replacedReturnCharacter, false);
            }
            extraActionsTaken |= replacedReturnCharacter;
            // The final cursor is moved rightward off any position that is not valid in the
            // current hidden-text mode.
            newSelectionStart = KezaOrganizer.ValidateTextPosition(newSelectionStart, DirectionPreference.Right, HideSystemText, false, false, false);
            SetCursorPosition(newSelectionStart);
            CursorInfo.JustTypedSomething = true;
            this.StopGroupingActions(nameof(InsertTextReplacingSelection));
            ExtraCursorInfo.isIdealCursorXUpdateNeeded = true;
            MaybeScrollBasedOnCursorLocation();
            // Without word wrap, no text line may wrap. If any line group now has more than one
            // line, the insertion is undone and its redo is discarded. The insertion is retried
            // with one character fewer. Example: "abc" retries "ab", then "a", and a single
            // character that still wraps is dropped.
            if (this.KezaOrganizer.DisableWordWrap)
            {
                var textLineGroups = GetTextLineGroups(0, false, -1);
                foreach (var group in textLineGroups)
                {
                    if (group.Count > 1)
                    {
                        extraActionsTaken = true;
                        Document.PerformUndo(CursorState, SetCursorStateCallbackForUndoRedoOperations);
                        CursorInfo.Set(oldCursorState);
                        Document.ClearRedo();
                        if (text.Length > 1)
                            return InsertTextReplacingSelection(text.Substring(0, text.Length - 1), 
                                out _, out _);
                        else
                            return selectionStart;
                    }
                }
            }
            if (KezaPreferences.AnimateCursorDuringTyping)
            {
                AnimateCursorTo(CursorState, false, true);
            }
            if (!isAutomation)
            {
                // Text shortcuts can replace what was just typed. Before the replacement, every
                // open undo group is closed and pushed onto a stack, so that the replacement is
                // not nested inside the typing groups. Afterwards the groups are reopened in
                // reverse order of closing.
                var newText = GetTextShortcutResult(text, this.CursorState, out extraActionsTaken, out ignoreParagraphTypeChange);
                if (newText != null)
                {
                    extraActionsTaken = true;
                    ignoreParagraphTypeChange = true;
                    //wish I could just clear latest undo group here, but this seems
                    //to be the best way to handle that... try to not have overlapping grouping scope when inserting text.
                    Stack<string> grouping = new Stack<string>();
                    while (Document.IsUndoGroupingActive)
                    {
                        var activeAction = Document.ActiveUndoGroup;
                        StopGroupingActions(activeAction);
                        grouping.Push(activeAction);
                    }
                    // For this equation template, the four characters typed before the cursor are
                    // replaced with the template, and the formula between its dollar signs is
                    // selected. Example: with the cursor at offset 10, mathStart is 6 and the
                    // selection is 8..26 on the 22-character template.
                    if (newText == "$$c = \\sqrt{a^2+b^2}$$")
                    {
                        var textToReplaceInEquationTemplate = "\\$\\$";
                        var mathStart = new TextPosition(this.CursorInfo.SelectionStart.LogicalLineNumber, this.CursorInfo.SelectionStart.Offset - textToReplaceInEquationTemplate.Length);
                        var selectStart = new TextPosition(this.CursorInfo.SelectionStart.LogicalLineNumber, mathStart.Offset + 2);
                        var selectEnd = new TextPosition(this.CursorInfo.SelectionStart.LogicalLineNumber, mathStart.Offset + newText.Length - 2);

                        this.InsertTextReplacingRange(newText, mathStart, this.CursorInfo.SelectionStart, out _);

                        this.KezaOrganizer.SetSelection(selectStart, selectEnd, true);
                    }
                    else
                    {
                        // Any other shortcut result replaces everything on the line from offset 0
                        // up to the cursor.
                        this.InsertTextReplacingRange(newText,
                        new TextPosition(this.CursorInfo.SelectionStart.LogicalLineNumber, 0)
                            , this.CursorInfo.SelectionStart, out _);
                    }
                    while (grouping.Count > 0)
                    {
                        StartGroupingActions(grouping.Pop());
                    }
                }
            }
            EndPossibleCursorChange(false);
            return newSelectionStart;
        }
    }
}
