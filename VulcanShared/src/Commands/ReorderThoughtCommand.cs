using System;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;

namespace VulcanShared.Commands
{
	/// <summary>
	/// Small async base for the "move the action thought to the beginning/end of
	/// the upcoming zone" commands. Resolves the topological root that owns the
	/// thought's zone, falling back to the active thought.
	/// </summary>
	public abstract class ReorderThoughtToEndpointCommandBase : VulcanCommandBaseFullyAsync
	{
		/// <summary>
		/// Returns the order_number to apply: 0 for "beginning", int.MaxValue for "end".
		/// </summary>
		protected abstract int GetTargetIndex();

		protected ReorderThoughtToEndpointCommandBase(VulcanShared.Pages.VulcanInteractionManager interactionManager) : base(interactionManager) { }

		public override Task<bool> IsVisibleAsync()
		{
			// Write access, a brain context and an action thought are all required before any
			// layout or link lookup.
			if (!IsBrainContextAvailable || !IsThoughtAvailable || !CanWrite)
				return Task.FromResult(false);
			if (BrainContext.ActiveThought == null)
				return Task.FromResult(false);
			// Action thought must not be the focused thought — reordering the
			// focused thought inside its own zone is a no-op.
			if (Thought.Id == BrainContext.ActiveThought.Id)
				return Task.FromResult(false);

			PlexLayout plexLayout = BrainSettings.PlexLayout;
			// Reordering is only offered in the selection-based plex layouts; other layouts return
			// false.
			if (plexLayout != PlexLayout.SingleSelection && plexLayout != PlexLayout.MultipleSelectionVertical && plexLayout != PlexLayout.MultipleSelectionHorizontal)
				return Task.FromResult(false);

			string relation = ResolveRelation();
			// Sibling and unknown relations are excluded; only child, parent and jump zones can be
			// reordered.
			return Task.FromResult(relation == "child" || relation == "parent" || relation == "jump");
		}

		public override Task<bool> CanExecuteAsync() => IsVisibleAsync();

		protected override async Task ExecuteAsync()
		{
			string relation = ResolveRelation();
			// The relation is resolved again because state may change between the status check and
			// execution.
			if (relation != "child" && relation != "parent" && relation != "jump")
				return;

			// Topological root for the action thought's zone. Two cases:
			//   A) The action thought lives in a deeper zone: the action
			//      thought knows its own root via ActionTopologicalRootId.
			//   B) The action thought is in the same zone the active thought
			//      heads (typical case): the relevant zone is the active thought
			//      itself, so fall back to BrainContext.ActiveThoughtId.
			var topoRootId = ActionTopologicalRootId ?? BrainContext.ActiveThoughtId;

			// The index is 0 for the beginning or int.MaxValue for the end; the current sort
			// method and natural ordering flag go with it.
			bool ok = await BrainContext.ReorderThoughtInZoneAsync(
				Thought.Id,
				topoRootId,
				relation,
				GetTargetIndex(),
				BrainSettings.ThoughtSortMethod,
				NavState?.IsNaturalOrdering(topoRootId) ?? false);

			// When the reorder fails, caches and view are left untouched.
			if (!ok) return;

			// Manual reorder shifts every sibling in the zone, so any cached
			// "natural ordering" flag for this root is now wrong. Clear it and
			// the cached command states.
			NavState?.RemoveNaturalOrdering(topoRootId);
			// Command states are cached by the hub, so they are reset after the order changes.
			_commandStatusHub?.ResetAsyncStateCaches();

			// Re-anchor and rerender so the new position is reflected
			// immediately rather than waiting for a manual reload.
			if (NavState != null)
				await NavState.ActivateThoughtAsync(BrainContext.ActiveThoughtId);
			// Rerendering always follows, even when there is no navigation state to re-anchor.
			await RerenderAsync();
		}

		/// <summary>
		/// Resolves the action thought's relation to the active thought:
		///   "child" | "parent" | "jump" — success cases.
		///   any other non-null value, or null — fall through to IsVisible=false.
		/// </summary>
		private string ResolveRelation()
		{
			// A relation already supplied for the action item wins over looking it up in the
			// graph.
			var relation = ActionZoneRelation;
			if (!string.IsNullOrEmpty(relation))
				return relation;

			if (BrainContext?.BrainGraph == null || BrainContext.ActiveThought == null || Thought == null)
				return null;

			Guid activeId = BrainContext.ActiveThought.Id;
			var links = BrainContext.BrainGraph.GetLinksForThought(activeId);
			if (links == null) return null;

			Link link = links.FirstOrDefault(l =>
				(l.ThoughtIdA == activeId && l.ThoughtIdB == Thought.Id) ||
				(l.ThoughtIdB == activeId && l.ThoughtIdA == Thought.Id));
			if (link == null) return null;

			// Link relations are stored from A's side, so the opposite is taken when the active
			// thought is B; a child link from B becomes a parent from the active side.
			LinkRelation relationFromActive = link.ThoughtIdA == activeId
				? link.Relation
				: Link.GetOpposite(link.Relation);

			return relationFromActive switch
			{
				LinkRelation.Child => "child",
				LinkRelation.Parent => "parent",
				LinkRelation.Jump => "jump",
				LinkRelation.Sibling => "sibling",
				_ => null
			};
		}
	}

	/// <summary>
	/// Move the action thought to the beginning of the upcoming zone (before
	/// the current first sibling).
	/// </summary>
	public class ReorderThoughtToBeginningCommand : ReorderThoughtToEndpointCommandBase
	{
		static ReorderThoughtToBeginningCommand()
		{
			CommandBase.Ids[typeof(ReorderThoughtToBeginningCommand)] = "Thought.ReorderToBeginning";
		}

		public ReorderThoughtToBeginningCommand(VulcanShared.Pages.VulcanInteractionManager interactionManager) : base(interactionManager) { }

		protected override int GetTargetIndex() => 0;
	}

	/// <summary>
	/// Move the action thought to the end of the upcoming zone (after the
	/// current last sibling).
	/// </summary>
	public class ReorderThoughtToEndCommand : ReorderThoughtToEndpointCommandBase
	{
		static ReorderThoughtToEndCommand()
		{
			CommandBase.Ids[typeof(ReorderThoughtToEndCommand)] = "Thought.ReorderToEnd";
		}

		public ReorderThoughtToEndCommand(VulcanShared.Pages.VulcanInteractionManager interactionManager) : base(interactionManager) { }

		protected override int GetTargetIndex() => int.MaxValue;
	}
}
