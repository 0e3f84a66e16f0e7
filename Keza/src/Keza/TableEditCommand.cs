/*
 * Names the table edits on columns, rows and cells, plus splitting and merging tables.
 */
namespace Keza
{
    public enum TableEditCommand
    {
		Unknown = 0,
		/// <summary>
		/// Only InsertColumn has a value; the following members count up from 2.
		/// </summary>
		InsertColumn = 1,
		DuplicateColumn,
		DeleteColumn,

		InsertRow,
		DuplicateRow,
		DeleteRow,

		MoveColumnLeft,
		MoveColumnRight,

		MoveRowUp,
		MoveRowDown,

		MoveCellLeft,
		MoveCellRight,
		MoveCellUp,
		MoveCellDown,

		JustifyColumn,
		JustifyRow,
		JustifyTable,

		SplitTable,
		MergeTables,
	}
}
