/*
 * Registers Notes.ParagraphFormatting.JustifyLeft. Everything beyond the id registration is
 * inherited from NotesFormattingCommandBaseFullyAsync without change.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingJustifyLeft : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingJustifyLeft()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingJustifyLeft)] = "Notes.ParagraphFormatting.JustifyLeft";
		}

		public NotesParagraphFormattingJustifyLeft(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
