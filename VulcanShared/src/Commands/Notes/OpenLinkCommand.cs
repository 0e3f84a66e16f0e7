/*
 * Opens the URL of the link whose tooltip was last shown in the note editor, but only when that
 * link has no associated thought. The URL is handed to UrlOpener together with the brain's
 * same-target setting.
 */
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands.Notes
{
	/// <summary>
	/// Opens a tooltip link that points outside welrelio.
	/// </summary>
	public class OpenLinkCommand : NotesCommandBaseFullyAsync
	{
		static OpenLinkCommand()
		{
			CommandBase.Ids[typeof(OpenLinkCommand)] = "Notes.OpenLink";
		}

		private WelreLio.Core.Model.Thought Thought => InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipThought;

		public OpenLinkCommand(VulcanInteractionManager interactionManager)
			: base(interactionManager)
		{
		}

		public override async Task<bool> CanExecuteAsync()
		{
			return await IsVisibleAsync();
		}

		public override Task<bool> IsVisibleAsync()
		{
			// A non-null tooltip thought hides this command even when a URL is also present, so
			// the two cases never both show it.
			return Task.FromResult(Thought == null && InteractionManager?.InteractionContext?.NoteEditControl?.LastLinkTooltipUrl != null);
		}

		protected override async Task ExecuteAsync()
		{
			await OpenUrlAsync(InteractionManager?.InteractionContext?.NoteEditControl.LastLinkTooltipUrl);
		}

		/// <summary>
		/// The url can be null; it is passed through unchanged.
		/// </summary>
		private async Task OpenUrlAsync(string? url)
		{
			await UrlOpener.OpenUrlAsync(url, BrainSettings.OpenUrlsInSameTarget);
		}
	}
}
