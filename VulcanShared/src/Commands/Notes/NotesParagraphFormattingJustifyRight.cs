/*
 * Registers Notes.ParagraphFormatting.JustifyRight. The type adds no members and relies on
 * NotesFormattingCommandBaseFullyAsync for all behavior.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingJustifyRight : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingJustifyRight()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingJustifyRight)] = "Notes.ParagraphFormatting.JustifyRight";
		}

		public NotesParagraphFormattingJustifyRight(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
