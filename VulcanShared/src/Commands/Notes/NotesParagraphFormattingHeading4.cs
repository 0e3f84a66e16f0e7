/*
 * Registers Notes.ParagraphFormatting.Heading4 and otherwise defers completely to
 * NotesFormattingCommandBaseFullyAsync for visibility and execution.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingHeading4 : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingHeading4()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingHeading4)] = "Notes.ParagraphFormatting.Heading4";
		}

		public NotesParagraphFormattingHeading4(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
