/*
 * Tracks app-wide state for an app-state query: startup-check flags, the most recent brain
 * creation, sync and search, and UI details read through delegates that other code assigns. The
 * constructor builds license utilities from the machine signature, flags development builds and
 * subscribes to sync-end events so sync tracking updates without explicit calls. GetAppState
 * builds a fresh snapshot from the tracked fields, the sync orchestrator's job list and the
 * delegates, falling back to defaults when a delegate is unset. A separate helper fetches full
 * account info through the server connector and logs failures.
 */
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.Model.Transient;
using WelreLio.Sys.Logging;
using VulcanShared;
using VulcanShared.Model;

namespace Deku.Services;

public class DekuStateManager : IAppStateManager
{
    // fields

    private BackendPlatformInfo _backendPlatformInfo;
    /// <summary>
    /// Backing field for IsPerformingAppStartupChecks; only the property setter should change it,
    /// so the completion event stays tied to its transitions.
    /// </summary>
    private bool _isPerformingAppStartupChecks;


    // Tracked state for get_app_state

    private Guid? _lastCreatedBrainId;
    /// <summary>
    /// These two are written together by SetLastSyncedBrain, which also runs from OnSyncEnded, so
    /// the time always belongs to the brain id beside it.
    /// </summary>
    private Guid? _lastSyncedBrainId;
    private DateTime? _lastSyncTime;
    private string? _lastSearchQuery;
    private Guid? _lastSearchBrainId;
    private string? _lastSearchBrainName;
    private int? _lastSearchResultCount;
    private DateTime? _lastSearchTime;

    // properties

    public IClientLogic ClientLogic { get; }
    public IClientSyncOrchestrator ClientSyncOrchestrator { get; }
    public DesktopSettings AppStateSettings { get; }
    public LicenseUtilities LicenseUtilities { get; private set; }
    public bool IsDevelopmentVersion { get; private set; }

    public bool IsPerformingAppStartupChecks
    {
        get => _isPerformingAppStartupChecks;
        set
        {
            // Returning early on an unchanged value means AppInitializationCompleted fires only
            // when the flag actually goes from true to false, not on repeated false assignments.
            if (_isPerformingAppStartupChecks == value)
                return;

            _isPerformingAppStartupChecks = value;
            if (!value)
                AppInitializationCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// ShouldPerformAppStartupChecks starts as true, so this stays false until something clears it
    /// and no checks are running.
    /// </summary>
    public bool IsAppFullyInitializedAndReady => !ShouldPerformAppStartupChecks && !IsPerformingAppStartupChecks;

    public event EventHandler? AppInitializationCompleted;

    public bool PendingPhoneContentViewRestore { get; set; }

    public bool ShouldPerformAppStartupChecks { get; set; } = true;

    public event EventHandler? BackgroundTasksDisabledChanged;
    public void NotifyBackgroundTasksDisabledChanged()
    {
        BackgroundTasksDisabledChanged?.Invoke(this, EventArgs.Empty);
    }

    // get_app_state properties

    /// <summary>Event raised when a container is activated/switched to.</summary>
    public EventHandler<Guid>? ContainerActivated { get; set; }

    /// <summary>Event raised when a tab is switched.</summary>
    public EventHandler<Guid>? TabSwitched { get; set; }

    /// <summary>Function to get the list of all open tabs.</summary>
    public Func<IReadOnlyList<IBrainTab>>? GetTabsFunc { get; set; }

    /// <summary>Function to get the active tab ID.</summary>
    public Func<Guid?>? GetActiveTabIdFunc { get; set; }

    /// <summary>Function to get the window count.</summary>
    public Func<int>? GetWindowCountFunc { get; set; }

    /// <summary>Function to check if the BrainBox dialog is currently showing.</summary>
    public Func<bool>? IsBrainBoxDialogShowingFunc { get; set; }


    // constructor

    public DekuStateManager(IClientLogic clientLogic, IClientSyncOrchestrator clientSyncOrchestrator, DesktopSettings appStateSettings, BackendPlatformInfo backendPlatformInfo)
    {
        ClientLogic = clientLogic;
        ClientSyncOrchestrator = clientSyncOrchestrator;
        AppStateSettings = appStateSettings;
        _backendPlatformInfo = backendPlatformInfo;

        LicenseUtilities = new LicenseUtilities(_backendPlatformInfo.MachineSignature);

        var version = _backendPlatformInfo.ApplicationVersion;
        IsDevelopmentVersion = (version.Minor == 0 && version.Build == 0 && version.Revision == 0);

        // Subscribe to SyncEnded to track the most recently synced brain
        ClientSyncOrchestrator.SyncEnded += OnSyncEnded;
    }

    private void OnSyncEnded(object? sender, SyncJobStartingOrEndingEventArgs e)
    {
        // The time recorded is when this handler runs, in UTC, not a time carried by the job.
        SetLastSyncedBrain(e.ClientSyncJob.BrainId, DateTime.UtcNow);
    }


    // IAppStateManager

    public AppState GetAppState()
    {
        var isSyncInProgress = false;
        try
        {
            // Blocks on the async job query so the snapshot can be returned synchronously; any
            // exception is swallowed and leaves isSyncInProgress false.
            var jobs = ClientSyncOrchestrator.GetClientSyncJobsAsync().GetAwaiter().GetResult();
            isSyncInProgress = jobs.Any(j => j.IsRunning);
        }
        catch { }

        var appState = new AppState
        {
            Platform = "Deku",
            AppVersion = _backendPlatformInfo.ApplicationVersion?.ToString(),
            IsAppFullyInitialized = IsAppFullyInitializedAndReady,
            IsPerformingStartupChecks = IsPerformingAppStartupChecks,
            IsSyncInProgress = isSyncInProgress,
            LastCreatedBrainId = _lastCreatedBrainId,
            LastSyncedBrainId = _lastSyncedBrainId,
            LastSyncTime = _lastSyncTime,
            LastSearchQuery = _lastSearchQuery,
            LastSearchBrainId = _lastSearchBrainId,
            LastSearchBrainName = _lastSearchBrainName,
            LastSearchResultCount = _lastSearchResultCount,
            LastSearchTime = _lastSearchTime
        };

        // Check if BrainBox dialog is currently showing
        appState.IsBrainBoxDialogOpen = IsBrainBoxDialogShowingFunc?.Invoke() ?? false;

        // Populate tab and active state info via delegates
        var tabs = GetTabsFunc?.Invoke();
        // When GetTabsFunc is unset or returns null, TabCount, ActiveTabId, Tabs and the
        // current-brain fields keep whatever AppState gives them by default.
        if (tabs != null)
        {
            appState.TabCount = tabs.Count;
            appState.ActiveTabId = GetActiveTabIdFunc?.Invoke();

            foreach (var tab in tabs)
            {
                appState.Tabs.Add(new AppStateTab
                {
                    Id = tab.Id,
                    BrainId = tab.BrainId,
                    BrainName = tab.BrainName,
                    IsActive = tab.Id == appState.ActiveTabId,
                    IsBrainsListTab = tab.IsBrainsListPageTab,
                    IsBrainBoxTab = tab.IsBrainBox,
                    ActiveThoughtId = tab.TabState?.ActiveThoughtId,
                    ActiveThoughtName = tab.TabState?.ThoughtName
                });
            }

            // Set CurrentBrainId from the active tab
            var activeTab = tabs.FirstOrDefault(t => t.Id == appState.ActiveTabId);
            // An active id that matches no tab leaves the current-brain and page fields unset.
            if (activeTab != null)
            {
                // An empty Guid is reported as null rather than as a brain id.
                appState.CurrentBrainId = activeTab.BrainId != Guid.Empty ? activeTab.BrainId : null;
                appState.CurrentBrainName = activeTab.BrainName;
                appState.IsOnBrainsListPage = activeTab.IsBrainsListPageTab;
                appState.IsOnBrainBoxPage = activeTab.IsBrainBox;
                appState.ActiveThoughtId = activeTab.TabState?.ActiveThoughtId;
                appState.ActiveThoughtName = activeTab.TabState?.ThoughtName;
            }
        }

        // Without a window-count delegate the snapshot assumes a single window.
        appState.WindowCount = GetWindowCountFunc?.Invoke() ?? 1;

        return appState;
    }

    public void SetLastCreatedBrain(Guid brainId) => _lastCreatedBrainId = brainId;

    public void SetLastSyncedBrain(Guid brainId, DateTime syncTime)
    {
        _lastSyncedBrainId = brainId;
        _lastSyncTime = syncTime;
    }

    public void SetLastSearch(string query, Guid brainId, string brainName, int resultCount)
    {
        _lastSearchQuery = query;
        _lastSearchBrainId = brainId;
        _lastSearchBrainName = brainName;
        _lastSearchResultCount = resultCount;
        // The search time is stamped here at call time in UTC rather than supplied by the caller.
        _lastSearchTime = DateTime.UtcNow;
    }

    // Shared BL command

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuStateManager");

    public async Task<FullAccountInfo?> GetFullAccountInfoFromAccountAsync(Account account)
    {
        // A null account short-circuits to null without contacting the server.
        if (account == null)
            return null;

        try
        {
            // The first await obtains the connector for the account's user, the second requests
            // the account info for this machine's signature.
            var response = await (await ClientLogic.GetServerLogicConnectorAsync(account.UserId)).GetFullAccountInfoAsync(_backendPlatformInfo.MachineSignature);
            // A non-success response falls through to return null without logging; only exceptions
            // are logged.
            if (response.IsSuccess())
                return response.Item;
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Exception caught while trying to update account info for user ID {account.UserId}: {e}"));
        }

        return null;
    }
}
