/*
 * Registers the notes copy command as Notes.Copy. It is hidden while alternate commands are shown;
 * otherwise it uses the base gating and forwards execution to the notes editor.
 */
using Venus;
using VulcanShared.Pages;
using CommandManager = Venus.CommandManager;

namespace VulcanShared.Commands.Notes
{
	[CommandManager.ModifierUpdateAttribute]
	public class NotesCopyCommand : NotesCommandBaseFullyAsync
	{
		static NotesCopyCommand()
		{
			CommandBase.Ids[typeof(NotesCopyCommand)] = "Notes.Copy";
		}

		public NotesCopyCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		public override async Task<bool> IsVisibleAsync()
		{
			return (await base.IsVisibleAsync()) && (!base.ShowAlternateCommands);
		}
	}
}
