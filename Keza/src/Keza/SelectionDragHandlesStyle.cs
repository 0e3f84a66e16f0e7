/*
 * Picks where selection drag handles appear, or None for no handles.
 */
namespace Keza
{
	public enum SelectionDragHandlesStyle
	{
		None = 0,
		TopAndBottom = 1,
		BothBottom = 2,
	}
}
