using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using WelreLio.Client;
using WelreLio.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// Per-tab back/forward history. Tracks location changes for each tab and navigates back or forward through NavigationManager, notifying the BrainTabView of changes.
/// </summary>
public class PageHistory : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.PageHistory");

    private readonly NavigationManager _navigationManager;
    private readonly TabState _tabState;

    /// <summary>
    /// Stacks are kept per tab id because one NavigationManager is shared; the current tab is read
    /// from TabState at each event.
    /// </summary>
    private readonly Dictionary<Guid, Stack<string>> _backStackDictionary = [];
    private readonly Dictionary<Guid, Stack<string>> _forwardStackDictionary = [];

    private Dictionary<Guid, string> _currentLocationDictionary = [];

    public PageHistory(NavigationManager navigationManager, TabState tabState)
    {
        _tabState = tabState;
        _navigationManager = navigationManager;

        _navigationManager.LocationChanged += LocationChangedHandler;
    }

    public event Action NavigationStateChanged;

    public BrainTabView BrainTabView { get; set; }

    /// <summary>
    /// Sets the initial location only if one hasn't been tracked yet for this tab. Uses TryAdd so that a later call cannot overwrite the location already recorded in LocationChangedHandler.
    /// </summary>
    public void SetInitialLocation(string location)
    {
        Guid tabId = _tabState.TabId;
        if (tabId == Guid.Empty)
        {
            return;
        }

        if (_currentLocationDictionary.TryAdd(tabId, location))
        {
            logger.Debug(LogMessage.Create($"Set initial location for tab {tabId}: \"{location}\""));
        }
    }

    private void LocationChangedHandler(object sender, LocationChangedEventArgs e)
    {
        // Only the path is tracked, so query strings and fragments do not create history entries.
        string currentLocation = new Uri(e.Location).AbsolutePath;
        logger.Debug(LogMessage.Create($"Navigation: Location changed to \"{currentLocation}\""));

        Guid tabId = _tabState.TabId;
        if (tabId == Guid.Empty)
        {
            return;
        }

        // The first location seen for a tab only seeds the current location; there is nothing yet
        // to push.
        if (!_currentLocationDictionary.TryGetValue(tabId, out string previousLocation))
        {
            _currentLocationDictionary.Add(tabId, currentLocation);
            return;
        }

        if (String.Equals(previousLocation, currentLocation, StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        if (!_backStackDictionary.TryGetValue(tabId, out Stack<string> backStack))
        {
            backStack = [];
            _backStackDictionary.Add(tabId, backStack);
        }

        if (!_forwardStackDictionary.TryGetValue(tabId, out Stack<string> forwardStack))
        {
            forwardStack = [];
            _forwardStackDictionary.Add(tabId, forwardStack);
        }

        // Thought-level navigation below a brain URL with empty stacks: record the new location without touching the stacks.
        if (backStack.Count == 0 && forwardStack.Count == 0 &&
            previousLocation.StartsWith("/brain/", StringComparison.InvariantCultureIgnoreCase) &&
            currentLocation.StartsWith(previousLocation + "/", StringComparison.InvariantCultureIgnoreCase))
        {
            _currentLocationDictionary[tabId] = currentLocation;
            BrainTabView?.Update();
            NavigationStateChanged?.Invoke();
            return;
        }

        // Check if this navigation is a back/forward action
        // If the new location matches the top of the back stack, we're going back
        if (backStack.TryPeek(out string backLocation) &&
            String.Equals(currentLocation, backLocation, StringComparison.InvariantCultureIgnoreCase))
        {
            backStack.Pop();
            if (!String.IsNullOrEmpty(previousLocation))
            {
                // Skipping a push that equals the top stops duplicates when GoBack has already
                // pushed the same entry.
                if (!forwardStack.TryPeek(out string topForward) ||
                    !String.Equals(previousLocation, topForward, StringComparison.InvariantCultureIgnoreCase))
                {
                    forwardStack.Push(previousLocation);
                }
            }

            _currentLocationDictionary[tabId] = currentLocation;
            BrainTabView?.Update();
            NavigationStateChanged?.Invoke();
            return;
        }

        // If the new location matches the top of the forward stack, we're going forward
        if (forwardStack.TryPeek(out string forwardLocation) &&
            String.Equals(currentLocation, forwardLocation, StringComparison.InvariantCultureIgnoreCase))
        {
            forwardStack.Pop();
            if (!String.IsNullOrEmpty(previousLocation))
            {
                if (!backStack.TryPeek(out string topBack) ||
                    !String.Equals(previousLocation, topBack, StringComparison.InvariantCultureIgnoreCase))
                {
                    backStack.Push(previousLocation);
                }
            }

            _currentLocationDictionary[tabId] = currentLocation;
            BrainTabView?.Update();
            NavigationStateChanged?.Invoke();
            return;
        }

        // This is a new navigation (not back or forward)
        if (!String.IsNullOrEmpty(previousLocation))
        {
            // Don't push onto the back stack when the entry was marked as a silent replace
            if (e.HistoryEntryState == null || !e.HistoryEntryState.Contains("replace-history-entry", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!backStack.TryPeek(out string topBack) ||
                    !String.Equals(previousLocation, topBack, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Also skipped when the previous location sits on top of the forward stack, as
                    // after GoBack.
                    if (!forwardStack.TryPeek(out string topForward) ||
                        !String.Equals(previousLocation, topForward, StringComparison.InvariantCultureIgnoreCase))
                    {
                        backStack.Push(previousLocation);
                    }
                }
            }
        }

        // Clear forward stack on new navigation unless the entry is marked to preserve it
        if (e.HistoryEntryState == null ||
            !e.HistoryEntryState.Contains("preserve-forward-stack", StringComparison.InvariantCultureIgnoreCase))
        {
            // GoBack and GoForward send preserve-forward-stack, so their own navigation does not
            // wipe the forward history they just built.
            forwardStack.Clear();
        }

        _currentLocationDictionary[tabId] = currentLocation;
        BrainTabView?.Update();
        NavigationStateChanged?.Invoke();
    }

    public bool CanGoBack()
    {
        return _backStackDictionary.TryGetValue(_tabState.TabId, out Stack<string> backStack) && backStack.Count > 0;
    }

    public bool CanGoForward()
    {
        return _forwardStackDictionary.TryGetValue(_tabState.TabId, out Stack<string> forwardStack) && forwardStack.Count > 0;
    }

    public void GoBack()
    {
        Guid tabId = _tabState.TabId;
        if (tabId == Guid.Empty)
        {
            return;
        }

        if (!_backStackDictionary.TryGetValue(tabId, out Stack<string> backStack))
        {
            return;
        }

        if (!_forwardStackDictionary.TryGetValue(tabId, out Stack<string> forwardStack))
        {
            return;
        }

        if (!backStack.TryPop(out string backLocation))
        {
            return;
        }

        // _currentLocationDictionary is not modified here; LocationChangedHandler updates it when the navigation happens.
        if (!_currentLocationDictionary.TryGetValue(tabId, out string currentLocation))
        {
            return;
        }

        // The current location is pushed here, before navigating, so the handler's back-match path
        // sees it already on the forward stack and does not push it again.
        if (!String.IsNullOrEmpty(currentLocation))
        {
            if (!forwardStack.TryPeek(out string topForward) ||
                !String.Equals(currentLocation, topForward, StringComparison.InvariantCultureIgnoreCase))
            {
                forwardStack.Push(currentLocation);
            }
        }

        logger.Debug(LogMessage.Create($"Navigation: Go back to \"{backLocation}\""));

        // Preserve forward stack during back navigation - the new location change is a back navigation, not a new one
        _navigationManager.NavigateTo(backLocation, new NavigationOptions { HistoryEntryState = "preserve-forward-stack" });
    }

    public void GoForward()
    {
        Guid tabId = _tabState.TabId;
        if (tabId == Guid.Empty)
        {
            return;
        }

        if (!_backStackDictionary.TryGetValue(tabId, out Stack<string> backStack))
        {
            return;
        }

        if (!_forwardStackDictionary.TryGetValue(tabId, out Stack<string> forwardStack))
        {
            return;
        }

        if (!forwardStack.TryPop(out string forwardLocation))
        {
            return;
        }

        // _currentLocationDictionary is not modified here; LocationChangedHandler updates it when the navigation happens.
        if (!_currentLocationDictionary.TryGetValue(tabId, out string currentLocation))
        {
            return;
        }

        if (!String.IsNullOrEmpty(currentLocation))
        {
            if (!backStack.TryPeek(out string topBack) ||
                !String.Equals(currentLocation, topBack, StringComparison.InvariantCultureIgnoreCase))
            {
                backStack.Push(currentLocation);
            }
        }

        logger.Debug(LogMessage.Create($"Navigation: Go forward to \"{forwardLocation}\""));

        // Preserve forward stack during forward navigation - the new location change is a forward navigation, not a new one
        _navigationManager.NavigateTo(forwardLocation, new NavigationOptions { HistoryEntryState = "preserve-forward-stack" });
    }

    public void Dispose()
    {
        _navigationManager.LocationChanged -= LocationChangedHandler;
    }
}
