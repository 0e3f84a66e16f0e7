/*
 * Registers a command id and narrows the inherited visibility, so the command shows only when the
 * base check passes and alternate commands are on.
 */
using Venus;
using VulcanShared.Pages;
using CommandManager = Venus.CommandManager;

namespace VulcanShared.Commands.Notes
{
	/// <summary>
	/// Shown only with alternate commands, in place of the ordinary copy.
	/// </summary>
	[CommandManager.ModifierUpdateAttribute]
	public class NotesCopyAsHtmlSourceCommand : NotesCommandBaseFullyAsync
	{
		static NotesCopyAsHtmlSourceCommand()
		{
			CommandBase.Ids[typeof(NotesCopyAsHtmlSourceCommand)] = "Notes.CopyAsHtmlSource";
		}

		public NotesCopyAsHtmlSourceCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		public override async Task<bool> IsVisibleAsync()
		{
			// Because && short-circuits, ShowAlternateCommands is read only after the awaited base
			// check returns true.
			return (await base.IsVisibleAsync()) && (base.ShowAlternateCommands);
		}
	}
}
