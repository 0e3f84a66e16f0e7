using WelreLio.Client;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Controls;
using VulcanShared.Model;

namespace Deku.Services;

/// <summary>
/// Information needed to create a new brain tab
/// </summary>
public class BrainTabCreateInfo
{
    public Guid TabId { get; set; }
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
    public string BrainIconSrc { get; set; } = "";
    public string BrainName { get; set; } = "";
    public bool IsRemoteBrain { get; set; }
    public string? CustomRoute { get; set; }
    public Guid ActiveThoughtId { get; set; }
    public string? ThoughtName { get; set; }

    /// <summary>
    /// If true, skip automatic indexing after the first data load of the tab.
    /// </summary>
    public bool SkipAutoIndexOnLoad { get; set; }

    /// <summary>
    /// Optional tab-level brain setting overrides for the new tab.
    /// </summary>
    public List<BrainSetting>? TabBrainSettingsOverrides { get; set; }
}

/// <summary>
/// Builds the data for new tabs and works out the route each tab should open.
/// </summary>
public static class BrainTabHelper
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.BrainTabHelper");

    /// <summary>
    /// Creates tab information for the brains list view
    /// </summary>
    public static BrainTabCreateInfo CreateBrainsListTabInfo(Guid userId, ILocalizer localizer)
    {
        // An empty BrainId marks this tab as the brains list; GetRouteForTab relies on that to
        // pick the list route.
        return new BrainTabCreateInfo
        {
            TabId = Guid.NewGuid(),
            UserId = userId,
            BrainId = Guid.Empty,
            BrainIconSrc = WelreLioLogoIcon.GetAddress(false, true),
            BrainName = localizer["Commands.Account.BrainsList"],
            IsRemoteBrain = false,
            CustomRoute = null,
            ActiveThoughtId = Guid.Empty
        };
    }

    /// <summary>
    /// Creates tab information for a brain using only BrainId and ThoughtId (no ExtendedBrainInfo needed)
    /// </summary>
    public static BrainTabCreateInfo CreateBrainTabInfoWithBrainIdOnly(
        Guid brainId,
        Guid thoughtId,
        Guid userId,
        ILocalizer localizer,
        List<BrainSetting>? tabBrainSettingsOverrides = null,
        string? customRoute = null)
    {
        // Welrelio name is not known yet, so the tab carries the generic new-tab label until the
        // brain loads.
        return new BrainTabCreateInfo
        {
            TabId = Guid.NewGuid(),
            UserId = userId,
            BrainId = brainId,
            BrainIconSrc = WelreLioLogoIcon.GetAddress(false, true),
            BrainName = localizer["Button.NewTab"],
            IsRemoteBrain = false,
            CustomRoute = customRoute,
            ActiveThoughtId = thoughtId,
            TabBrainSettingsOverrides = tabBrainSettingsOverrides
        };
    }

    /// <summary>
    /// Creates tab information by fetching thought name from brain context
    /// </summary>
    public static async Task<BrainTabCreateInfo> CreateBrainTabInfoAsync(
        ExtendedBrainInfo? brain,
        Guid activeThoughtId,
        Guid userId,
        BrainIconManager brainIconManager,
        BrainProvider brainProvider,
        Guid clientId,
        ILocalizer localizer,
        bool skipAutoIndexOnLoad = false,
        List<BrainSetting>? tabBrainSettingsOverrides = null,
        string? customRoute = null)
    {
        // With no brain the tab is labelled as a login tab when the custom route starts with
        // "/login", otherwise as a new tab; the null check keeps a null route on the new-tab
        // label.
        var info = new BrainTabCreateInfo
        {
            TabId = Guid.NewGuid(),
            UserId = brain?.UserId ?? userId,
            BrainId = brain?.Id ?? Guid.Empty,
            BrainIconSrc = brain != null
                ? brainIconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext.UserId)
                : WelreLioLogoIcon.GetAddress(false, true),
            BrainName = brain?.Name
                        ?? (customRoute?.StartsWith("/login") != true ? localizer["Button.NewTab"] : localizer["Commands.Account.Login"]),
            IsRemoteBrain = brain?.BrainStatus == BrainStatus.Remote,
            CustomRoute = customRoute,
            ActiveThoughtId = activeThoughtId,
            SkipAutoIndexOnLoad = skipAutoIndexOnLoad,
            TabBrainSettingsOverrides = tabBrainSettingsOverrides
        };

        // Fetch thought name if needed
        if (brain != null && activeThoughtId != Guid.Empty)
        {
            // The thought name is looked up only when both a brain and a thought are given;
            // otherwise ThoughtName stays null.
            info.ThoughtName = await GetThoughtNameAsync(brainProvider, clientId, brain.UserId, brain.Id, activeThoughtId);
        }

        return info;
    }

    /// <summary>
    /// Fetches the thought name for a given thought ID
    /// </summary>
    public static async Task<string?> GetThoughtNameAsync(BrainProvider brainProvider, Guid clientId, Guid userId, Guid brainId, Guid thoughtId)
    {
        if (thoughtId == Guid.Empty)
        {
            return null;
        }

        // Any failure while reading the thought is logged and turned into null, so creating a tab
        // never fails just because the name could not be read.
        try
        {
            using var brainContext = await brainProvider.TryGetBrainContextAsync(clientId, userId, brainId);
            if (brainContext != null)
            {
                var thoughtResponse = await brainContext.GetThoughtAsync(thoughtId);
                if (thoughtResponse?.Thought != null)
                {
                    return thoughtResponse.Thought.CleanedUpName;
                }
            }
        }
        catch (Exception ex)
        {
            // Log but don't fail - thought name is optional
            logger.Warn(LogMessage.Create("Failed to get thought name for tab creation: " + ex.Message));
        }
        return null;
    }

    /// <summary>
    /// Determines the route for a tab based on its state
    /// </summary>
    public static string GetRouteForTab(
        Guid brainId,
        Guid activeThoughtId,
        Guid userId,
        bool isRemoteBrain,
        bool isBrainBox,
        string? customRoute,
        Guid focusedId = default)
    {
        // Custom route takes precedence
        if (!string.IsNullOrEmpty(customRoute))
        {
            // A non-empty custom route always wins over welrelio and thought state.
            return customRoute;
        }

        if (brainId != Guid.Empty)
        {
            return Utils.GetBrainRoute(brainId, activeThoughtId, focusedId, Guid.Empty, Guid.Empty, userId, isRemoteBrain, isBrainBox);
        }

        // No brain = brains list
        return Utils.GetBrainRoute(Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, false);
    }

    /// <summary>
    /// Determines the route for a tab based on its state
    /// </summary>
    public static string GetRouteForTab(IBrainTab tab)
    {
        // The custom route is left out on purpose, so the route is always rebuilt from the tab's
        // current brain, thought and focus.
        return GetRouteForTab(
            tab.BrainId,
            tab.TabState.ActiveThoughtId,
            tab.UserId,
            tab.IsRemoteBrain,
            tab.IsBrainBox,
            customRoute: null,
            tab.TabState.FocusedId);
    }

    /// <summary>
    /// Builds a loading page URL with the target route encoded as a query parameter
    /// </summary>
    public static string GetLoadingPageUrl(string targetRoute)
    {
        if (string.IsNullOrEmpty(targetRoute))
        {
            return "/loading";
        }

        // The whole target route is encoded as one query value, so its own '?' and '&' survive;
        // ExtractTargetRoute decodes it back. Example: "/b?x=1" becomes
        // "/loading?route=%2fb%3fx%3d1".
        var encodedRoute = System.Web.HttpUtility.UrlEncode(targetRoute);
        return $"/loading?route={encodedRoute}";
    }

    /// <summary>
    /// Extracts the actual target route from a loading page URL
    /// Returns the original route if not a loading page URL
    /// </summary>
    public static string ExtractTargetRoute(string? targetLocation)
    {
        if (string.IsNullOrEmpty(targetLocation))
        {
            // Null or empty input is returned as it came, so callers can still get null back.
            return targetLocation!;
        }

        var queryIndex = targetLocation.IndexOf('?');
        if (queryIndex < 0)
        {
            return targetLocation;
        }

        // Only the text from the first '?' is parsed. A URL with a query but no "route" value is
        // returned unchanged, so this works on any URL, not just loading pages.
        var queryParams = System.Web.HttpUtility.ParseQueryString(targetLocation[queryIndex..]);
        var encodedRoute = queryParams["route"];

        if (!string.IsNullOrEmpty(encodedRoute))
        {
            // ParseQueryString already decodes values, so this is a second decode; a route that
            // was itself percent-encoded before GetLoadingPageUrl comes back decoded one level
            // further.
            return System.Web.HttpUtility.UrlDecode(encodedRoute);
        }

        return targetLocation;
    }
}
