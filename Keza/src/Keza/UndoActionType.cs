/*
 * Kinds of undo records; StartGroup and StopGroup bracket grouped edits.
 */
namespace Keza
{
    public enum UndoActionType
	{
		InsertText = 1,
		DeleteText = 2,
		StartGroup = 3, // "("
		StopGroup = 4, // ")"
	}
}
