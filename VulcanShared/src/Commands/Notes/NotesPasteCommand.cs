/*
 * Registers the notes paste command as Notes.Paste, with no overrides of the base forwarding
 * command.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesPasteCommand : NotesCommandBaseFullyAsync
	{
		static NotesPasteCommand()
		{
			CommandBase.Ids[typeof(NotesPasteCommand)] = "Notes.Paste";
		}

		public NotesPasteCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
