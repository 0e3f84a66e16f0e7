using VulcanShared.Model;
using WelreLio.Client;
using WelreLio.Core.Model;
using Venus;

namespace VulcanShared
{
	/// <summary>
	/// Application state manager for Vulcan Avalonia app.
	/// Implements cross-platform UI state detection for session persistence.
	/// </summary>
	public interface IAppStateManager
	{
		/// <summary>
		/// Gets the current application state for persistence.
		/// </summary>
		/// <returns>Current AppState with UI information</returns>
		AppState GetAppState();

		/// <summary>
		/// Sets information about the last created brain.
		/// </summary>
		/// <param name="brainId">ID of the created brain</param>
		void SetLastCreatedBrain(Guid brainId);

		/// <summary>
		/// Sets information about the last synced brain.
		/// </summary>
		/// <param name="brainId">ID of the synced brain</param>
		/// <param name="syncTime">Time of sync</param>
		void SetLastSyncedBrain(Guid brainId, DateTime syncTime);

		/// <summary>
		/// Sets information about the last search operation.
		/// </summary>
		/// <param name="query">Search query</param>
		/// <param name="brainId">Brain ID where search was performed</param>
		/// <param name="brainName">Brain name</param>
		/// <param name="resultCount">Number of search results</param>
		void SetLastSearch(string query, Guid brainId, string brainName, int resultCount);

		/// <summary>
		/// Sets the active brain currently being worked on.
		/// </summary>
		/// <param name="brainId">ID of the active brain</param>
		/// <param name="brainName">Name of the active brain</param>
		void SetActiveBrain(Guid brainId, string brainName) { }

		/// <summary>
		/// Default empty body so implementers may ignore thought tracking.
		/// </summary>
		void SetActiveThought(Guid thoughtId, string thoughtName) { }

		/// <summary>
		/// Sets the current route being displayed in Deku mode.
		/// </summary>
		/// <param name="route">Current route (e.g., "Home", "Settings", "Brain")</param>
		void SetCurrentRoute(string route) { }

		/// <summary>
		/// Clears the active brain (when navigating away from brain content area).
		/// </summary>
	void ClearActiveBrain() { }
		
		/// <summary>
		/// Event that fires when a new Brain container becomes active.
		/// The payload is the ID of the container that became active.
		/// 
		/// This event bubbles up through the UI hierarchy from nested containers
		/// to BrainPageContainer, which then propagates to PageContainer.
		/// </summary>
		EventHandler<Guid>? ContainerActivated { get; set; }
		
		/// <summary>
		/// Event that fires when the user switches between main tabs.
		/// The payload is the ID of the container that became active.
		/// </summary>
		EventHandler<Guid>? TabSwitched { get; set; }
		
		/// <summary>
		/// Reference to the IsBrainBoxDialogShowing function in AvaloniaPageContainer.
		/// This allows BrainContentAreaContainer to check state without circular references.
		/// </summary>
		Func<bool>? IsBrainBoxDialogShowingFunc { get; set; }
	}
}
