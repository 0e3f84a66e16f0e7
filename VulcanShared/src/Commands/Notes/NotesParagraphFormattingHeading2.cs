/*
 * Registers Notes.ParagraphFormatting.Heading2. Everything else is inherited from
 * NotesFormattingCommandBaseFullyAsync with no overrides.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingHeading2 : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingHeading2()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingHeading2)] = "Notes.ParagraphFormatting.Heading2";
		}

		public NotesParagraphFormattingHeading2(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
