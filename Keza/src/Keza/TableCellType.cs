namespace Keza
{
    public enum TableCellType
	{
		/// <summary>
		/// The styling class of a table row.
		/// </summary>
		None = 0,
		HeaderRow = 1, // All caps, bold short text
		EmptyHeaderRow = 2, // A 2-6 pixel high bar across the row...
		OddRow = 3, // Normal Text
		EvenRow = 4, // Normal Text
	}
}
