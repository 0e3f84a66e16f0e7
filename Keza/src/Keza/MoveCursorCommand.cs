namespace Keza
{
	public enum MoveCursorCommand
	{
		/// <summary>
		/// The movement commands a cursor key or shortcut can ask for.
		/// </summary>
		None = 0, // if we move the mouse after a pick up of word or line
		LeftCharacter = 1,
		RightCharacter = 2,
		UpLine = 3,
		DownLine = 4,
		LeftWord = 5,
		RightWord = 6,
		LeftSentence = 7,
		RightSentence = 8,
		StartOfLine = 9,
		EndOfLine = 10,
		StartOfDocument = 11,
		EndOfDocument = 12,
		UpParagraph = 13,
		DownParagraph = 14,
		UpPage = 15,
		DownPage = 16,
		NextTableCell = 17,
		PreviousTableCell = 18,
	}

}
