/*
 * Registers Notes.InsertTOC, which forwards execution to the notes editor.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertTableOfContentsCommand : NotesCommandBaseFullyAsync
	{
		static NotesInsertTableOfContentsCommand()
		{
			CommandBase.Ids[typeof(NotesInsertTableOfContentsCommand)] = "Notes.InsertTOC";
		}

		public NotesInsertTableOfContentsCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		/// <summary>
		/// Enablement comes solely from IsInTable: it is off whenever the editor reports
		/// Notes.Table as true, and on when that state is false or missing.
		/// </summary>
		public override Task<bool> CanExecuteAsync()
		{
			return Task.FromResult(!IsInTable);
		}
	}
}
