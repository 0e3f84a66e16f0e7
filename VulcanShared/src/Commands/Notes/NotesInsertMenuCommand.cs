/*
 * Registers the Notes.InsertMenu id for a MenuSectionCommandBase subclass and adds no behavior
 * beyond that registration.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertMenuCommand : MenuSectionCommandBase
	{
		public NotesInsertMenuCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		static NotesInsertMenuCommand()
		{
			CommandBase.Ids[typeof(NotesInsertMenuCommand)] = "Notes.InsertMenu";
		}
	}
}
