/*
 * Registers Notes.Redo. Gating and execution both come from the base command, which forwards to
 * the notes editor.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesRedoCommand : NotesCommandBaseFullyAsync
	{
		static NotesRedoCommand()
		{
			CommandBase.Ids[typeof(NotesRedoCommand)] = "Notes.Redo";
		}

		public NotesRedoCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
