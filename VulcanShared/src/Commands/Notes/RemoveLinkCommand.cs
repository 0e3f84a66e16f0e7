/*
 * Offers link removal for the link whose tooltip was last shown, unless that link is a mention. It
 * executes by calling the edit control's UpdateUrlInNoteAsync.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	public class RemoveLinkCommand : NotesCommandBaseFullyAsync
	{
		static RemoveLinkCommand()
		{
			CommandBase.Ids[typeof(RemoveLinkCommand)] = "Notes.RemoveLink";
		}

		public RemoveLinkCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		public override async Task<bool> CanExecuteAsync()
		{
			return await IsVisibleAsync();
		}

		public override Task<bool> IsVisibleAsync()
		{
			// The != true comparison treats a null mention flag as "not a mention", so such links
			// still offer removal.
			return Task.FromResult(InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipUrl != null && InteractionManager?.InteractionContext?.NoteEditControl?.IsLastLinkTooltipAMention != true);
		}

		protected override async Task ExecuteAsync()
		{
			// If the manager or context is null, the ?? supplies a completed task, so the await
			// simply finishes.
			await (InteractionManager?.InteractionContext?.NoteEditControl.UpdateUrlInNoteAsync("") ?? Task.CompletedTask);
		}
	}
}
