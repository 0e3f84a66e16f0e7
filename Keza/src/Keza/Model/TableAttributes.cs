/*
 * Holds one table's colors and per-column widths, and moves them between an AttributesTag, this
 * object and the document the organizer edits. Set fills every field from the tag's "table"
 * properties: colors are parsed by GetColor, and the comma-separated column-widths list goes
 * through SetColumnWidth. ApplyToAttributesTag writes the non-null values back to a tag. Apply
 * writes them into the document at column 0 of the table's line, then refreshes the visible lines.
 * Widths live in a private dictionary keyed by zero-based column index, and both writers fill
 * unset indices with -1 so the list stays positional.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;
using SkiaSharp;
using Ixlerio.Model;

namespace Keza.Model {
    //------------------------------------------------------------------------
    // A class that gathers table rendering attributes in the source document.
    //------------------------------------------------------------------------
    public class TableAttributes {

        //--------------------------------------------------------------------
        // public members
        //--------------------------------------------------------------------
        // Generic properties:
        public SKColor? ForegroundColor;
        /// <summary>
        /// A null color means the value is unset: Apply and ApplyToAttributesTag skip it, and
        /// IsEmpty treats it as absent.
        /// </summary>
        public SKColor? BackgroundColor;
        public SKColor? AltBackgroundColor; // background for alternate rows
        public SKColor? LineColor;

        // Properties for the first row background and foreground colors:
        public SKColor? FirstRowBackgroundColor;
        public SKColor? FirstRowForegroundColor;
        public SKColor? FirstRowLineColor;

        // Properties for the first column background and foreground colors:
        public SKColor? FirstColumnBackgroundColor;
        public SKColor? FirstColumnForegroundColor;
        public SKColor? FirstColumnLineColor;

        // Returns the width of the specified column, or -1 if none is set.
        public int GetColumnWidth(int columnIndex) {
            // Only indices given a non-negative width have an entry, so any other index, including
            // a negative one, reports -1, the same marker the serialized lists use for an unset
            // column.
            if (columnWidths.ContainsKey(columnIndex)) {
                return columnWidths[columnIndex];
            }
            return -1;
        }

        // Returns a bool indicating whether this object has no values:
        public bool IsEmpty => ForegroundColor == null &&
                               BackgroundColor == null &&
                               AltBackgroundColor == null && 
                               LineColor == null &&
                               FirstRowBackgroundColor == null &&
                               FirstRowForegroundColor == null && 
                               FirstRowLineColor == null &&
                               FirstColumnBackgroundColor == null &&
                               FirstColumnForegroundColor == null &&
                               FirstColumnLineColor == null &&
                               columnWidths.Count <= 0;

        // Sets the column width of the specified column to width.
        public void SetColumnWidth(int columnIndex, int width) {
            // A negative width clears the column instead of storing it, so a -1 read from a
            // column-widths list leaves that index unset; zero is still a storable width.
            if (width < 0) {
                if (columnWidths.ContainsKey(columnIndex)) {
                    columnWidths.Remove(columnIndex);
                }
                return;
            }
            // Overwrites any earlier width for the same index.
            columnWidths[columnIndex] = width;
        }
        
        // Sets the values of this object from the individual properties
        // found in attributesTag.
        public void Set(AttributesTag attributesTag) {

            // Each color is overwritten, not merged: a property that is missing from the tag or
            // fails to parse sets the field back to null.
            ForegroundColor = GetColor(attributesTag, "foreground-color");
            BackgroundColor = GetColor(attributesTag, "background-color");
            AltBackgroundColor = GetColor(attributesTag, "alt-background-color");
            LineColor = GetColor(attributesTag, "line-color");

            FirstRowBackgroundColor = GetColor(attributesTag, "first-row-background-color");
            FirstRowForegroundColor = GetColor(attributesTag, "first-row-foreground-color");
            FirstRowLineColor = GetColor(attributesTag, "first-row-line-color");

            FirstColumnBackgroundColor = GetColor(attributesTag, "first-column-background-color");
            FirstColumnForegroundColor = GetColor(attributesTag, "first-column-foreground-color");
            FirstColumnLineColor = GetColor(attributesTag, "first-column-line-color");

            string? columnWidthsString = attributesTag.GetPropertyValue("table", "column-widths");
            // Clearing first means widths from an earlier Set do not survive when the tag has
            // fewer entries or no column-widths property at all.
            columnWidths.Clear();
            if (columnWidthsString != null) {
                string[] colWidths = columnWidthsString.Split(',');
                for (int i = 0; i < colWidths.Length; i++) {
                    // Entries map to column indices by position, so "120,-1,80" stores column 0 as
                    // 120, leaves column 1 unset and stores column 2 as 80. An entry that is not
                    // an integer makes Int32.Parse throw, after the colors and the earlier widths
                    // are already set.
                    SetColumnWidth(i, Int32.Parse(colWidths[i]));
                }                
            }
        }
        
        // Applies this instance's attributes to a keza organizer.
        public void Apply(View.IKezaOrganizer kezaOrganizer, CursorState cursorState, int tableLine) {

            // All attributes target the zero-length range that starts and ends at column 0 of
            // tableLine.
            TextPosition pos = new TextPosition(tableLine, 0);
            
            // Apply general colors:
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, ForegroundColor, "foreground-color");
            // ApplyTableColorAttribute skips null fields, so this call leaves any existing
            // document property for an unset color as it was.
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, BackgroundColor, "background-color");
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, AltBackgroundColor, "alt-background-color");
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, LineColor, "line-color");

            // Apply first row colors:
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, FirstRowBackgroundColor, "first-row-background-color");
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, FirstRowForegroundColor, "first-row-foreground-color");
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, FirstRowLineColor, "first-row-line-color");

            // Apply first column colors:
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, FirstColumnBackgroundColor, "first-column-background-color");
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, FirstColumnForegroundColor, "first-column-foreground-color");
            ApplyTableColorAttribute(kezaOrganizer.Document, cursorState,
                pos, FirstColumnLineColor, "first-column-line-color");


            // Apply column widths:
            if (columnWidths.Count > 0) {
                // Widths are written as a dense list from column 0 up to the highest set index,
                // with GetColumnWidth giving -1 for gaps: widths {0:100, 2:50} become "100,-1,50".
                // Keys below zero are not written.
                int maxColumnIndex = columnWidths.Keys.Max();
                StringBuilder columnWidthHolder = new StringBuilder();
                for (int col = 0; col <= maxColumnIndex; col++) {
                    if (col > 0) {                        
                        columnWidthHolder.Append(",");
                    }
                    // A stored width of 0 is written here as 0, since GetColumnWidth returns -1
                    // only for indices with no entry.
                    int colWidth = GetColumnWidth(col);                    
                    columnWidthHolder.Append($"{colWidth}");
                }

                kezaOrganizer.Document.ApplyAttributeToRange(pos, pos,
                    "table", "column-widths", columnWidthHolder.ToString(), 
                    cursorState, false);
            }
            
            // Runs once, after every attribute above has been applied, so the refreshed lines
            // reflect the whole set.
            kezaOrganizer.RefreshVisibleLines();
        }
        
        // Applies attributes in the current object to attributesTag.
        public void ApplyToAttributesTag(AttributesTag attributesTag, bool withColumnWidths) {

            // Set general color properties:
            if (ForegroundColor != null) {
                // Only non-null colors are written, so this method leaves the tag's existing
                // values for unset fields in place. The value is SKColor's own string form, which
                // GetColor reads back only when it begins with "#".
                attributesTag.SetPropertyValue("table", "foreground-color", 
                                               ForegroundColor.ToString());
            }
            if (BackgroundColor != null) {
                attributesTag.SetPropertyValue("table", "background-color", 
                                               BackgroundColor.ToString());
            }
            if (AltBackgroundColor != null) {
                attributesTag.SetPropertyValue("table", "alt-background-color", 
                                               AltBackgroundColor.ToString());
            }
            if (LineColor != null) {

                attributesTag.SetPropertyValue("table", "line-color",
                                               LineColor.ToString());
            }

            // Set the first row background and foreground colors:
            if (FirstRowForegroundColor != null) {
                attributesTag.SetPropertyValue("table", "first-row-foreground-color",
                                               FirstRowForegroundColor.ToString());
            }
            if (FirstRowBackgroundColor != null) {
                attributesTag.SetPropertyValue("table", "first-row-background-color",
                                               FirstRowBackgroundColor.ToString());
            }
            if (FirstRowLineColor != null) {
                attributesTag.SetPropertyValue("table", "first-row-line-color",
                                               FirstRowLineColor.ToString());
            }

            // Set the first column background and foreground colors:
            if (FirstColumnForegroundColor != null) {
                attributesTag.SetPropertyValue("table", "first-column-foreground-color",
                                               FirstColumnForegroundColor.ToString());
            }
            if (FirstColumnBackgroundColor != null) {
                attributesTag.SetPropertyValue("table", "first-column-background-color",
                                               FirstColumnBackgroundColor.ToString());
            }

            if (FirstColumnLineColor != null) {
                attributesTag.SetPropertyValue("table", "first-column-line-color",
                                               FirstColumnLineColor.ToString());
            }

            // Passing false writes the colors alone and leaves any column-widths value already in
            // the tag untouched.
            if (columnWidths.Count > 0 && withColumnWidths) {
                StringBuilder columnWidthBuilder = new StringBuilder();
                for (int i = 0; i <= columnWidths.Keys.Max(); i++) {
                    // Indices below the smallest set key are padded with -1.
                    if (columnWidths.Keys.Min() > i) {
                        columnWidthBuilder.Append("-1,");
                        continue;
                    }
                    // TryGetValue leaves 0 for a missing key, and the next line turns that 0 into
                    // -1, so a gap and a stored width of 0 both serialize as -1. With widths
                    // {1:80, 3:40} the loop yields "-1,80,-1,40".
                    columnWidths.TryGetValue(i, out int columnWidth);
                    columnWidth = columnWidth == 0 ? -1 : columnWidth;

                    // The comma is left off only after the highest key, so the list has no
                    // trailing separator.
                    if (i != columnWidths.Keys.Max()) {
                        columnWidthBuilder.Append($"{columnWidth},");
                    }
                    else {
                        columnWidthBuilder.Append($"{columnWidth}");
                    }
                }

                var tableColumnWidths = columnWidthBuilder.ToString();
                // Replaces the whole list in one property, in the same positional format that Set
                // parses.
                attributesTag.SetPropertyValue("table", "column-widths",
                                               tableColumnWidths);
            }
        }
        
        //--------------------------------------------------------------------
        // private members
        //--------------------------------------------------------------------
        private Dictionary<int, int> columnWidths = new Dictionary<int, int>();

        //--------------------------------------------------------------------
        // Extracts a color property value from attributesTag.
        //--------------------------------------------------------------------
        private SKColor? GetColor(AttributesTag attributesTag, string propertyName) {
            // Only the "table" group is read. A value starting with "#" has the rest passed to
            // SKColor.TryParse and yields null if that fails; the exact lowercase word
            // "transparent" yields SKColors.Transparent; any other value, or no property, yields
            // null.
            string? propertyValue = attributesTag.GetPropertyValue("table", propertyName);
            if (propertyValue != null) {
                if (propertyValue.StartsWith("#", StringComparison.OrdinalIgnoreCase)) {                    
                    if (SKColor.TryParse(propertyValue.Substring(1), out SKColor color)) {
                        return color;
                    }
                }
                else if (propertyValue == "transparent") {
                    return SKColors.Transparent;
                }               
            }
            return null;
        }

        //--------------------------------------------------------------------
        // Applies a table color attribute to the document.
        //--------------------------------------------------------------------
        private void ApplyTableColorAttribute(Document document, CursorState cursorState,
                                              TextPosition pos, SKColor? color, string propertyName) {
            // A null color writes nothing to the document.
            if (color != null) {

                // A fully transparent color is stored as "transparent":
                if (color.Value.Alpha == 0) {
                    // This holds for any alpha-0 color whatever its RGB channels, and GetColor
                    // reads the word back as SKColors.Transparent.
                    document.ApplyAttributeToRange(pos, pos, "table", propertyName, "transparent", cursorState,false);
                }
                else {
                    // Other colors go in as SKColor's string form, with ?? "" supplying an empty
                    // string if ToString returns null.
                    document.ApplyAttributeToRange(pos, pos, "table", propertyName, color.ToString() ?? "", cursorState, false);
                }
            }
        }
    }
}
