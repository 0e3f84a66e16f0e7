namespace VulcanShared.Model;

/// <summary>
/// A snapshot of what the app is showing and doing (tabs, active brain and thought, sync and
/// search), read by the state page the end-to-end tests check.
/// </summary>
public class AppState
{
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    public bool IsAppFullyInitialized { get; set; }
    public bool IsPerformingStartupChecks { get; set; }
    public bool IsSyncInProgress { get; set; }
    public Guid? LastCreatedBrainId { get; set; }
    public Guid? LastSyncedBrainId { get; set; }
    public DateTime? LastSyncTime { get; set; }
    public string? LastSearchQuery { get; set; }
    public Guid? LastSearchBrainId { get; set; }
    public string? LastSearchBrainName { get; set; }
    public int? LastSearchResultCount { get; set; }
    public DateTime? LastSearchTime { get; set; }
    public bool IsBrainBoxDialogOpen { get; set; }

    public int TabCount { get; set; }
    public Guid? ActiveTabId { get; set; }
    public List<AppStateTab> Tabs { get; set; } = [];
    public int WindowCount { get; set; }
    public int? ActiveWindowId { get; set; }
    public int? SlotCount { get; set; }
    public int? AvailableSlotsCount { get; set; }
    public int? MaxSlotsPerWindow { get; set; }

    public Guid? CurrentBrainId { get; set; }
    public string? CurrentBrainName { get; set; }
    public bool IsOnBrainsListPage { get; set; }
    public bool IsOnBrainBoxPage { get; set; }
    public Guid? ActiveThoughtId { get; set; }
    public string? ActiveThoughtName { get; set; }
    public string? CurrentRoute { get; set; }

    public Guid UserId { get; set; }
    public string? Username { get; set; }
    public string? EmailAddress { get; set; }
    public bool IsLoggedIn { get; set; }
    public int RecentThoughtsCount { get; set; }
    public int RecentSearchesCount { get; set; }
}

/// <summary>One open tab in an <see cref="AppState"/>.</summary>
public class AppStateTab
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
    public string? BrainName { get; set; }
    public bool IsActive { get; set; }
    public bool IsBrainsListTab { get; set; }
    public bool IsBrainBoxTab { get; set; }
    public Guid? ActiveThoughtId { get; set; }
    public string? ActiveThoughtName { get; set; }
}
