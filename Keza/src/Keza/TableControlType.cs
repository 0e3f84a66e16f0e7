namespace Keza
{
	public enum TableControlType
	{
		Undefined = 0,
		/// <summary>
		/// Only InsertButton has an explicit value, and the members after it take 2, 3 and 4 in
		/// order.
		/// </summary>
		InsertButton = 1, // A little plus icon to create a new row or column
		ColumnOrRowHandle, // A slender box to show column or row, to flash, or draw bounds rect and manage copy/move drag/drop...
		ResizeHandle, // A slender box to resize columns or rows
		TableButton, // A little icon in the corner of the primary to split tables or paste tables etc
	}
}
