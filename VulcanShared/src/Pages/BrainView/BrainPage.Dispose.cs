using Microsoft.JSInterop;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// Disposal of the page: unhooks what the other pieces subscribed, releases the brain context the
/// page holds (as SetBrainAsync does when it switches brains) and leaves the page locator.
/// </summary>
public partial class BrainPage
{
    public async ValueTask DisposeAsync()
    {
        VenusSession.WindowResizedAsync -= WindowResizedHandlerAsync;
        VenusSession.SetupComplete -= OnVenusSessionSetupCompleteHandler;
        VenusSession.IsDarkChanged -= OnDarkModeChanged;
        AppStateManager.ContainerActivated -= HandleContainerActivated;
        AppStateManager.TabSwitched -= HandleTabSwitched;
        FocusManager.OnFocusChanged -= HandleFocusChanged;
        FocusManager.OnSearchUIShowingChanged -= NotifyUndoRedoCommandsChanged;
        EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
        if (_circuitMessageBus != null)
            _circuitMessageBus.OnMessage -= HandleCircuitMessage;
        if (_windowStateService != null)
            _windowStateService.FullscreenChanged -= OnWindowFullscreenChanged;

        if (_brainContext != null)
        {
            ReleaseBrainContext();
        }

        BrainPageLocator.Remove(this);
        _objRef?.Dispose();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Unhooks the page's handlers from the brain context (every handler removed here must match
    /// one added after a successful open, or the old context keeps this page alive and raises
    /// events into it), then disposes the nav state before the context it is attached to, and the
    /// context itself. Used when the page switches brains (SetBrainAsync) and on disposal.
    /// </summary>
    private void ReleaseBrainContext()
    {
        _brainContext!.ActivatingThought -= BrainContextOnActivatingThought;
        _brainContext.OnAddToRecentThoughts -= HandleAddToRecentThoughts;
        _brainContext.ForgottenThoughtsChanged -= HandleForgottenThoughtsChangedAsync;
        _brainContext.PrivateThoughtsChanged -= HandlePrivateThoughtsChangedAsync;
        _brainContext.BrainSettingsReloaded -= HandleBrainSettingsReloaded;
        _brainContext.BrainGraph.DataEvicted -= DataEvictedHandlerAsync;
        _brainContext.BrainGraph.DataEvicted -= OnServiceEvictedAsync;
        _navState?.Dispose();
        _navState = null;
        _brainContext.Dispose();
        _brainContext = null;
    }
}
