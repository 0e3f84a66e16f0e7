/*
 * Registers the notes cut command as Notes.Cut, with visibility and execution left entirely to the
 * base forwarding command.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesCutCommand : NotesCommandBaseFullyAsync
	{
		static NotesCutCommand()
		{
			CommandBase.Ids[typeof(NotesCutCommand)] = "Notes.Cut";
		}

		public NotesCutCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
