/*
 * Registers Notes.ParagraphFormatting.Outdent. No members are added, so every behavior is
 * inherited from NotesFormattingCommandBaseFullyAsync.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingOutdent : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingOutdent()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingOutdent)] = "Notes.ParagraphFormatting.Outdent";
		}

		public NotesParagraphFormattingOutdent(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
