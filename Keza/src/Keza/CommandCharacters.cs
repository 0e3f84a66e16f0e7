/*
 * Numbers the command characters that mark sections, hidden or out-of-bounds lines, placeholders,
 * drop positions and temporary tags.
 */
namespace Keza
{
	public enum CommandCharacters
	{
		/// <summary>
		/// Values run from 0 to 10 with no gaps.
		/// </summary>
		InBoundsSectionToggle = 0,
		OutOfBoundsLine = 1,
		OutOfBoundsSelectableLine = 2,
		HiddenLine = 3,
		SimulateRecognizedTextToggle = 4,
		SectionId = 5,
		PlaceholderTextStart = 6,
		DropPositionToggle = 7,
		DisableMarkdownToggle = 8,
		EmptySelectionPlaceholder = 9,
		TempItalicTag = 10,
	}
}
