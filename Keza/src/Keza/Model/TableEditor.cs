/*
 * Edits a pipe-delimited table as a grid of cell strings keyed by column and row, then writes the
 * whole table back over its original lines. In editing mode the constructor first inserts cursor
 * marker strings into the document. It then reads each table line into the cells dictionary, so
 * the markers ride inside cell text through every insert, delete, move, swap and justify.
 * UpdateDocument rebuilds the text, strips the markers, replaces the original span and turns the
 * marker offsets back into a selection. PerformAction wraps construction, the edit and
 * UpdateDocument in one action group. Justification lives as tags inside cell text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Keza.View;
using Ixlerio.Model;
using Ixlerio.View;

namespace Keza.Model
{
    internal class TableEditor
    {
        /// <summary>
        /// Gives the table's start and end logical lines and maps positions to table rows; its
        /// StartLine is also part of every cell key.
        /// </summary>
        private readonly TableInfo tableInfo;
        private readonly IKezaOrganizer kezaOrganizer;
        /// <summary>
        /// Both counts are derived from the largest column and row keys by UpdateTableSize, so they
        /// lag behind the dictionary until that runs; SwapCells does not call it.
        /// </summary>
        private int columnCount;
        private int rowCount;
        /// <summary>
        /// True from construction in editing mode until UpdateDocument has run once; UpdateDocument
        /// throws when it is false.
        /// </summary>
        private bool isSetupForEdits;
        /// <summary>
        /// Span replaced by UpdateDocument, from column 0 of the first table line to the end of the
        /// last; captured once in the constructor and not moved by later edits.
        /// </summary>
        private readonly TextPosition originalStartPosition;
        private readonly TextPosition originalEndPosition;
        /// <summary>
        /// Read from the first table line and written back as a tag in front of the first row.
        /// </summary>
        private readonly Justification tableJustification;
        /// <summary>
        /// Column widths, addressed as column index + 1 (as MoveColumn and DeleteColumn use them),
        /// applied after the text is replaced.
        /// </summary>
        private readonly TableAttributes attributes;

        private Document Document => kezaOrganizer.Document;

        private CursorState CursorState => kezaOrganizer.CursorState;

        public int ColumnCount => columnCount;

        public int RowCount => rowCount;

        /// <summary>
        /// A missing key means the row has no cell there, which differs from an empty string and
        /// decides how many pipes BuildTextFromCells writes for that row.
        /// </summary>
        private readonly Dictionary<TableCellLocation, string> cells = new Dictionary<TableCellLocation, string>();

        /// <summary>
        /// Looks the table layout up in the cache and hands over to the overload below.
        /// </summary>
        internal static void PerformAction(IKezaOrganizer kezaOrganizer, ViewInfoCache viewInfoCache, int tableLogicalLine, Action<TableEditor> action)
        {
            PerformAction(kezaOrganizer, viewInfoCache.GetTableInfo(tableLogicalLine), tableLogicalLine, action);
        }

        internal static void PerformAction(IKezaOrganizer kezaOrganizer, TableInfo tableInfo, int tableLogicalLine, Action<TableEditor> action)
        {
            // Opens an action group so that the marker inserts, the table replace and the
            // selection change are grouped together.
            kezaOrganizer.Document.StartGroupingActions(kezaOrganizer.CursorState, "PerformAction", false);
            // Editing mode is forced on, so the constructor inserts cursor markers and
            // UpdateDocument is allowed to run.
            var tableEditor = new TableEditor(tableLogicalLine, kezaOrganizer, tableInfo, true);
            try
            {
                action(tableEditor);
            }
            finally
            {
                // Also runs when the action throws, so the cursor markers are stripped again and
                // the group is closed.
                tableEditor.UpdateDocument();
                kezaOrganizer.Document.StopGroupingActions(kezaOrganizer.CursorState, "PerformAction");
            }
        }

        /// <summary>
        /// Throws unless the line is inside a table. In editing mode, each caret or selection end
        /// that falls inside a table row gets a marker string inserted into the document before the
        /// cells are read, so the marker ends up inside a cell's text and moves with it.
        /// </summary>
        internal TableEditor(int tableLogicalLine, IKezaOrganizer kezaOrganizer, TableInfo tableInfo, bool setupForEdits)
        {
            this.kezaOrganizer = kezaOrganizer;

            if (!Document.IsTable(tableLogicalLine))
                throw new InvalidOperationException($"tableLogicalLine {tableLogicalLine} is not in a table");

            this.tableInfo = tableInfo;
            this.attributes = tableInfo.GetTableAttributes();
            this.tableJustification = MarkdownParseUtilities.GetJustification(Document.GetLogicalLine(tableInfo.StartLine), out _);

            if (setupForEdits)
            {
                bool selectionEndInserted, selectionStartInserted;

                // With a range selected, the end marker goes in first, so that when the start lies
                // before the end, the start position is not shifted by that insert.
                if (CursorState.SelectionStart != CursorState.SelectionEnd)
                {
                    if (tableInfo.GetTableRowNumber(CursorState.SelectionEnd) != -1)
                        Document.InsertText(CursorState.SelectionEnd, "[/cursorEnd/]", kezaOrganizer.CursorState, out _, out selectionEndInserted, false);
                    if (tableInfo.GetTableRowNumber(CursorState.SelectionStart) != -1)
                        Document.InsertText(CursorState.SelectionStart, "[/cursor/]", CursorState, out selectionStartInserted, out _, false);
                }
                else if (tableInfo.GetTableRowNumber(CursorState.SelectionStart) != -1)
                {
                    // A collapsed caret gets both markers together at the same spot, start marker
                    // first.
                    Document.InsertText(CursorState.SelectionStart, "[/cursor/][/cursorEnd/]", kezaOrganizer.CursorState, out selectionEndInserted, out selectionStartInserted, false);
                }
            }

            originalStartPosition = new TextPosition(tableInfo.StartLine, 0);
            // Taken after the markers are inserted, so the end offset includes any marker text on
            // the last line and the later replace removes it too.
            originalEndPosition = new TextPosition(tableInfo.EndLine, Document.GetLogicalLine(tableInfo.EndLine).Length);

            BuildCellsFromDocument();
            // Records whether the start marker landed in a cell, which happens only when the caret
            // or selection start was inside a table row.
            ContainedCursorAtStart = ContainsCursor;
            isSetupForEdits = setupForEdits;
        }

        public bool ContainedCursorAtStart { get; internal set; }

        /// <summary>
        /// Looks only for the start marker, so a selection that starts outside the table and ends
        /// inside it reports false.
        /// </summary>
        public bool ContainsCursor
        {
            get
            {
                foreach (var c in cells.Values)
                {
                    if (c.Contains("[/cursor/]"))
                        return true;
                }

                return false;
            }
        }

        private TableCellLocation GetKey(int col, int row)
        {
            return new TableCellLocation(col, row, tableInfo.StartLine);
        }

        /// <summary>
        /// A null text removes the cell, so copying a null GetCell result moves a gap instead of
        /// creating an empty cell; the shift loops in the insert, delete and move methods rely on
        /// this.
        /// </summary>
        internal void SetCell(int col, int row, string text)
        {
            if (text == null)
            {
                RemoveCell(col, row);
                return;
            }

            cells[GetKey(col, row)] = text;
        }

        internal void RemoveCell(int col, int row)
        {
            var key = GetKey(col, row);

            if (cells.ContainsKey(key))
                cells.Remove(key);
        }

        /// return null if there is no cell at this row & column
        internal string GetCell(int col, int row)
        {
            var key = GetKey(col, row);

            if (cells.ContainsKey(key))
                return cells[key];

            return null;
        }

        /// <summary>
        /// True when each header cell is missing, empty, or holds nothing but a justification tag.
        /// </summary>
        internal bool IsHeaderRowEmpty
        {
            get
            {
                for (var col = 0; col < ColumnCount; col++)
                {
                    var text = GetCell(col, 0);
                    
                    if (string.IsNullOrEmpty(text))
                        continue;

                    MarkdownParseUtilities.GetJustification(text, out var textWithoutJustification);
                    if (textWithoutJustification.Length > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Puts the start marker at the front of the cell. A missing cell is created holding only
        /// the marker, since concatenating a null string adds nothing.
        /// </summary>
        internal void SetCursorInCell(int col, int row)
        {
            var cell = GetCell(col, row);
            SetCell(col, row, "[/cursor/]" + cell);
        }

        /// <summary>
        /// Sizes come from the largest keys, so a short row does not shrink the table; an empty
        /// dictionary gives 0 by 0.
        /// </summary>
        internal void UpdateTableSize()
        {
            if (cells.Keys.Count == 0)
            {
                columnCount = 0;
                rowCount = 0;
                return;
            }

            columnCount = cells.Keys.Max(k => k.Column) + 1;
            rowCount = cells.Keys.Max(k => k.Row) + 1;
        }

        /// <summary>
        /// Each logical line becomes one row, numbered from the table's first line. The first and
        /// last split entries are skipped, so entry 1 becomes column 0 and a line split into n
        /// entries gives n - 2 cells.
        /// </summary>
        private void BuildCellsFromDocument()
        {
            for (var logicalLine = tableInfo.StartLine; logicalLine <= tableInfo.EndLine; logicalLine++)
            {
                var row = logicalLine - tableInfo.StartLine;
                var columnTexts = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(logicalLine), false);
                for (var col = 1; col < columnTexts.Length - 1; col++)
                {
                    SetCell(col - 1, row, columnTexts[col]);
                }
            }

            UpdateTableSize();
        }

        /// <summary>
        /// Each row starts with a pipe and each written cell is followed by one; rows are joined by
        /// a newline with none after the last. A missing cell followed by a present one is written
        /// empty, while trailing missing cells end the row early: cells a, missing, c give |a||c|,
        /// and a, missing, missing give |a|.
        /// </summary>
        private string BuildTextFromCells()
        {
            var stb = new StringBuilder();
            // The table justification tag is placed on the same line as the first row, before it.
            if (tableJustification != Justification.Default)
                stb.Append(MarkdownParseUtilities.GetJustificationTag(tableJustification));

            for (var row = 0; row < rowCount; row++)
            {
                var stbLine = new StringBuilder();

                for (var col = 0; col < columnCount; col++)
                {
                    if (col == 0)
                       stbLine.Append("|");
                    var text = GetCell(col, row);
                    if (text == null)
                    {
                        // there is no cell at this row & column, check the next column
                        int i;
                        for (i = col + 1; i < columnCount; i++)
                        {
                            if (GetCell(i, row) != null)
                                break;
                        }

                        // all the remaining columns are null 
                        if (i >= columnCount)
                            break;

                    }
                    else
                    {
                        stbLine.Append(text);
                    }

                    stbLine.Append("|");
                }

                stb.Append(stbLine);
                if (row < rowCount - 1)
                    stb.Append("\n");
            }

            return stb.ToString();
        }

        internal void InsertColumn(int colToInsertBefore, bool duplicate = false)
        {
            // Walks from the far end leftward, copying each column from its left neighbour so
            // nothing is overwritten before it is read. With 3 columns, inserting before 1 makes
            // column 3 take 2, then 2 take 1, then 1 take 0. Column colToInsertBefore therefore
            // ends holding a copy of its left neighbour, or a gap when inserting before 0.
            for (var col = columnCount; col >= colToInsertBefore; col--)
            {
                for (var row = 0; row < rowCount; row++)
                {
                    SetCell(col, row, GetCell(col - 1, row));
                }

                attributes.SetColumnWidth(col + 1, attributes.GetColumnWidth(col));
            }

            if (!duplicate)
            {
                for (var row = 0; row < rowCount; row++)
                {
                    // Every row gets an empty string rather than a gap, so the new column is
                    // written in each row.
                    SetCell(colToInsertBefore, row, "");
                }

                attributes.SetColumnWidth(colToInsertBefore + 1, -1);
            }
            else
            {
                for (var row = 0; row < rowCount; row++)
                {
                    var text = GetCell(colToInsertBefore, row);
                    // The copy loses its markers, so the caret stays only in the moved original.
                    // A row that lacks the copied cell has no copy to clean.
                    if (text != null && (text.Contains("[/cursor/]") || text.Contains("[/cursorEnd/]")))
                    {
                        text = text.Replace("[/cursor/]", "");
                        text = text.Replace("[/cursorEnd/]", "");
                        SetCell(colToInsertBefore, row, text);
                    }
                }

            }

            UpdateTableSize();
        }

        /// <summary>
        /// Shifts each column right of colToDelete one place left, moving widths with them, then
        /// removes the last column's cells and resets its width. The size is then recomputed from
        /// the remaining keys.
        /// </summary>
        internal void DeleteColumn(int colToDelete)
        {
            for (var col = colToDelete; col < columnCount - 1; col++)
            {
                for (var row = 0; row < rowCount; row++)
                {
                    SetCell(col, row, GetCell(col + 1, row));
                }

                attributes.SetColumnWidth(col + 1, attributes.GetColumnWidth(col + 2));
            }

            for (var row = 0; row < rowCount; row++)
            {
                RemoveCell(columnCount - 1, row);
            }

            attributes.SetColumnWidth(columnCount, -1);

            UpdateTableSize();
        }

        internal void InsertRow(int rowToInsertBefore, bool duplicate = false)
        {
            // Same far-end-first copy as InsertColumn, applied to rows: row rowToInsertBefore ends
            // holding a copy of the row above it.
            for (var row = rowCount; row >= rowToInsertBefore; row--)
            {
                for (var col = 0; col < columnCount; col++)
                {
                    SetCell(col, row, GetCell(col, row - 1));
                }
            }

            if (!duplicate)
            {
                for (var col = 0; col < columnCount; col++)
                {
                    SetCell(col, rowToInsertBefore, "");
                }
            }
            else
            {
                for (var col = 0; col < columnCount; col++)
                {
                    var text = GetCell(col, rowToInsertBefore);
                    if (text != null && (text.Contains("[/cursor/]") || text.Contains("[/cursorEnd/]")))
                    {
                        text = text.Replace("[/cursor/]", "");
                        text = text.Replace("[/cursorEnd/]", "");
                        SetCell(col, rowToInsertBefore, text);
                    }
                }
            }

            UpdateTableSize();
        }

        /// <summary>
        /// Shifts each row below rowToDelete up by one, then removes the last row's cells; widths
        /// are untouched since they belong to columns.
        /// </summary>
        internal void DeleteRow(int rowToDelete)
        {
            for (var row = rowToDelete; row < rowCount - 1; row++)
            {
                for (var col = 0; col < columnCount; col++)
                {
                    SetCell(col, row, GetCell(col, row + 1));
                }
            }

            for (var col = 0; col < columnCount; col++)
            {
                RemoveCell(col, rowCount - 1);
            }

            UpdateTableSize();
        }

        /// <summary>
        /// Moves one step at a time, following the column to its new index. For example, delta -2
        /// on column 3 swaps 3 with 2, then 2 with 1, and delta 0 does nothing. A step that hits
        /// the table edge throws and leaves the earlier steps applied.
        /// </summary>
        internal void MoveColumn(int column, int delta)
        {
            var moveLeft = delta < 0;
            delta = Math.Abs(delta);

            for (var i = 0; i < delta; i++)
            {
                MoveColumn(column, moveLeft);
                if (moveLeft)
                    column--;
                else
                    column++;
            }
        }

        /// <summary>
        /// Same stepwise walk as MoveColumn, moving up for a negative delta.
        /// </summary>
        internal void MoveRow(int row, int delta)
        {
            var moveUp = delta < 0;
            delta = Math.Abs(delta);

            for (var i = 0; i < delta; i++)
            {
                MoveRow(row, moveUp);
                if (moveUp)
                    row--;
                else
                    row++;
            }
        }

        // note that this doesn't update the size of the table - if moving rows or columns, the table could end up with extra cells if stepping through multiple movements
        private void SwapCells(int colA, int rowA, int colB, int rowB)
        {
            // Both cells must lie within the current counts, which come from the last
            // UpdateTableSize call.
            if (colA < 0 || rowA < 0 || colB < 0 || rowB < 0)
                throw new InvalidOperationException();
            
            if (colA >= columnCount || rowA >= rowCount || colB >= columnCount || rowB >= rowCount)
                throw new InvalidOperationException();

            var textA = GetCell(colA, rowA);
            SetCell(colA, rowA, GetCell(colB, rowB));
            SetCell(colB, rowB, textA);

            // if two cells in the same column are swapped around then the justification needs to be swapped as well
            if (rowA != rowB && colA == colB)
            {
                // Only the tags are swapped back: each position keeps its own tag and takes the
                // other's bare text. A header cell thus keeps its column justification when
                // content moves in or out of row 0.
                if (rowA == 0 || rowB == 0)
                {
                    string newA, newB;
                    SwapJustification(GetCell(colA, rowA), GetCell(colB, rowB), out newA, out newB);
                    SetCell(colA, rowA, newA);
                    SetCell(colB, rowB, newB);
                }
            }
        }

        /// <summary>
        /// Swaps every row's cell with the neighbouring column, then swaps the two widths at index
        /// + 1.
        /// </summary>
        private void MoveColumn(int colToMove, bool moveLeft)
        {
            if (colToMove < 0 || colToMove >= columnCount)
                throw new InvalidOperationException($"Column {colToMove} does not exist");

            if (colToMove == 0 && moveLeft || colToMove == columnCount - 1 && !moveLeft)
                throw new InvalidOperationException($"Column {colToMove} cannot be moved {(moveLeft ? "left" : "right")}");

            var newColumn = moveLeft ? colToMove - 1 : colToMove + 1;

            for (var row = 0; row < rowCount; row++)
            {
                SwapCells(colToMove, row, newColumn, row);
            }

            var width1 = attributes.GetColumnWidth(colToMove + 1);
            var width2 = attributes.GetColumnWidth(newColumn + 1);
            attributes.SetColumnWidth(colToMove + 1, width2);
            attributes.SetColumnWidth(newColumn + 1, width1);
        }

        /// <summary>
        /// Each swap stays within one column, so moving a row into or out of row 0 keeps the header
        /// tags in place through SwapCells.
        /// </summary>
        private void MoveRow(int rowToMove, bool moveUp)
        {
            if (rowToMove < 0 || rowToMove >= rowCount)
                throw new InvalidOperationException($"Row {rowToMove} does not exist");

            if (rowToMove == 0 && moveUp || rowToMove == rowCount - 1 && !moveUp)
                throw new InvalidOperationException($"Row {rowToMove} cannot be moved {(moveUp ? "up" : "down")}");

            var newRow = moveUp ? rowToMove - 1 : rowToMove + 1;

            for (var col = 0; col < columnCount; col++)
            {
                SwapCells(col, rowToMove, col, newRow);
            }
        }

        /// <summary>
        /// These four rely on SwapCells for bounds, so moving a cell off the grid throws.
        /// </summary>
        internal void MoveCellLeft(int col, int row)
        {
            SwapCells(col, row, col - 1, row);
        }

        internal void MoveCellRight(int col, int row)
        {
            SwapCells(col, row, col + 1, row);
        }

        internal void MoveCellUp(int col, int row)
        {
            SwapCells(col, row, col, row - 1);
        }

        internal void MoveCellDown(int col, int row)
        {
            SwapCells(col, row, col, row + 1);
        }

        /// <summary>
        /// Null texts count as empty. Each output pairs one text's bare content with the other
        /// text's tag, and the helper below keeps any marker strings inside the content.
        /// </summary>
        private void SwapJustification(string text, string otherText, out string newText, out string newOtherText)
        {
            if (text == null)
                text = "";
            if (otherText == null)
                otherText = "";

            string oldTag, oldTextWithoutJustification;
            oldTag = MarkdownParseUtilities.GetJustificationTag(GetTextJustificationWithCursorPlaceholder(text, out oldTextWithoutJustification));

            string newTag, newTextWithoutJustification;
            newTag = MarkdownParseUtilities.GetJustificationTag(GetTextJustificationWithCursorPlaceholder(otherText, out newTextWithoutJustification));

            newText = newTag + oldTextWithoutJustification;
            newOtherText = oldTag + newTextWithoutJustification;
        }

        /// <summary>
        /// Strips the tag from every present cell, then writes the new tag into the header cell
        /// alone, so the rows follow the header.
        /// </summary>
        internal void JustifyColumn(int column, Justification justification)
        {
            var tag = MarkdownParseUtilities.GetJustificationTag(justification);
            for (var row = 0; row < rowCount; row++)
            {
                var text = GetCell(column, row);
                if (text != null)
                {
                    string textWithoutJustification;
                    GetTextJustificationWithCursorPlaceholder(text, out textWithoutJustification);
                    SetCell(column, row, textWithoutJustification);
                }
            }

            // if we're left justifying the header, don't add another tag to changed the text justification (which will already be left by default)
            string header;
            // A header row that lacks this column gets the cell, since its tag sets the column's
            // justification.
            GetTextJustificationWithCursorPlaceholder(GetCell(column, 0) ?? "", out header);
            if (justification == Justification.Left)
                SetCell(column, 0, header);
            else
                SetCell(column, 0, tag + header);
        }

        /// <summary>
        /// Applies the per-cell rule of JustifyCellFirstLine to each column of the row.
        /// </summary>
        internal void JustifyRow(int row, Justification justification)
        {
            var tag = MarkdownParseUtilities.GetJustificationTag(justification);
            for (var col = 0; col < columnCount; col++)
            {
                JustifyCellFirstLine(col, row, justification);
            }
        }

        /// <summary>
        /// A missing or untagged header counts as left. A cell whose wanted justification matches
        /// its header is left bare, as is a header cell set to left; otherwise the tag is written.
        /// For example, with a center header, setting row 2 to center removes its tag, and setting
        /// it to right adds a right tag.
        /// </summary>
        internal void JustifyCellFirstLine(int col, int row, Justification justification)
        {
            var headerText = GetCell(col, 0);
            var headerJustification = Justification.Left;
            if (headerText != null)
            {
                headerJustification = GetTextJustificationWithCursorPlaceholder(headerText, out _);
                if (headerJustification == Justification.Default)
                    headerJustification = Justification.Left;
            }

            // get the existing text and text justificaton; a cell the row lacks stays missing
            var cellText = GetCell(col, row);
            if (cellText == null)
                return;
            var existingText = GetTextJustificationWithCursorPlaceholder(cellText, out string textWithoutJustification);

            // if the justification is already set and differs from the header, we're done
            if (existingText == justification && headerJustification != justification)
                return;

            // remove justification (either existing or header will automatically used - so don't add another inconsistent tag)
            // don't remove justification unless we set the justification to the same as the header, or if we're setting to left justification
            if (justification == headerJustification && (row != 0 || headerJustification == Justification.Left) || (row == 0 && justification == Justification.Left))
            {
                SetCell(col, row, textWithoutJustification);
                return;
            }

            // otherwise set justification
            var tag = MarkdownParseUtilities.GetJustificationTag(justification);
            SetCell(col, row, tag + textWithoutJustification);
        }

        /// <summary>
        /// Strips both markers, parses the justification from the rest, then reinserts the markers
        /// into the stripped text. Each marker offset is shifted back by the tag length, and one at
        /// or inside the tag moves to 0: with a tag of length T, a marker at T + 3 ends at 3. The
        /// end offset is measured after the start marker is removed and reinserted first, so both
        /// land where they were relative to the content.
        /// </summary>
        public static Justification GetTextJustificationWithCursorPlaceholder(string text, out string textWithoutJustification)
        {
            var cursorPosition = 0;
            var cursorEndPosition = 0;
            var hasCursor = false;
            var hasCursorEnd = false;
            if (text.Contains("[/cursor/]"))
            {
                cursorPosition = text.IndexOf("[/cursor/]");
                text = text.Replace("[/cursor/]", "");
                hasCursor = true;
            }

            if (text.Contains("[/cursorEnd/]"))
            {
                cursorEndPosition = text.IndexOf("[/cursorEnd/]");
                text = text.Replace("[/cursorEnd/]", "");
                hasCursorEnd = true;
            }

            var justification = MarkdownParseUtilities.GetJustification(text, out textWithoutJustification);
            var tag = MarkdownParseUtilities.GetJustificationTag(justification);
            cursorPosition = cursorPosition <= tag.Length ? 0 : cursorPosition - tag.Length;
            cursorEndPosition = cursorEndPosition <= tag.Length ? 0 : cursorEndPosition - tag.Length;

            if (hasCursorEnd)
                textWithoutJustification = textWithoutJustification.Insert(cursorEndPosition, "[/cursorEnd/]");
            if (hasCursor)
                textWithoutJustification = textWithoutJustification.Insert(cursorPosition, "[/cursor/]");
            return justification;
        }

        /// <summary>
        /// Can run only once per editor: it throws when not set up for edits and clears the flag at
        /// the end.
        /// </summary>
        internal void UpdateDocument()
        {
            if (!isSetupForEdits)
                throw new InvalidOperationException();

            var text = BuildTextFromCells();

            // Only the first start marker and the first end marker are removed. The end index is
            // read after the start marker is gone, so both are offsets into the final text.
            var cursorStart = text.IndexOf("[/cursor/]");

            if (cursorStart != -1)
                text = text.Substring(0, cursorStart) + text.Substring(cursorStart + "[/cursor/]".Length);

            var cursorEnd = text.IndexOf("[/cursorEnd/]");
            if (cursorEnd != -1)
                text = text.Substring(0, cursorEnd) + text.Substring(cursorEnd + "[/cursorEnd/]".Length);

            // Replaces the whole original span, including any marker text it held, with the
            // rebuilt text.
            kezaOrganizer.InsertTextReplacingRange(text, originalStartPosition, originalEndPosition, out _, false);

            // If only one marker was found, the selection collapses onto it.
            if (cursorEnd != -1 && cursorStart == -1)
                cursorStart = cursorEnd;
            else if (cursorEnd == -1 && cursorStart != -1)
                cursorEnd = cursorStart;

            if (cursorStart != -1)
            {
                // Offsets count from the table's first character and become positions in the
                // updated document.
                var cursorStartTextPosition = Document.CalculateTextPositionAtDistance(originalStartPosition, cursorStart, true);
                var cursorEndTextPosition = Document.CalculateTextPositionAtDistance(originalStartPosition, cursorEnd, true);
                kezaOrganizer.SetSelection(cursorStartTextPosition, cursorEndTextPosition, false);
            }

            // Widths are applied after the text replace, against the table's start line.
            if (!attributes.IsEmpty)
                attributes.Apply(kezaOrganizer, CursorState, tableInfo.StartLine);

            isSetupForEdits = false;
        }
    }
}
