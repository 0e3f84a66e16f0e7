/*
 * Registers Notes.InsertDate. All behavior is inherited, so running it simply passes the command's
 * Id to the notes editor.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertDateCommand : NotesCommandBaseFullyAsync
	{
		static NotesInsertDateCommand()
		{
			CommandBase.Ids[typeof(NotesInsertDateCommand)] = "Notes.InsertDate";
		}

		public NotesInsertDateCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
