/*
 * Holds a row's column strings and the index of the column whose value is returned as the row's
 * Id.
 */
namespace Venus.Controls
{
    public class ListRow
    {
        public string[] Columns { get; set; }
        public int ColumnForId { get; set; }

        public string Id => Columns[ColumnForId];

        public ListRow()
        {
        }

        public ListRow(string[] columns, int columnForId)
        {
            Columns = columns;
            ColumnForId = columnForId;
        }
    }
}
