namespace Keza
{
	/// <summary>
	/// Used to indicate which action to perform when text is dropped onto the
	/// TextEdit so the Drop knows what to do if it is allowed.
	/// </summary>
	public enum DragDropAction
	{
		/// <summary>
		/// The values are bit flags, so they can be combined. All covers Copy, Move and Link but
		/// not Default.
		/// </summary>
		None = 0,
		Copy = 1,
		Move = 2,
		Link = 4,
		Default = 8,
		All = (Copy | Move | Link), // Default is not included here.
	}
}
