/*
 * Registers Notes.ParagraphFormatting.Normal and otherwise defers entirely to
 * NotesFormattingCommandBaseFullyAsync for how it is shown and run.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingNormal : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingNormal()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingNormal)] = "Notes.ParagraphFormatting.Normal";
		}

		public NotesParagraphFormattingNormal(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
