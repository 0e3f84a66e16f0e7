using System.Globalization;
using Venus;
using WelreLio.Core.Model;
using VulcanShared.Controls.Dialogs;
namespace VulcanShared.Pages.BrainView;

public partial class BrainPage : VenusComponentBase, IAsyncDisposable, IInteractionContext, IPageContext
{
	#region Plex Position Management

	private async Task OnSplitterPositionChangedAsync(double newPercent)
	{
		// Changes are ignored while a pane is maximized, before UI state is set up, for phone
		// users, or when the value is NaN or outside 0–100.
		if (_brainContext != null &&
			SplitterMaximizedPane == Venus.Controls.Splitter.MaximizedPane.None &&
			_isUiStateInitialized &&
			!VenusSession.IsPhoneUser &&
			!double.IsNaN(newPercent) && newPercent >= 0 && newPercent <= 100)
		{
			// An unchanged value returns early and is neither stored nor saved.
			if (newPercent == _plexPositionPercent)
				return;

			_plexPositionPercent = newPercent;
			_plexPositionDirty = true;
			// Forces the next render to apply this position.
			_forceNextPlexPosition = true;
			await InvokeAsync(StateHasChanged);

			// Persist immediately — user has made an intentional change
			var keys = GetNavigationTypeSettingKeys(_navigationType);
			// The value is written with the invariant culture, so 42.5 is always stored as "42.5"
			// and never as "42,5".
			await SetBrainSettingAsync(keys.PlexPositionPercent,
				_plexPositionPercent.ToString(CultureInfo.InvariantCulture));
		}
	}

	#endregion

	#region MOTD
	private async Task FetchGlobalMotdMessagesAsync()
	{
		try
		{
			var messages = await MotdService.FetchAndFilterAsync(
				WelreLio.Core.Model.MotdDestination.Global,
				ClientInfo.UserId);
			_globalMotdFetchedUtc = DateTime.UtcNow;

			// An empty result still replaces existing messages so earlier ones are cleared; a null
			// result leaves them as they are.
			if (messages != null && (messages.Count > 0 || _globalMotdMessages.Count > 0))
			{
				_globalMotdMessages = messages;
				await InvokeAsync(StateHasChanged);
			}
		}
		catch { /* silent — never block page load */ }
	}

	#endregion

	#region Dialog & IFrame Events
	/// <summary>
	/// Gets the attachment source for dialog filter access.
	/// </summary>
	public async Task<IAttachmentSource> GetDialogAttachmentSourceAsync()
	{
		if (ActiveBrainDialogs?.DialogItemId == null)
			return null;

		return await BrainContext.GetThoughtOrLinkAsync(ActiveBrainDialogs.DialogItemId.Value);
	}
	#endregion

	#region Navigation

	/// <summary>
	/// Focuses the search field in presentation mode by opening, activating, and
	/// clearing the popover. The popover stays open for the user to type extra terms.
	/// </summary>
	private async Task FocusPresentationSearchAsync(string key = null)
	{
		if (_isPresentationMode && _presentationSearchPopover != null)
		{
			if (!_presentationSearchPopover.IsShowing)
			{
				_presentationSearchPopover.Show(8, 8);
				await InvokeAsync(StateHasChanged);
				// The short delay gives the newly shown popover time to render before the selector
				// is focused.
				await Task.Delay(50);
			}

			if (_presentationSearchSelector != null)
			{
				_presentationSearchSelector.SetSearchText(key);
				await _presentationSearchSelector.FocusAsync();
			}
		}
	}

	/// <summary>
	/// Handles navigation from presentation mode search.
	/// </summary>
	private async Task HandlePresentationSearchNavigateAsync(ThoughtSelectorResult result)
	{
		// The popover is hidden first, even when no thought was chosen.
		_presentationSearchPopover?.Hide();

		if (result.FirstThought != null && BrainContext != null)
		{
			await BrainContext.ActivateThoughtAsync(result.FirstThought.Id);
		}

		// Navigate to the plex so the user can explore from their selection.
		// PresentationMode must remain visible so the plex's own popover-based
		// search control appears when the user taps the search button.
		// Set bit to rebuild the PlexBrowser in plex mode at the new thought.
		_pendingFocusPlexContainer = true;
		await InvokeAsync(StateHasChanged);
	}
	#endregion
}
