/*
 * Registers Notes.ParagraphFormatting.Heading1. Its behavior is inherited unchanged from
 * NotesFormattingCommandBaseFullyAsync, and this type contributes only the id.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingHeading1 : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingHeading1()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingHeading1)] = "Notes.ParagraphFormatting.Heading1";
		}

		public NotesParagraphFormattingHeading1(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
