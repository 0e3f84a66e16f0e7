using System;

using Ixlerio.Model;

using SkiaSharp;
using Keza;
using Keza.Model;
using Keza.View;

namespace Ixlerio.View {
    /// <summary>
    /// This gets calculated on the fly as needed.  Note that this gets calculated in pixel amounts, and
    /// does not include things like scaling, panning, etc.  To get pixel amounts inside the view, call
    /// these functions.
    /// </summary>
    public class TableInfo {

        public int StartLine;
        public int EndLine;
        public int Columns;
        TableAttributes TableAttributes;

        private Document Document;
        private KezaSheet KezaSheet;

        private int[] ColumnWidths;
        private Justification[] Justifications;

        public int Rows {
            get { return EndLine - StartLine + 1; }
        }

        public float TableScale {
            get {
                if (ColumnWidths == null) {
                    CalculateColumnWidths();
                }
                float scale = 1.0f;
                // Returns the smallest ratio of a column's final width to the width it wanted,
                // capped at 1.0. Example: a column wanting 300 but given 150 yields 0.5. Bookend
                // columns are skipped.
                for (int i = 1; i < ColumnWidths.Length - 1; i++) {
                    int width = ColumnWidths[i];
                    if (width > 0) {
                        if (TableAttributes == null || TableAttributes.GetColumnWidth(i) <= 0) {
                            if (width < KezaViewConstants.MinimumWidthForWordWrapping) {
                                float s = (float)width / (float)KezaViewConstants.MinimumWidthForWordWrapping;
                                scale = Math.Min(scale, s);
                            }
                        } else {
                            if (width < TableAttributes.GetColumnWidth(i)) {
                                float s = (float)width / (float)TableAttributes.GetColumnWidth(i);
                                scale = Math.Min(scale, s);
                            }
                        }
                    }
                }
                return scale;
            }
        }

        public TableInfo (int startLine, int endLine, int columns, Document document, KezaSheet ixlerioSheet) {
            this.StartLine = startLine;
            this.EndLine = endLine;
            this.Columns = columns;
            this.Document = document;
            this.KezaSheet = ixlerioSheet;
        }

        
        #region Getters

        /// <summary>
        /// Gets the width of the column in pixels (including 2 * padding)
        /// </summary>
        /// <param name="groupNum"></param>
        /// <returns></returns>
        internal int GetColumnWidth (int groupNum) {
            if (ColumnWidths == null) {
                CalculateColumnWidths();
            }
            return ColumnWidths[groupNum];
        }

        internal int GetXOffset() {
            if (Justification == Justification.Right) {
                return KezaSheet.AvailableWidth - GetTableWidth();
            } else if (Justification == Justification.Center) {
                // Integer division rounds the centred offset down. Example: 101 spare pixels give
                // 50.
                return (KezaSheet.AvailableWidth - GetTableWidth()) / 2;
            }
            return 0;
        }


        /// <summary>
        /// Gets the left of the column in pixels.  This is used for calculating which cell the
        /// mouse falls into and for positioning the cursor.  So: it must be consistent with
        /// GetCellRect(), even though they don't both call this function.
        /// </summary>
        /// <param name="groupNum"></param>
        /// <returns></returns>
        internal int GetColumnLeft (int groupNum) {
            int left = GetXOffset();
            // Column 1 starts at the table's x offset, and bookend column 0 adds no width.
            for (int i = 1; i < groupNum; i++) {
                left += GetColumnWidth(i);
            }
            return left;
        }

        /// <summary>
        /// Gets the width of the table
        /// </summary>
        /// <returns></returns>
        internal int GetTableWidth() {
            int width = 0;
            // Only the visible columns 1 through Columns - 2 count. The widths include their
            // padding.
            for (int i = 1; i < Columns - 1; i++) {
                width += GetColumnWidth(i);
            }
            return width;
        }

        internal float GetTableHeight() {
            float height = 0;
            // The end is inclusive, matching Rows.
            for (int i = StartLine; i <= EndLine; i++) {
                height += KezaSheet.ViewInfoCache.GetLineHeight(i);
            }
            return height;
        }

        /// <summary>
        /// Gets the justification of the column (as declared in the header row for that 
        /// column)
        /// </summary>
        /// <param name="groupNum"></param>
        /// <returns></returns>
        internal Justification GetColumnJustfication (int groupNum) {
            if (Justifications == null) {
                CalculateJustifications();
            }
            return Justifications[groupNum];
        }

        #endregion

        #region Properties

        public Justification Justification {
            get {
                // Column 0 is a bookend, and its justification is used for placing the whole
                // table.
                return GetColumnJustfication(0);
            }
        }

        #endregion


        #region Calculations

        private void CalculateJustifications() {
            // Read from the StartLine row. Columns missing from that row get Default.
            Justifications = new Justification[Columns];
            string[] columns = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(StartLine), false);
            for (int i = 0; i < Columns; i++) {
                if (columns.Length > i) {
                    string junk;
                    Justifications[i] = MarkdownParseUtilities.GetJustification(columns[i], out junk);
                } else {
                    Justifications[i] = Justification.Default;
                }
            }
        }

        /// <summary>
        /// Figure out how wide each table column is minimally, and set cell widths accordingly, 
        /// especially for columns where alignment is not default (and thus each column has the
        /// same width)
        /// </summary>
        private void CalculateColumnWidths () {
            // Width information needs a sheet, but justifications and row or column lookups do
            // not.
            if (KezaSheet == null) {
                throw new Exception("TableInfo with a null KezaSheet cannot be used to get width information.");
            }

            ColumnWidths = new int[Columns];
            int[] columnIdealWidths = new int[Columns];
            int cumulativeIdealWidths = 0;

            for (int colNum = 0; colNum < Columns; colNum++) {
                // TableAttributes stays null until GetTableAttributes() runs, so widths computed
                // before that call come from measured text only. Once computed, they are kept for
                // the life of this object.
                if (TableAttributes != null && TableAttributes.GetColumnWidth(colNum) > 0) {
                    columnIdealWidths[colNum] = TableAttributes.GetColumnWidth(colNum);
                    cumulativeIdealWidths += columnIdealWidths[colNum];
                } else {
                    for (int lineNum = StartLine; lineNum <= EndLine; lineNum++) {
                        string[] columns = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(lineNum), false);
                        string text;
                        if (columns.Length > colNum) {
                            text = columns[colNum];
                        } else {
                            text = "";
                        }
                        
                        // The minimum is reset per row and scaled by the sheet scale. Bookend
                        // columns have no minimum, so only their text can widen them.
                        float minTableCellWidth = KezaSheet.Scale * KezaViewConstants.MinTableCellWidth;
                        if (colNum == 0 || colNum == Columns - 1) {
                            minTableCellWidth = 0;  // Except as defined by the row text ---, but the minTableCellWidth will be
                                                    // given as an input later.
                        }
                        // We don't worry about varying line heights, etc., because we're just calculating the widest
                        // column, probably later raising it if needed for non-default alignment.
                        int tabLevel;
                        float indent, newLineIndent, bulletIndent;
                        ParagraphType type = MarkdownParseUtilities.GetParagraphType(text, true, out Justification junk,
                            out tabLevel, out int junk2, out int junk3, KezaSheet.KezaWrapperView.KezaOrganizer.GetJustification);
                        MarkdownParseUtilities.GetIndents(type, MarkdownParseUtilities.GetTabCount(text), tabLevel, true,
                            out indent, out newLineIndent, out bulletIndent);

                        // Split out the lines by \n.  Otherwise, GetTextLines doesn't know any better than to slap all of
                        // them together (since it doesn't know we're in a table!)
                        using AutoDisposingList<TextLine> lines = new AutoDisposingList<TextLine>();
                        string[] textParts;
                        if (Document.DocumentType == DocumentType.Markdown) {
                            textParts = KezaUtilities.SplitUsingGroup(MarkdownParseUtilities.NewlineTagRx, text, 1);
                        } else {
                            textParts = new string[] { text };
                        }
                        foreach (string t in textParts) {
                            AutoDisposingList<TextLine> partLines = KezaSheet.GetTextLines(t, "", "", KezaSheet.AvailableWidth,
                                    StartLine, 0, colNum, Justification.Default, KezaSheet.DisableWordWrap);
                            foreach (TextLine l in partLines) {
                                lines.Add(l);
                            }
                            // Its items now live in lines, so only lines holds them.
                            partLines.Clear();
                        }
                        bool isFirstLine = true;
                        // After a line marked DoesNotWrapBeyondHere, the next line gets the
                        // first-line indent again, since it starts a new paragraph within the
                        // cell.
                        foreach (TextLine tl in lines) {
                            // We DO include indents because those will appear in the table, so they impact its width.
                            float localIndent = 0;
                            if (isFirstLine) {
                                isFirstLine = false;
                                localIndent = indent * KezaSheet.NormalTextSize;
                            } else {
                                localIndent = newLineIndent * KezaSheet.NormalTextSize;
                            }
                            localIndent += bulletIndent * KezaSheet.NormalTextSize;
                            if (tl.DoesNotWrapBeyondHere) {
                                isFirstLine = true;
                            }
                            // The extra pixel is added to each measured line before taking the
                            // widest.
                            minTableCellWidth = Math.Max(KezaSheet.MeasureTextForCalculatingColumnWidth(tl, Columns) + localIndent + 1,
                                minTableCellWidth);
                        }

                        columnIdealWidths[colNum] = (int)Math.Max(columnIdealWidths[colNum], minTableCellWidth);
                    }
                    cumulativeIdealWidths += columnIdealWidths[colNum];
                }
            }

            // The number of columns that can have their widths changed (bookend columns must be 0 because the user shouldn't be able to see those columns).
            int changeableColumns = Columns - 2; 
            // There are 2 padding values per column.
            int totalPaddingWidth = changeableColumns * 2 * KezaSheet.TableCellPadding; 
            int totalSpaceForWidths = KezaSheet.AvailableWidth - totalPaddingWidth; 
            if (cumulativeIdealWidths <= totalSpaceForWidths) {
                // Simple, ideal situation: Columns are as wide as they need to be.
                for (int colNum = 0; colNum < Columns; colNum++) {
                    ColumnWidths[colNum] = columnIdealWidths[colNum] + 2 * KezaSheet.TableCellPadding;
                }
            } else {
                // Distribute the width
                int minColumnWidth = cumulativeIdealWidths / (Columns - 2) / 2;
                cumulativeIdealWidths = 0;
                for (int colNum = 1; colNum < Columns - 1; colNum++) {
                    columnIdealWidths[colNum] = Math.Max(columnIdealWidths[colNum], minColumnWidth);
                    cumulativeIdealWidths += columnIdealWidths[colNum];
                }
                float s = (float)totalSpaceForWidths / (float)cumulativeIdealWidths;
                for (int colNum = 1; colNum < Columns - 1; colNum++) {
                    ColumnWidths[colNum] = (int)(columnIdealWidths[colNum] * s + 2 * KezaSheet.TableCellPadding);
                }
            }
        }

        #endregion

       /// <summary>
       /// Gets the drawable rect using view info mixed with scroll, panning, and scaling.
       /// </summary>
       /// <param name="column"></param>
       /// <param name="row"></param>
       /// <returns></returns>
        internal SKRect GetCellRect(int column, int row) {
            // The rect's width includes the cell padding on both sides. Scroll and margin are
            // added here, not in GetColumnLeft.
            float top = KezaSheet.ViewInfoCache.GetLineY(StartLine + row) + KezaSheet.YOffset;
            float bottom = top + KezaSheet.ViewInfoCache.GetLineHeight(StartLine + row);
            float left = GetColumnLeft(column) + KezaSheet.MarginLeft + KezaSheet.XOffset;
            float right = left + GetColumnWidth(column);
            SKRect rect = new SKRect(left, top, right, bottom);
            return rect;
        }

        internal int GetTableRowNumber(TextPosition pos) {
            if (StartLine <= pos.LogicalLineNumber && EndLine >= pos.LogicalLineNumber) {
                // Row 0 is the header line itself. Positions outside the table give -1.
                return pos.LogicalLineNumber - StartLine;
            } else {
                return -1;
            }
        }

        internal int GetTableColumnNumber(TextPosition pos) {
            if (StartLine <= pos.LogicalLineNumber && EndLine >= pos.LogicalLineNumber) {
                int[] indexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(Document.GetLogicalLine(pos.LogicalLineNumber), false);
                for (int i = 0; i < indexes.Length; i++) {
                    // The indexes are those of the pipes, and column i is the cell that ends at
                    // pipe i. Example: pipes 0, 5, 12, 20 with offset 7 give column 2. An offset
                    // up to the first pipe gives 0. An offset past the last pipe gives
                    // indexes.Length.
                    if (pos.Offset <= indexes[i]) {
                        return i;
                    }
                }
                return indexes.Length;
            } else {
                return -1;
            }
        }

        public TextRange GetCellRange(int column, int row) {
            int lineNum = StartLine + row;
            int[] indexes = MarkdownParseUtilities.GetColumnIndexesFromTableLine(Document.GetLogicalLine(lineNum), false);

            // This is to fix a strange bug where the number of columns
            // calculated here are higher than 3rd-party info (like KnowIt GetUnwrappedOptions), but
            // I'm not sure why.  Perhaps due to shift-moving?  This works, but is not ideal.
            column = Math.Min(column, indexes.Length - 1);

            // The indexes are those of the pipes, so column runs from after pipe column - 1 up to
            // pipe column.
            return new TextRange(new TextPosition(lineNum, indexes[column - 1] + 1),
                                 new TextPosition(lineNum, indexes[column]));
        }

        public TableAttributes GetTableAttributes() {
            if (TableAttributes == null) {
                TableAttributes = new TableAttributes();
                int index, offset;
                AttributesTag tag = MarkdownParseUtilities.GetEndingAttributesTag(Document.GetLogicalLine(StartLine), out index, out offset);
                if (tag != null) {
                    TableAttributes.Set(tag);
                }
            }
            return TableAttributes;
        }

        internal bool IsOddRow(int logicalLineNumber) {
            // Parity is counted from the header line, so the first row after the header is odd.
            return (logicalLineNumber - StartLine) % 2 != 0;
        }

        internal TableCellType GetTableCellType (int logicalLineNumber) {
            if (logicalLineNumber == StartLine) {
                string[] columns = MarkdownParseUtilities.GetColumnsFromTableLine(Document.GetLogicalLine(logicalLineNumber), false);
                foreach (string c in columns) {
                    string junk;
                    MarkdownParseUtilities.GetJustification(c, out junk);
                    // A header counts as real only if some cell has text beyond its justification
                    // marker that is not just an attributes tag. Otherwise the first line is drawn
                    // as an empty header.
                    if (junk.Length > 0 && !MarkdownParseUtilities.AttributesRx.IsMatch(junk)) {
                        return TableCellType.HeaderRow;
                    }
                }
                return TableCellType.EmptyHeaderRow;
            }
            // Even rows include the header row (aside from the justification line), since the header is zero
            // indexed.  But the "first row" for the purposes of "odd/even" display is the one after the
            // header row.
            return IsOddRow(logicalLineNumber) ? TableCellType.OddRow : TableCellType.EvenRow;
        }


        #region TableInfo Comparison

        public static bool operator ==(TableInfo obj1, TableInfo obj2) {
            if (ReferenceEquals(obj1, obj2)) {
                return true;
            }
            if (obj1 is null) {
                return false;
            }
            if (obj2 is null) {
                return false;
            }
            if (obj1.StartLine != obj2.StartLine
                || obj1.EndLine != obj2.EndLine
                || obj1.Columns != obj2.Columns) {
                return false;
            }
            // Widths and justifications are compared only if either side has already computed
            // them. The missing side is then computed and cached, so == can change state and
            // throws if that operand has no KezaSheet.
            if (obj1.ColumnWidths != null || obj2.ColumnWidths != null) {
                if (obj1.ColumnWidths == null) {
                    obj1.CalculateColumnWidths();
                }
                if (obj2.ColumnWidths == null) {
                    obj2.CalculateColumnWidths();
                }
                if (obj1.ColumnWidths.Length != obj2.ColumnWidths.Length) {
                    return false;
                }
                for (int i = 0; i < obj1.ColumnWidths.Length; i++) {
                    if (obj1.ColumnWidths[i] != obj2.ColumnWidths[i]) {
                        return false;
                    }
                }
            }
            if (obj1.Justifications != null || obj2.Justifications != null) {
                if (obj1.Justifications == null) {
                    obj1.CalculateJustifications();
                }
                if (obj2.Justifications == null) {
                    obj2.CalculateJustifications();
                }

                if (obj1.Justifications.Length != obj2.Justifications.Length) {
                    return false;
                }
                for (int i = 0; i < obj1.Justifications.Length; i++) {
                    if (obj1.Justifications[i] != obj2.Justifications[i]) {
                        return false;
                    }
                }
            }
            return true;
        }

        public static bool operator !=(TableInfo obj1, TableInfo obj2) {
            return !(obj1 == obj2);
        }

        #endregion
    }
}
