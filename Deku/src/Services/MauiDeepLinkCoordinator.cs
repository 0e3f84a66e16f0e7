using Deku.Controls;
using Deku.Pages;
using Deku.Services.Platform;
using WelreLio.Sys.Logging;

namespace Deku.Services;

/// <summary>
/// MAUI-specific deep link coordinator that integrates with Window/MainPage architecture.
/// Uses ExternalAuthProviderBase.HandleAuthCallback for Auth0 callback routing via the
/// NavigatingHandler URL interception path.
/// 
/// Window Identifier: Window object
/// - Uses App.LastActiveWindow to track which window last received input
/// - Falls back to first window if no last active window
/// </summary>
public class MauiDeepLinkCoordinator : DeepLinkCoordinatorBase
{
    static readonly ILogger logger = LogManager.GetLogger("Deku.Services.MauiDeepLinkCoordinator");

    readonly MainPageLocator _mainPageLocator;
    readonly DekuContainerLocator _dekuContainerLocator;

    public MauiDeepLinkCoordinator(IDeepLinkService deepLinkService, MainPageLocator mainPageLocator, DekuContainerLocator dekuContainerLocator) : base(deepLinkService)
    {
        _mainPageLocator = mainPageLocator;
        _dekuContainerLocator = dekuContainerLocator;
    }

    /// <summary>
    /// The Auth0 check runs first so callback URLs never reach the base class, which would parse
    /// them as URIs.
    /// </summary>
    public override async Task HandleDeepLinkAsync(string url)
    {
        // Auth0 callback intercept happens here (before framework parses as URI)
        // Real Auth0 redirects come as https:///auth/callback (empty host) which the
        // framework's UriNavigatingEventArgs.Url property would throw on
        if (!string.IsNullOrEmpty(url) && IsAuth0Callback(url))
        {
            logger.Info(LogMessage.Create("MauiDeepLinkCoordinator received Auth0 callback"));
            ExternalAuthProviderBase.HandleAuthCallback(url);
            return;
        }

        // Delegate remaining URLs to parent
        await base.HandleDeepLinkCoreAsync(url);
    }

    /// <summary>
    /// Distinguish Auth0 callback URLs from deep links before any URI parse.
    /// Matches both welrelio://auth0/callback internal marker and the https:///auth/callback
    /// with empty host format that real Auth0 redirects use.
    /// </summary>
    static bool IsAuth0Callback(string url)
    {
        // This scheme prefix is matched as plain text, case-insensitively, before any parsing.
        if (url.StartsWith("brain://auth0/callback", StringComparison.OrdinalIgnoreCase))
            return true;

        // The empty-host https form does not parse as a URI, so it is matched as plain text.
        const string emptyHostCallback = "https:///auth/callback";
        if (url.StartsWith(emptyHostCallback, StringComparison.OrdinalIgnoreCase)
            && (url.Length == emptyHostCallback.Length || url[emptyHostCallback.Length] is '?' or '#'))
            return true;

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Any absolute URI with path "/auth/callback" counts as a callback, whatever its
            // scheme or host.
            return uri.AbsolutePath.Equals("/auth/callback", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    protected override bool IsValidWindowIdentifier(object windowIdentifier)
    {
        return windowIdentifier is Window;
    }

    protected override IEnumerable<(object windowId, IWindowTabManager tabManager)> GetAllWindowTabManagers()
    {
        var mainPages = _mainPageLocator.GetAll();

        foreach (var mainPage in mainPages)
        {
            // Pages without a window or tab manager are skipped so every pair yielded can receive
            // a link.
            if (mainPage?.Window != null && mainPage.TabManager != null)
            {
                yield return (mainPage.Window, mainPage.TabManager);
            }
        }
    }

    /// <summary>
    /// Lookup order is App.LastActiveWindow, then the locator's current page, then the first page
    /// in the list, and null when none has a window.
    /// </summary>
    protected override Task<object?> GetFocusedWindowIdAsync(bool fallbackToFirst = true)
    {
        // Use App.LastActiveWindow (the Window that received last input)
        var lastActiveWindow = App.LastActiveWindow;
        if (lastActiveWindow != null)
        {
            return Task.FromResult<object?>(lastActiveWindow);
        }

        // Fallback to first available window
        if (fallbackToFirst)
        {
            var firstMainPage = _mainPageLocator.Current;
            if (firstMainPage?.Window != null)
            {
                return Task.FromResult<object?>(firstMainPage.Window);
            }

            // Last resort: use first window in list
            var firstWindow = _mainPageLocator.GetAll().FirstOrDefault();
            if (firstWindow?.Window != null)
            {
                return Task.FromResult<object?>(firstWindow.Window);
            }
        }

        return Task.FromResult<object?>(null);
    }

    protected override async Task FocusWindowAsync(object windowIdentifier)
    {
        if (windowIdentifier is not Window window)
        {
            return;
        }

        // The delegate is empty, so this only switches to the main thread and activates nothing.
        try
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // MAUI Window doesn't have a direct "Activate" method
                // Window activation is usually handled by the platform
            });
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Failed to focus window: {ex.Message}"));
        }
    }

    protected override async Task DeliverDeepLinkAsync(object windowIdentifier, string url, Guid? targetTabId)
    {
        if (windowIdentifier is not Window window)
        {
            logger.Warn(LogMessage.Create($"Invalid window identifier type: {windowIdentifier?.GetType().Name}"));
            // A non-Window identifier cannot hold a per-window pending link, so the link is stored
            // globally instead.
            StoreAsGlobalPending(url);
            return;
        }

        // Get the MainPage from the Window
        var mainPage = window.Page as MainPage;
        if (mainPage == null)
        {
            logger.Warn(LogMessage.Create($"Window.Page is {window.Page?.GetType().Name}, not MainPage - storing as pending"));
            // The link is kept for this window so it can still be delivered once its page is a
            // ready MainPage.
            StorePendingDeepLink(window, url);
            return;
        }

        if (mainPage.TabManager == null)
        {
            logger.Warn(LogMessage.Create("MainPage.TabManager is null - storing as pending"));
            StorePendingDeepLink(window, url);
            return;
        }

        // Parse URL to extract route information.
        var uri = new Uri(url);
        var route = await _deepLinkService.ParseDeepLinkUriAsync(uri);

        // Navigate on UI thread and update tabs in this window
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // The route is parsed off the UI thread and only the tab update runs on the main
            // thread.
            await mainPage.TabManager.NavigateAndUpdateTabsAsync(route);
        });
    }

    /// <summary>
    /// Finds the container whose main page belongs to the given window.
    /// </summary>
    public DekuContainer? GetContainerForWindow(Window window)
    {
        var containers = _dekuContainerLocator.AllContainers;

        foreach (var container in containers)
        {
            // Compared by reference; returns the first container whose main page sits in this
            // window.
            if (container.MainPage?.Window == window)
            {
                return container;
            }
        }

        return null;
    }

}
