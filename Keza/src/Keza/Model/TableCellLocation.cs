using System;

namespace Keza.Model {
    //------------------------------------------------------------------------
    // A struct for encapsulating a table cell location in a document.
    //------------------------------------------------------------------------
    public struct TableCellLocation {
        public int Column {
            get;
            private set;
        }
         
        public int Row {
            get;
            private set;
        }
        
        // This property represents the actual logical line at the start
        // of this table in the document.
        public int TableStartLogicalLineNumber {
            get;
            private set;
        }
        
        public TableCellLocation(int column, int row, int tableStartLogicalLineNumber) {            
            Column = column;
            Row = row;
            TableStartLogicalLineNumber = tableStartLogicalLineNumber;
        }                
        
        /// <summary>
        /// Uses the struct's default Equals, so two locations are equal only if column, row and
        /// table start line all match.
        /// </summary>
        public static bool operator ==(TableCellLocation t1, TableCellLocation t2) {
            return t1.Equals(t2);
        }

        public static bool operator !=(TableCellLocation t1, TableCellLocation t2) {
            return !t1.Equals(t2);
        }

        /// <summary>
        /// The table start line is left out, so cells in different tables can print the same text.
        /// </summary>
        public override string ToString() {
            return $"({Column}, {Row})";
        }
    }
}
