/*
 * Renders a read-only diagnostic page that lists application state in labelled cards, with each
 * value in a span carrying a data-testid that end-to-end tests can query. RefreshState runs once
 * at initialization and again on each Refresh State click. It takes the state object from the app
 * state manager, overwrites the account, route and recent-activity fields from the client info and
 * navigation manager, stamps the refresh time and requests a re-render. BuildRenderTree reads only
 * the cached _state, so the displayed values stay fixed between refreshes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using Venus;
using VulcanShared.Model;

namespace VulcanShared.Pages;

/// <summary>
/// Debug page for E2E tests - displays current app state grouped by concern.
/// </summary>
public class AppStatePage : ComponentBase
{
    #region Properties

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private IAppStateManager AppStateManager { get; set; } = null!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    #endregion

    #region Fields

    /// <summary>
    /// Cached snapshot that rendering reads; each refresh replaces it, and the empty instance keeps
    /// the field non-null before the first refresh.
    /// </summary>
    private AppState _state = new();
    /// <summary>
    /// Local wall-clock time of the last refresh, shown beside the button with the " (local)"
    /// suffix.
    /// </summary>
    private DateTime _lastRefresh = DateTime.Now;

    #endregion

    #region Lifecycle

    protected override void OnInitialized()
    {
        // Fills _state before the first render, so the first paint already shows real values.
        RefreshState();
    }

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"h1 pb-4\">E2E Test App State</div>");

        // Only debug builds or internal users may see the state
        if (!BackendPlatformInfo.IsDebug && ClientInfo.Account?.IsWelreLioInternalUser != true)
        {
            // The != true test treats a null account the same as a non-internal one, so access
            // needs a debug backend build or an account flagged internal.
            builder.AddMarkupContent(1, "<div class=\"text-red-500 p-4 border border-red-500 rounded\">Access denied.</div>");
            // Returning here skips every section, so a denied user sees only the heading and this
            // message.
            return;
        }

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-4 mb-4");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "btn-default w-auto");
        // Binds the click to HandleRefreshClick with this component as receiver, so the refresh
        // and its re-render apply to this page.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRefreshClick));
        builder.AddContent(7, "Refresh State");
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-sm text-gray-500");
        builder.AddAttribute(10, "data-testid", "e2e-last-refresh");
        builder.AddContent(11, "Last refresh: ");
        // The h:mm:ss.fff tt pattern gives values such as 3:04:05.123 PM, so two refreshes within
        // the same second still show different text.
        builder.AddContent(12, _lastRefresh.ToString("h:mm:ss.fff tt"));
        builder.AddContent(13, " (local)");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "grid grid-cols-1 md:grid-cols-2 gap-6");

        // Each section gets its own outer sequence number, 16 to 25, and AddSection wraps its
        // content in a region, so inner numbers repeat across sections and a skipped conditional
        // section does not shift the numbering of later ones.
        AddSection(builder, 16, "Account",
        [
            ("User ID:", "e2e-user-id", _state.UserId),
            ("Username:", "e2e-username", _state.Username),
            ("Email:", "e2e-email", _state.EmailAddress),
            ("Logged In:", "e2e-is-logged-in", _state.IsLoggedIn),
        ]);

        AddSection(builder, 17, "Navigation",
        [
            ("Current Route:", "e2e-current-route", _state.CurrentRoute),
            ("Brain ID:", "e2e-current-brain-id", _state.CurrentBrainId),
            ("Brain Name:", "e2e-current-brain-name", _state.CurrentBrainName),
            ("On Brains List:", "e2e-is-brains-list", _state.IsOnBrainsListPage),
            ("On BrainBox:", "e2e-is-brain-box", _state.IsOnBrainBoxPage),
        ]);

        AddSection(builder, 18, "Active Thought",
        [
            ("Thought ID:", "e2e-active-thought-id", _state.ActiveThoughtId),
            ("Thought Name:", "e2e-active-thought-name", _state.ActiveThoughtName),
        ]);

        AddSection(builder, 19, "Tabs",
        [
            ("Tab Count:", "e2e-tab-count", _state.TabCount),
            ("Active Tab ID:", "e2e-active-tab-id", _state.ActiveTabId),
        ], BuildTabList);

        // With zero windows the whole card is left out, so its test ids are absent from the page
        // rather than showing 0.
        if (_state.WindowCount > 0)
        {
            AddSection(builder, 20, "Windows",
            [
                ("Window Count:", "e2e-window-count", _state.WindowCount),
                ("Active Window ID:", "e2e-active-window-id", _state.ActiveWindowId),
            ]);
        }

        AddSection(builder, 21, "Last Search",
        [
            ("Query:", "e2e-last-search-query", _state.LastSearchQuery),
            ("Brain ID:", "e2e-last-search-brain-id", _state.LastSearchBrainId),
            ("Brain Name:", "e2e-last-search-brain-name", _state.LastSearchBrainName),
            ("Result Count:", "e2e-last-search-result-count", _state.LastSearchResultCount),
            ("Search Time:", "e2e-last-search-time", _state.LastSearchTime?.ToString("h:mm:ss.fff tt")),
        ]);

        AddSection(builder, 22, "App State",
        [
            ("Platform:", "e2e-platform", _state.Platform),
            ("Version:", "e2e-app-version", _state.AppVersion),
            ("Fully Initialized:", "e2e-is-initialized", _state.IsAppFullyInitialized),
            ("Performing Startup:", "e2e-is-performing-startup", _state.IsPerformingStartupChecks),
        ]);

        AddSection(builder, 23, "Sync",
        [
            ("Sync In Progress:", "e2e-is-sync-in-progress", _state.IsSyncInProgress),
            ("Last Synced Brain:", "e2e-last-synced-brain", _state.LastSyncedBrainId),
            ("Last Sync Time:", "e2e-last-sync-time", _state.LastSyncTime),
        ]);

        AddSection(builder, 24, "Recent Activity",
        [
            ("Last Created Brain:", "e2e-last-created-brain", _state.LastCreatedBrainId),
            ("Recent Thoughts:", "e2e-recent-thoughts-count", _state.RecentThoughtsCount),
            ("Recent Searches:", "e2e-recent-searches-count", _state.RecentSearchesCount),
        ]);

        // An absent slot count removes the card entirely, while a count of zero still shows it.
        if (_state.SlotCount.HasValue)
        {
            AddSection(builder, 25, "Dekutron Slots",
            [
                ("Total Slots:", "e2e-slot-count", _state.SlotCount),
                ("Available Slots:", "e2e-slot-available", _state.AvailableSlotsCount),
                ("Max Per Window:", "e2e-slot-max-per-window", _state.MaxSlotsPerWindow),
            ]);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one bordered card: a title, one label/value row per tuple, then optional extra
    /// content. Values are typed object? and passed to AddContent, so booleans, numbers and Guids
    /// render as their text form and nulls render as nothing. The region opened with the caller's
    /// sequence scopes the fixed inner numbers 0 to 10, which lets every call reuse them. Title and
    /// labels are written as raw markup.
    /// </summary>
    private static void AddSection(RenderTreeBuilder builder, int sequence, string title,
        (string Label, string TestId, object? Value)[] rows, RenderFragment? extraContent = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "border rounded p-4 bg-vapp-surface");
        builder.AddMarkupContent(2, $"<div class=\"h3 pb-2 border-b mb-2\">{title}</div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "space-y-1 text-sm");

        // Every row reuses sequence numbers 5 to 9; rows are matched by their position within the
        // region.
        foreach (var row in rows)
        {
            builder.OpenElement(5, "div");
            builder.AddMarkupContent(6, $"<span class=\"font-semibold\">{row.Label}</span> ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "data-testid", row.TestId);
            builder.AddContent(9, row.Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Only the Tabs card passes extra content, which appends the per-tab list under the count
        // and active id rows.
        if (extraContent != null)
            builder.AddContent(10, extraContent);

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Produces the tab list for the Tabs card; with no tabs it emits nothing, leaving just the
    /// count rows.
    /// </summary>
    private void BuildTabList(RenderTreeBuilder builder)
    {
        if (_state.Tabs.Count == 0)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-2 space-y-1");

        for (int index = 0; index < _state.Tabs.Count; index++)
        {
            var tab = _state.Tabs[index];
            builder.OpenElement(2, "div");
            // The blue or gray left border marks which tab is active.
            builder.AddAttribute(3, "class", "pl-2 border-l-2 " + (tab.IsActive ? "border-blue-500" : "border-gray-300"));
            // Test ids are positional, so three tabs get e2e-tab-0, e2e-tab-1 and e2e-tab-2, and
            // reordering tabs changes which id a tab receives.
            builder.AddAttribute(4, "data-testid", "e2e-tab-" + index);
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "font-medium");
            // The brains list tab shows a fixed label in place of a brain name.
            builder.AddContent(7, tab.IsBrainsListTab ? "Brains List" : tab.BrainName);
            builder.CloseElement();
            if (tab.IsActive)
                builder.AddMarkupContent(8, "<span class=\"text-blue-500 ml-1\">(active)</span>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    #endregion

    #region Methods

    private void HandleRefreshClick()
    {
        RefreshState();
    }

    /// <summary>
    /// Order matters: the manager's state is fetched first and the client-derived fields are
    /// written onto it afterwards, so these values win over whatever the manager set for the same
    /// properties. Without an account, UserId becomes Guid.Empty, name and email become null and
    /// IsLoggedIn becomes false; a missing recent list counts as 0.
    /// </summary>
    private void RefreshState()
    {
        // Start with base parts from manager
        _state = AppStateManager.GetAppState();

        // Add local UI state
        _state.CurrentRoute = GetCurrentRoute();
        _state.UserId = ClientInfo.Account?.UserId ?? Guid.Empty;
        _state.Username = ClientInfo.Account?.Username;
        _state.EmailAddress = ClientInfo.Account?.EmailAddress;
        _state.IsLoggedIn = ClientInfo.Account != null;
        _state.RecentThoughtsCount = ClientInfo.RecentThoughts?.Count ?? 0;
        _state.RecentSearchesCount = ClientInfo.RecentSearches?.Count ?? 0;
        _lastRefresh = DateTime.Now;
        // Requesting a re-render here is what makes a button click show the new values.
        StateHasChanged();
    }

    private string GetCurrentRoute()
    {
        try
        {
            var uri = new Uri(NavigationManager.Uri);
            return uri.PathAndQuery;
        }
        catch
        {
            return NavigationManager.Uri;
        }
    }

    #endregion
}
