/*
 * Registers Notes.ParagraphFormatting.Heading6. Like the other heading commands, it only supplies
 * an id to NotesFormattingCommandBaseFullyAsync.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingHeading6 : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingHeading6()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingHeading6)] = "Notes.ParagraphFormatting.Heading6";
		}

		public NotesParagraphFormattingHeading6(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
