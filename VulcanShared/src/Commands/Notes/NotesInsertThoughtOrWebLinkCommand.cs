/*
 * Registers Notes.InsertThoughtOrWebLink with no overrides, so it is gated on the note edit
 * control and forwards its Id to the editor.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertThoughtOrWebLinkCommand : NotesCommandBaseFullyAsync
	{
		static NotesInsertThoughtOrWebLinkCommand()
		{
			CommandBase.Ids[typeof(NotesInsertThoughtOrWebLinkCommand)] = "Notes.InsertThoughtOrWebLink";
		}

		public NotesInsertThoughtOrWebLinkCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}
	}
}
