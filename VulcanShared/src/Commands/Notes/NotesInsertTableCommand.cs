/*
 * Registers Notes.InsertTable, which forwards execution to the notes editor.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class NotesInsertTableCommand : NotesCommandBaseFullyAsync
	{
		static NotesInsertTableCommand()
		{
			CommandBase.Ids[typeof(NotesInsertTableCommand)] = "Notes.InsertTable";
		}

		public NotesInsertTableCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		/// <summary>
		/// Enablement depends only on IsInTable rather than on the base check, so the command is
		/// disabled while the Notes.Table state is true.
		/// </summary>
		public override Task<bool> CanExecuteAsync()
		{
			return Task.FromResult(!IsInTable);
		}
	}
}
