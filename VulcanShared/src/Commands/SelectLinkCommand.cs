/*
 * Selects the link joining the active thought and the action thought, then navigates to a route
 * that names the link. Visibility needs a Normal action thought from the open brain.
 * CanExecuteAsync also looks the link up through GetLinkBetweenThoughtsAsync. ExecuteAsync repeats
 * that lookup, clears keyboard navigation, sets the link as the only selected link with the plex
 * updated, and then navigates.
 */
using Venus;
using VulcanShared.Commands;
using System.Threading.Tasks;
using WelreLio.Sys;

namespace VulcanShared.Commands
{
	

	/// <summary>
	/// Select a link command - selects the link between the active thought and action thought
	/// </summary>
	public class SelectLinkCommand : VulcanCommandBaseFullyAsync
	{
		static SelectLinkCommand() {
			CommandBase.Ids[typeof(SelectLinkCommand)] = "Thought.SelectLink";
		}

		public SelectLinkCommand(VulcanShared.Pages.VulcanInteractionManager interactionManager) : base(interactionManager)
		{
		}
		
		public override Task<bool> IsVisibleAsync()
		{
			if (!IsBrainContextAvailable || !IsThoughtAvailable)
			{
				return Task.FromResult(false);
			}

			// Check if the action thought is from the active open brain
			return Task.FromResult(IsActionItemFromOpenBrain && Thought.Kind == WelreLio.Core.Model.ThoughtKind.Normal);
		}

		public override async Task<bool> CanExecuteAsync()
		{
			if (!IsBrainContextAvailable || !IsThoughtAvailable || BrainContext.ActiveThought == null)
			{
				return false;
			}

			return await IsConnectedToActiveThoughtAsync();
		}

		private async Task<bool> IsConnectedToActiveThoughtAsync()
		{
			if (BrainContext.ActiveThought == null)
			{
				return false;
			}

			var (link, _) = await BrainContext.GetLinkBetweenThoughtsAsync(BrainContext.ActiveThought.Id, Thought.Id);
			// Besides requiring a link, this checks that one of its ends, A or B, is the active
			// thought.
			return link != null && (link.ThoughtIdA == BrainContext.ActiveThought.Id || link.ThoughtIdB == BrainContext.ActiveThought.Id);
		}
		
		protected override async Task ExecuteAsync()
		{
			// The link is looked up again because no state is kept from CanExecuteAsync.
			var (link, _) = await BrainContext.GetLinkBetweenThoughtsAsync(BrainContext.ActiveThought.Id, Thought.Id);
			if (link == null || InteractionContext == null) return;

			if (NavState != null)
				await NavState.SetKeyboardNavItemByIdAsync(null);

			await InteractionContext.SetSelectedLinkIdsAsync(new System.Collections.Generic.List<System.Guid> { link.Id }, updatePlex: true);
			// The route carries the brain, the active thought and the link ID, so the selection is
			// part of the navigated address.
			InteractionManager.NavigationManager.NavigateTo(Utils.GetBrainRoute(BrainContext.BrainId, BrainContext.ActiveThoughtId, linkId: link.Id));
		}
	}
}
