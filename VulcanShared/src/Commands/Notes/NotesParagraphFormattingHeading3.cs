/*
 * Registers Notes.ParagraphFormatting.Heading3. The type adds no members; all behavior comes from
 * NotesFormattingCommandBaseFullyAsync.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingHeading3 : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingHeading3()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingHeading3)] = "Notes.ParagraphFormatting.Heading3";
		}

		public NotesParagraphFormattingHeading3(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
