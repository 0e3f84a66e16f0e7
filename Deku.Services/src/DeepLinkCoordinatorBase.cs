using System.Collections.Concurrent;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Deku.Services.Platform;

namespace Deku.Services;

/// <summary>
/// Base class for deep link coordination on desktop platforms.
/// Handles routing deep links to the appropriate window based on content state.
/// </summary>
public abstract class DeepLinkCoordinatorBase : IDeepLinkCoordinator
{
    /// <summary>
    /// Keeps deep links that arrive before a window's container is ready and hands them over when
    /// the container registers.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DeepLinkCoordinatorBase");
    /// <summary>
    /// Hosts that are not brain ids; links to them never name a brain and go to the focused window.
    /// </summary>
    protected static readonly string[] AllowedDirectAccess = new[] { "brains", "debug", "logs" };
    protected readonly IDeepLinkService _deepLinkService;

    // Track which windows have a container ready, using a counter (supports multiple containers per window)
    private readonly ConcurrentDictionary<object, int> _readyWindowContainers = new();

    // Track pending deep links per window (when container not yet ready)
    private readonly ConcurrentDictionary<object, string> _pendingDeepLinks = new();

    // When ALL containers are gone and no window exists, store here for pickup by next window
    private string? _globalPendingDeepLink;

    protected DeepLinkCoordinatorBase(IDeepLinkService deepLinkService)
    {
        _deepLinkService = deepLinkService;
    }

    /// <summary>
    /// Register a container and return pending deep link if any
    /// </summary>
    public string? RegisterContainerAndGetPendingDeepLink(object windowIdentifier)
    {
        // Null or invalid identifiers are never counted, so they can never receive a pending link.
        if (windowIdentifier == null || !IsValidWindowIdentifier(windowIdentifier))
        {
            return null;
        }

        // A counter rather than a flag, so one container closing does not mark the window not
        // ready while another container in it is still open.
        _readyWindowContainers.AddOrUpdate(windowIdentifier, 1, (_, count) => count + 1);
        logger.Debug(LogMessage.Create($"Container registered for window {windowIdentifier}, count={_readyWindowContainers[windowIdentifier]}"));

        // First check per-window pending deep link
        if (_pendingDeepLinks.TryRemove(windowIdentifier, out var pending))
        {
            logger.Info(LogMessage.Create($"Returning pending deep link for window {windowIdentifier}: {pending}"));
            return pending;
        }

        // Then check global pending (from when all containers were gone)
        if (_globalPendingDeepLink != null)
        {
            var global = _globalPendingDeepLink;
            _globalPendingDeepLink = null;
            logger.Info(LogMessage.Create($"Delivering global pending deep link to first container: {global}"));
            return global;
        }

        return null;
    }

    /// <summary>
    /// Unregister a container when it's disposed
    /// </summary>
    public void UnregisterContainer(object windowIdentifier)
    {
        if (windowIdentifier == null || !IsValidWindowIdentifier(windowIdentifier))
        {
            return;
        }

        // The count is clamped at zero so an extra unregister cannot make it negative, and zeroed
        // entries are removed so IsWindowReady reports false.
        _readyWindowContainers.AddOrUpdate(windowIdentifier, 0, (_, count) => Math.Max(0, count - 1));
        if (_readyWindowContainers.TryGetValue(windowIdentifier, out var remaining) && remaining <= 0)
        {
            _readyWindowContainers.TryRemove(windowIdentifier, out _);
        }
        logger.Debug(LogMessage.Create($"Container unregistered for window {windowIdentifier}"));
    }

    /// <summary>
    /// Check if a window's container is ready
    /// </summary>
    protected bool IsWindowReady(object windowIdentifier)
    {
        return _readyWindowContainers.TryGetValue(windowIdentifier, out var count) && count > 0;
    }

    /// <summary>
    /// Store a pending deep link to be delivered when the container signals ready
    /// </summary>
    protected void StorePendingDeepLink(object windowIdentifier, string url)
    {
        logger.Info(LogMessage.Create($"Window {windowIdentifier} not ready, storing pending deep link"));
        // Only the latest link is kept per window; a newer link replaces an older one that was not
        // yet delivered.
        _pendingDeepLinks[windowIdentifier] = url;
    }

    /// <summary>
    /// Store a deep link as global pending (will be delivered to next container that registers)
    /// </summary>
    protected void StoreAsGlobalPending(string url)
    {
        logger.Info(LogMessage.Create("Storing deep link as global pending: " + url));
        // Holds a single link; a later one replaces an earlier one that was not picked up.
        _globalPendingDeepLink = url;
    }

    /// <summary>
    /// Parse brain ID from a brain:// URI
    /// </summary>
    protected Guid ParseBrainIdFromUri(Uri uri)
    {
        if (uri.Scheme != "brain")
        {
            return Guid.Empty;
        }

        // brain://brains or brain://debug or brain://logs - not brain-specific
        if (AllowedDirectAccess.Contains(uri.Host))
        {
            return Guid.Empty;
        }

        if (uri.Segments.Length < 2)
        {
            return Guid.Empty;
        }

        var brainIdPart = uri.Segments[1].TrimEnd('/');
        if (string.IsNullOrWhiteSpace(brainIdPart))
        {
            return Guid.Empty;
        }

        // Any text that cannot be read as a short guid is treated as a non-brain link rather than
        // an error.
        try
        {
            return GuidUtility.ParseShortGuid(brainIdPart);
        }
        catch
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Find the best target window and tab for a brain ID
    /// </summary>
    protected (object windowId, Guid? tabId, bool needsTabActivation)? FindBestTarget(Guid brainId)
    {
        // An active tab showing welrelio is preferred over a background tab, even when that
        // background tab is in the focused window.
        var allWindows = GetAllWindowTabManagers();

        // First priority: brain is open in active tab of some window
        foreach (var (windowId, manager) in allWindows)
        {
            if (manager.IsBrainOpenInActiveTab(brainId))
            {
                var activeTab = manager.GetActiveTab();
                logger.Info(LogMessage.Create($"Found brain {brainId} in active tab of window {windowId}"));
                // A match in the active tab needs no tab switch.
                return (windowId, activeTab?.Id, needsTabActivation: false);
            }
        }

        // Second priority: any window with welrelio open in any tab
        foreach (var (windowId, manager) in allWindows)
        {
            var tab = manager.FindTabWithBrain(brainId);
            if (tab != null)
            {
                logger.Info(LogMessage.Create($"Found brain {brainId} in non-active tab of window {windowId}"));
                return (windowId, tab.Id, needsTabActivation: true);
            }
        }

        logger.Info(LogMessage.Create($"Brain {brainId} not found in any window"));
        return null;
    }

    /// <summary>
    /// Handle a deep link: pick the target window, focus it, activate the tab if needed and deliver the URL
    /// </summary>
    protected async Task HandleDeepLinkCoreAsync(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        logger.Info(LogMessage.Create($"DeepLinkCoordinator handling: {url}"));

        try
        {
            // An invalid URL throws here and goes to the error path, which still tries to deliver
            // the raw URL to the focused window.
            var uri = new Uri(url);
            var brainId = ParseBrainIdFromUri(uri);

            Guid? targetTabId = null;
            var needsTabActivation = false;
            object? targetWindowId;

            if (brainId == Guid.Empty)
            {
                // Non-brain deep link: use focused window
                targetWindowId = await GetFocusedWindowIdAsync();
            }
            else
            {
                // Brain-specific deep link: find best target
                var target = FindBestTarget(brainId);
                if (target != null)
                {
                    (targetWindowId, targetTabId, needsTabActivation) = target.Value;
                }
                else
                {
                    // A brain that is open nowhere is sent to the focused window, which then opens
                    // it.
                    targetWindowId = await GetFocusedWindowIdAsync();
                }
            }

            if (targetWindowId == null)
            {
                logger.Info(LogMessage.Create("No window available, storing as global pending deep link"));
                StoreAsGlobalPending(url);
                return;
            }

            // If window container isn't ready (all containers closed/closing), cache for next container to pick up
            if (!IsWindowReady(targetWindowId))
            {
                StorePendingDeepLink(targetWindowId, url);
                return;
            }

            // Focus the window first (brings it to foreground)
            await FocusWindowAsync(targetWindowId);

            // If tab activation is needed, activate the tab
            if (needsTabActivation && targetTabId.HasValue && brainId != Guid.Empty)
            {
                await ActivateTabWithBrainAsync(targetWindowId, brainId);
            }

            // Deliver deep link (platform-specific implementation)
            await DeliverDeepLinkAsync(targetWindowId, url, targetTabId);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Error handling deep link: " + ex.Message));
            await HandleDeepLinkErrorAsync(url, ex);
        }
    }

    /// <summary>
    /// Activate a tab containing a specific brain
    /// </summary>
    protected virtual async Task ActivateTabWithBrainAsync(object windowIdentifier, Guid brainId)
    {
        var allWindows = GetAllWindowTabManagers();
        foreach (var (wId, manager) in allWindows)
        {
            if (Equals(wId, windowIdentifier))
            {
                var tab = manager.FindTabWithBrain(brainId);
                if (tab != null)
                {
                    await manager.ActivateTabAsync(tab);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Handle errors when processing deep links
    /// </summary>
    protected virtual async Task HandleDeepLinkErrorAsync(string url, Exception ex)
    {
        // Fall back to the focused window
        var targetWindowId = await GetFocusedWindowIdAsync();
        if (targetWindowId != null && IsWindowReady(targetWindowId))
        {
            await DeliverDeepLinkAsync(targetWindowId, url, targetTabId: null);
        }
        else if (targetWindowId != null)
        {
            StorePendingDeepLink(targetWindowId, url);
        }
    }

    // Abstract methods for platform-specific implementation

    /// <summary>
    /// Validate that an identifier is valid for this platform
    /// </summary>
    protected abstract bool IsValidWindowIdentifier(object windowIdentifier);

    /// <summary>
    /// Handle the actual deep link URL
    /// </summary>
    public abstract Task HandleDeepLinkAsync(string url);

    /// <summary>
    /// Get all window tab managers for brain lookup
    /// </summary>
    protected abstract IEnumerable<(object windowId, IWindowTabManager tabManager)> GetAllWindowTabManagers();

    /// <summary>
    /// Get the currently focused window identifier
    /// </summary>
    protected abstract Task<object?> GetFocusedWindowIdAsync(bool fallbackToFirst = true);

    /// <summary>
    /// Focus a window by identifier
    /// </summary>
    protected abstract Task FocusWindowAsync(object windowIdentifier);

    /// <summary>
    /// Deliver deep link to container (platform-specific)
    /// </summary>
    protected abstract Task DeliverDeepLinkAsync(object windowIdentifier, string url, Guid? targetTabId);
}
