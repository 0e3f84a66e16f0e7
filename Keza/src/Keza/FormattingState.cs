/*
 * Separates an internal formatting request from the public state reported back.
 */
namespace Keza
{
	internal enum FormattingAction
	{
		Undecided = 0,
		TurnOn = 1,
		TurnOff = 2,
		GetFormattingState = 3,
	}

	public enum FormattingState
	{
		Undecided = 0,
		On = 1,
		Off = 2,
		Mixed = 3,
	}
}
