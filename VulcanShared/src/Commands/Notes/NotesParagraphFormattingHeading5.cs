/*
 * Registers Notes.ParagraphFormatting.Heading5. Visibility, enablement and execution all come from
 * NotesFormattingCommandBaseFullyAsync unchanged.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingHeading5 : NotesFormattingCommandBaseFullyAsync
	{
		static NotesParagraphFormattingHeading5()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingHeading5)] = "Notes.ParagraphFormatting.Heading5";
		}

		public NotesParagraphFormattingHeading5(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
