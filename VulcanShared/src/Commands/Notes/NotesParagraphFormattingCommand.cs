/*
 * Registers the Notes.ParagraphFormatting id for a MenuSectionCommandBase subclass. The type holds
 * nothing beyond that registration.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesParagraphFormattingCommand : MenuSectionCommandBase
	{
		public NotesParagraphFormattingCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		static NotesParagraphFormattingCommand()
		{
			CommandBase.Ids[typeof(NotesParagraphFormattingCommand)] = "Notes.ParagraphFormatting";
		}
	}
}
