/*
 * Registers Notes.ParagraphFormatting.JustifyCenter. It has no overrides, so visibility and
 * execution come entirely from NotesFormattingCommandBaseFullyAsync.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingJustifyCenter : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingJustifyCenter()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingJustifyCenter)] = "Notes.ParagraphFormatting.JustifyCenter";
		}

		public NotesParagraphFormattingJustifyCenter(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
