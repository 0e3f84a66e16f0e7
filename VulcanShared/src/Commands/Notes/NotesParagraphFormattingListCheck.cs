/*
 * Registers Notes.ParagraphFormatting.ListCheck. It has no overrides, so
 * NotesFormattingCommandBaseFullyAsync decides visibility, enablement and execution.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingListCheck : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingListCheck()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingListCheck)] = "Notes.ParagraphFormatting.ListCheck";
		}

		public NotesParagraphFormattingListCheck(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
