/*
 * Registers Notes.ParagraphFormatting.Indent. All behavior is inherited from
 * NotesFormattingCommandBaseFullyAsync, and this class supplies only the id.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingIndent : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingIndent()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingIndent)] = "Notes.ParagraphFormatting.Indent";
		}

		public NotesParagraphFormattingIndent(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
