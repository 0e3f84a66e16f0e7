/*
 * Coordinates application startup and shutdown around one shared settings object,
 * _dekuStateManager.AppStateSettings. InitializeAsync first starts independent background jobs. It
 * then runs schema creation, the first migration, metadata restore and account refresh in order,
 * and after that starts more background jobs. Every job is recorded as a NamedTask in
 * _startupTasks, so StartupProgress and the final wait loop can report it by name, and
 * IsInitialized becomes true only once all of them finish. PrepareForExitAsync stops services,
 * clears the running flag that the next InitializeAsync reads, and flushes settings.
 * InitializeSearchAsync is separate and reports a search index lock conflict as false.
 */
using VulcanShared.Commands;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Services;
using WelreLio.Client;
using WelreLio.Client.AI.Tooling;
using WelreLio.Client.Data;
using WelreLio.Client.Migration;
using WelreLio.Client.Model;
using WelreLio.Client.Sync;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Search;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Deku.Services.Deployment;
using Deku.Services.Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Venus.Services;

namespace Deku.Services;

/// <summary>
/// Platform-agnostic startup orchestration logic.
/// </summary>
public class DekuStartup
{
    /// <summary>
    /// Static, so every instance logs under the same logger name.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuStartup");

    /// <summary>
    /// Collaborators supplied through the constructor; all are readonly and never reassigned after
    /// construction.
    /// </summary>
    private readonly IClientLogic _clientLogic;
    private readonly DekuStateManager _dekuStateManager;
    private readonly DekuUserManager _dekuUserManager;
    private readonly IClientDataConnectionManager _clientDataConnectionManager;
    private readonly VulcanClientInfo _clientInfo;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly CoreFilePathResolver _coreFilePathResolver;
    private readonly ISearcher _searcher;
    private readonly SearchStatusTracker _searchStatusTracker;
    private readonly IndexIntegrityChecker _indexIntegrityChecker;
    private readonly IClientSyncOrchestrator _clientSyncOrchestrator;
    private readonly IRecentSyncsInfo _syncNotificationTracker;
    private readonly AutoSyncManager _autoSyncManager;
    private readonly VulcanCommandManager _vulcanCommandManager;
    private readonly ServerAvailabilityChecker _serverAvailabilityChecker;
    private readonly CoreConfiguration _coreConfiguration;
    private readonly Migrator _migrator;
    private readonly EventBus _eventBus;
    private readonly AccountStatusUpdater _accountStatusUpdater;
    private readonly IBundledResourceProvider _bundledResourceProvider;
    private readonly ApplicationFilePathResolver _applicationFilePathResolver;
    private readonly ReminderEventHandler _reminderEventHandler;
    private readonly ReminderBackgroundService _reminderBackgroundService;
    private readonly INativeHandlersBase _nativeHandlersBase;
    private readonly PageContainerLocator _pageContainerLocator;
    private readonly BrainsListPageLocator _brainsListPageLocator;
    private readonly BrainPageLocator _brainPageLocator;
    private readonly DekuAttachmentSourceDirectoryVerifierHelper _asdvHelper;

    /// <summary>
    /// Tracks whether InitializeAsync has completed. The app is only
    /// fully operational after initialization finishes.
    /// </summary>
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Indicates whether the application was running during its prior session.
    /// Available after <see cref="InitializeAsync"/> completes.
    /// </summary>
    public bool ApplicationWasRunning { get; private set; }

    /// <summary>
    /// Indicates whether the application survived the minimal time interval in a previous session.
    /// Available after <see cref="InitializeAsync"/> completes.
    /// </summary>
    public bool ApplicationPreviouslySurvivedMinimalTime { get; private set; }

    /// <summary>
    /// Fraction of startup tasks completed, from 0.0 to 1.0.
    /// </summary>
    public double StartupProgress
    {
        get
        {
            // Before InitializeAsync adds any task the list is empty, so this returns 0 instead of
            // dividing by zero.
            if (_startupTasks.Count == 0) return 0;
            // IsCompleted is also true for faulted or canceled tasks, so failures count as
            // progress. Tasks are added in stages, so the value can drop: 3 of 4 done gives 0.75,
            // but after five more are added it becomes 3 of 9, about 0.33.
            return (double)_startupTasks.Count(t => t.Task.IsCompleted) / _startupTasks.Count;
        }
    }

    /// <summary>
    /// Pairs a human-readable name with its background Task so progress and
    /// incomplete tasks can be reported.
    /// </summary>
    private class NamedTask
    {
        public string Name { get; }
        public Task Task { get; }

        /// <summary>
        /// Stores the task as given; the task is already running because callers pass Task.Run
        /// results.
        /// </summary>
        public NamedTask(string name, Task task)
        {
            Name   = name;
            Task   = task;
        }
    }

    /// <summary>
    /// Filled only by InitializeAsync, in start order; read by StartupProgress and by the wait loop
    /// at the end of InitializeAsync.
    /// </summary>
    private readonly List<NamedTask> _startupTasks = [];
    /// <summary>
    /// Guards _isHandlingLoginRequired so concurrent LoginRequired events are handled one at a
    /// time.
    /// </summary>
    private readonly object _loginRequiredLock = new();
    /// <summary>
    /// Set while a LoginRequired event is being handled, so a nested raise on the same thread
    /// returns early.
    /// </summary>
    private bool _isHandlingLoginRequired;

    /// <summary>
    /// Only stores dependencies; no work happens until InitializeAsync is called.
    /// </summary>
    public DekuStartup(
        IClientLogic clientLogic,
        DekuStateManager dekuStateManager,
        DekuUserManager dekuUserManager,
        IClientDataConnectionManager clientDataConnectionManager,
        VulcanClientInfo clientInfo,
        BackendPlatformInfo backendPlatformInfo,
        CoreFilePathResolver coreFilePathResolver,
        ISearcher searcher,
        SearchStatusTracker searchStatusTracker,
        IndexIntegrityChecker indexIntegrityChecker,
        IClientSyncOrchestrator clientSyncOrchestrator,
        IRecentSyncsInfo syncNotificationTracker,
        AutoSyncManager autoSyncManager,
        VulcanCommandManager vulcanCommandManager,
        ServerAvailabilityChecker serverAvailabilityChecker,
        CoreConfiguration coreConfiguration,
        Migrator migrator,
        EventBus eventBus,
        AccountStatusUpdater accountStatusUpdater,
        IBundledResourceProvider bundledResourceProvider,
        ApplicationFilePathResolver applicationFilePathResolver,
        ReminderEventHandler reminderEventHandler,
        ReminderBackgroundService reminderBackgroundService,
        INativeHandlersBase nativeHandlersBase,
        PageContainerLocator pageContainerLocator,
        BrainsListPageLocator brainsListPageLocator,
        BrainPageLocator brainPageLocator,
        DekuAttachmentSourceDirectoryVerifierHelper asdvHelper)
    {
        _clientLogic = clientLogic;
        _dekuStateManager = dekuStateManager;
        _dekuUserManager = dekuUserManager;
        _clientDataConnectionManager = clientDataConnectionManager;
        _clientInfo = clientInfo;
        _backendPlatformInfo = backendPlatformInfo;
        _coreFilePathResolver = coreFilePathResolver;
        _searcher = searcher;
        _searchStatusTracker = searchStatusTracker;
        _indexIntegrityChecker = indexIntegrityChecker;
        _clientSyncOrchestrator = clientSyncOrchestrator;
        _syncNotificationTracker = syncNotificationTracker;
        _autoSyncManager = autoSyncManager;
        _vulcanCommandManager = vulcanCommandManager;
        _serverAvailabilityChecker = serverAvailabilityChecker;
        _coreConfiguration = coreConfiguration;
        _migrator = migrator;
        _eventBus = eventBus;
        _accountStatusUpdater = accountStatusUpdater;
        _bundledResourceProvider = bundledResourceProvider;
        _applicationFilePathResolver = applicationFilePathResolver;
        _reminderEventHandler = reminderEventHandler;
        _reminderBackgroundService = reminderBackgroundService;
        _nativeHandlersBase = nativeHandlersBase;
        _pageContainerLocator = pageContainerLocator;
        _brainsListPageLocator = brainsListPageLocator;
        _brainPageLocator = brainPageLocator;
        _asdvHelper = asdvHelper;
    }

    /// <summary>
    /// Runs the full platform-agnostic initialization sequence.
    /// </summary>
    /// <param name="commandAssembly">The assembly containing command types.</param>
    /// <param name="platformInitTasks">
    /// Platform-specific initialization tasks to run in parallel.
    /// </param>
    public async Task InitializeAsync(
        Assembly commandAssembly,
        IEnumerable<(string Name, Func<Task> Task)>? platformInitTasks = null)
    {
        if (IsInitialized)
        {
            // A second call would start every background job again and subscribe
            // LoginRequiredHandler twice.
            throw new InvalidOperationException("DekuStartup has already been initialized");
        }
        
        // Every log line below reports milliseconds since this point, so the numbers are
        // cumulative rather than per step.
        var sw = Stopwatch.StartNew();
        
        // Move legacy data first, before any data operations.
        _nativeHandlersBase.MoveLegacyData();
        // Set before any background job starts, so those jobs can read the version.
        DekuUtilities.AppVersion = _backendPlatformInfo.ApplicationVersion;

        // Discover the server endpoint early.
        if (BackendPlatformInfo.IsWindows)
        {
            // Endpoint discovery runs only on Windows.
            EndpointDiscovery.Go(_backendPlatformInfo);
        }
        
        // Independent: Localization init (can start immediately)
        _startupTasks.Add(new NamedTask("Localization", Task.Run(async () =>
        {
            // Uses the user's saved language selection. Unlike the FontAwesome job, exceptions
            // here are not caught, so they surface from the final Task.WhenAll and fail
            // InitializeAsync.
            await Localization.InitializeAsync(_backendPlatformInfo, _clientInfo.UserSettings.LanguageSelection);
            logger.Info($"Localization Initialized: {sw.ElapsedMilliseconds}ms");
        })));

        // Independent: FontAwesome init (can run in parallel with bundle extraction)
        _startupTasks.Add(new NamedTask("FontAwesome", Task.Run(async () =>
        {
            // Any failure, including a missing CSS resource, is only logged as a warning, so the
            // icon catalog never blocks startup.
            try
            {
                var stream = await _bundledResourceProvider.GetStreamAsync("fontawesome-all.css");
                if (stream != null)
                {
                    // The stream is disposed as soon as the catalog has been read from it.
                    await using (stream)
                    {
                        await FontAwesomeIconCatalog.InitializeFromStreamAsync(stream);
                    }
                    logger.Info($"FontAwesome Icon Catalog Initialized: {sw.ElapsedMilliseconds}ms");
                }
                else
                {
                    logger.Warn("FontAwesome CSS not found in bundled resources");
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to initialize FontAwesome Icon Catalog: " + ex.Message);
            }
        })));

        // Independent: Bundled resource extraction (local files only, no DB dependency)
        _startupTasks.Add(new NamedTask("ExtractBundles", Task.Run(async () =>
        {
            // Extracts only bundles whose stored version is missing or older; see
            // ExtractBundlesIfNeededAsync.
            await ExtractBundlesIfNeededAsync();
            logger.Info($"Bundled Resources Extracted: {sw.ElapsedMilliseconds}ms");
        })));

        // Independent: Clear any decrypted attachment copies left behind by a prior
        // session. Runs in parallel with other startup tasks.
        _startupTasks.Add(new NamedTask("ClearDecryptedAttachmentCopies", Task.Run(() =>
        {
            // Runs alongside schema creation because it touches only local attachment files.
            var cleared = EncryptedAttachmentCache.ClearAllDecryptedCopies(_coreFilePathResolver);
            logger.Info($"Cleared {cleared} leftover decrypted attachment copies: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Sequential: Database schema
        await _clientDataConnectionManager.EnsureSchemaCreatedAsync();
        logger.Info($"Database Initialized: {sw.ElapsedMilliseconds}ms");
        
        // Sequential: Migration Part 1
        logger.Info("Starting MigratePart1");
        await _migrator.MigratePart1Async();
        
        // Sequential: Metadata
        logger.Info("Restoring MetaData");
        if (!await _clientLogic.RestoreMetaDataAsync())
        {
            // Aborts startup with an exception; jobs already started with Task.Run keep running
            // but are never awaited here.
            throw new Exception("Not starting due to failure of RestoreMetaDataAsync.");
        }
        
        // Track app state
        ApplicationWasRunning = _dekuStateManager.AppStateSettings.ApplicationIsRunning;
        ApplicationPreviouslySurvivedMinimalTime = _dekuStateManager.AppStateSettings.ApplicationSurvivedMinimalTime;
        _dekuStateManager.AppStateSettings.ApplicationIsRunning = true;
        // Reset now and set to true again by the 20-second delayed task further down.
        _dekuStateManager.AppStateSettings.ApplicationSurvivedMinimalTime = false;
        
        if (_dekuStateManager.AppStateSettings.UserWorkingDirectory != null)
        {
            // A stored user directory overrides the configured default working directory.
            _coreConfiguration.WorkingDirectory = _dekuStateManager.AppStateSettings.UserWorkingDirectory;
            logger.Info("Using custom working directory: [{0}]", _dekuStateManager.AppStateSettings.UserWorkingDirectory);
        }
        else
        {
            logger.Info("Using default working directory: [{0}]", _coreConfiguration.WorkingDirectory);
        }

        // Sequential: Connection & Authentication
        await _clientLogic.VerifyEndpointsAsync();
        logger.Info($"Endpoints Verified: {sw.ElapsedMilliseconds}ms");
        
        await _clientLogic.RefreshAccountsAsync();
        logger.Info($"Accounts Refreshed: {sw.ElapsedMilliseconds}ms");
        
        // Hook up login required handler
        RemoteClient.LoginRequired += LoginRequiredHandler;
        
        // Parallel: Server availability + User manager
        _startupTasks.Add(new NamedTask("ServerAvailabilityChecker", Task.Run(async () =>
        {
            await _serverAvailabilityChecker.InitializeAsync(_clientLogic);
            logger.Info($"Server Availability Checker Initialized: {sw.ElapsedMilliseconds}ms");
        })));
        
        _startupTasks.Add(new NamedTask("UserManager", Task.Run(async () =>
        {
            // Chooses the first authenticated account, or null. With no such account, LastUserId
            // falls back to LOCAL_USER_ID, which is the value LoginRequiredHandler compares
            // against.
            _clientInfo.Account = _clientLogic.Accounts.FirstOrDefault(a => a.IsAuthenticated);
            _dekuStateManager.AppStateSettings.LastUserId = _clientInfo.Account?.UserId ?? Account.LOCAL_USER_ID;
            await _dekuUserManager.InitializeAsync();
            if (_clientInfo.Account != null)
            {
                // The endpoint is set only when an authenticated account was found.
                await _dekuUserManager.SetEndpointAsync(_clientInfo.Account.EndpointId);
            }
            logger.Info($"User Manager Initialized: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Runs synchronously on the startup path, not as a tracked job.
        AiToolSettings.Initialize(_clientInfo.UserSettings);
        logger.Info($"AiToolSettings Initialized: {sw.ElapsedMilliseconds}ms");
        
        // Client brains
        _startupTasks.Add(new NamedTask("ClientBrains", Task.Run(async () =>
        {
            await _clientLogic.RefreshClientBrainsAsync();
            logger.Info($"Client Brains Refreshed: {sw.ElapsedMilliseconds}ms");

            // Shares a task with the refresh so cleanup always follows it.
            await _clientLogic.FindAndCleanCorruptedBrainsAsync();
            logger.Info($"Corrupted Brains Cleaned: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Notifications
        _startupTasks.Add(new NamedTask("ResetNotifications", Task.Run(() =>
        {
            _clientInfo.ResetNotifications();
        })));
        
        // Command manager
        _startupTasks.Add(new NamedTask("CommandManager", Task.Run(() =>
        {
            // Command types are looked up only in the assembly the caller passed in.
            _vulcanCommandManager.Initialize(new[] { commandAssembly });
            logger.Info($"Command Manager Initialized: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Migration Part 2
        _startupTasks.Add(new NamedTask("MigratePart2", Task.Run(() =>
        {
            logger.Info("Starting MigratePart2");
            // MigratePart2 is synchronous but runs on a pool thread alongside the other jobs.
            _migrator.MigratePart2();
        })));
        
        // Event bus (do not await to allow it to initialize in the background)
        _eventBus.InitializeAsync().EnableExceptionLogging("Initializing EventBus");
        
        // Index integrity checker
        _startupTasks.Add(new NamedTask("IndexIntegrityChecker", Task.Run(async () =>
        {
            await _indexIntegrityChecker.InitializeAsync();
            logger.Info($"Index Integrity Checker Initialized: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Sync orchestrator
        _startupTasks.Add(new NamedTask("SyncOrchestrator", Task.Run(async () =>
        {
            await InitializeSyncAsync();
            logger.Info($"Sync Orchestrator Initialized: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Reminder services
        _startupTasks.Add(new NamedTask("Reminders", Task.Run(async () =>
        {
            // The event handler is initialized before the background service starts.
            await _reminderEventHandler.InitializeAsync();
            _reminderBackgroundService.Start();
            logger.Info($"Reminder Services Initialized: {sw.ElapsedMilliseconds}ms");
        })));
        
        // Platform-specific parallel tasks
        if (platformInitTasks != null)
        {
            // Each caller-supplied job is started and tracked under its given name, like the
            // built-in ones, so its failure also fails initialization.
            foreach (var (name, task) in platformInitTasks)
            {
                _startupTasks.Add(new NamedTask(name, Task.Run(task)));
            }
        }
        
        // Fire-and-forget the "survived minimal time" flag
        Task.Delay(20000).ContinueWith(_ =>
        {
            _dekuStateManager.AppStateSettings.ApplicationSurvivedMinimalTime = true;
        });

        // Set Font Folder path
        Keza.KezaPreferences.FontFolderPath = Path.Combine(_coreFilePathResolver.ResolveWorkingRoot(), "Fonts");

        // Awaited on the main path while the background jobs keep running.
        await _clientInfo.RefreshInternalModeAsync();
        
        // Wait for all parallel tasks to complete before declaring initialization done.
        var statusStopwatch = Stopwatch.StartNew();
        // Polls every 50 ms and logs the remaining names about once per second. For example, two
        // jobs still running after 1.05 s produce one log line listing both.
        while (_startupTasks.Any(t => !t.Task.IsCompleted))
        {
            if (statusStopwatch.ElapsedMilliseconds > 1000)
            {
                statusStopwatch.Restart();
                var incomplete = _startupTasks.Where(t => !t.Task.IsCompleted).ToList();
                logger.Info($"{incomplete.Count} startup tasks remaining: {string.Join(", ", incomplete.Select(t => t.Name))}");
            }
            await Task.Delay(50);
        }
        // Every task has completed by now, so this returns at once, but it rethrows the first
        // failure. That makes InitializeAsync throw and leaves IsInitialized false.
        await Task.WhenAll(_startupTasks.Select(t => t.Task));

        IsInitialized = true;
        logger.Info($"DekuStartup Initialization Complete: {sw.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Initializes search services. Separated because search may need to run independently
    /// of the full startup sequence.
    /// Returns false if another instance holds the search index lock.
    /// </summary>
    public async Task<bool> InitializeSearchAsync()
    {
        // InitializeAsync does not call this, so callers must run it themselves.
        try
        {
            await _searcher.InitializeAsync(_searchStatusTracker);
            logger.Info("Search Initialized");
            return true;
        }
        catch (Lucene.Net.Store.LockObtainFailedException)
        {
            logger.Warn("Another instance is running - search lock failed");
            return false;
        }
    }
    
    private async Task InitializeSyncAsync()
    {
        // The tracker is initialized before the orchestrator it reports on.
        _syncNotificationTracker.Initialize();
        
        await _clientSyncOrchestrator.InitializeAsync(
            isSyncAllowedDelegate: () => _dekuUserManager.AllowSync,
            onDataIntegrityScanNeeded: brainId =>
            {
                // Prefers an open brain page and falls back to the brains list page; if neither is
                // registered, no dialog is shown.
                if (_brainPageLocator.Current != null)
                {
                    _brainPageLocator.Current.GeneralBrainDialogs?.ShowDataIntegrityScanDialog();
                    return;
                }
                _brainsListPageLocator.Current?.GeneralBrainDialogs.ShowDataIntegrityScanDialog();
            },
            onAttachmentPathsToTrimNeeded: brainId =>
            {
                // With a brain page open, the Integrity panel is selected directly and the
                // brain-opening path below is skipped.
                if (_brainPageLocator.Current != null)
                {
                    _brainPageLocator.Current.SetToolsPanel(ToolsPanelType.Integrity);
                    return;
                }

                // With no brain page open, welrelio is opened first. The 1000ms delay gives the
                // brain page time to register before the Integrity panel is selected, and if it
                // still isn't registered the step is skipped.
                Task.Run(async () =>
                {
                    // With no page container registered, nothing is opened.
                    if (_pageContainerLocator.Current == null) return;
                    await _pageContainerLocator.Current.OpenBrainAsync(brainId);
                    await Task.Delay(1000);
                    if (_brainPageLocator.Current == null) return;
                    _brainPageLocator.Current.SetToolsPanel(ToolsPanelType.Integrity);
                }).EnableExceptionLogging("DekuStartup.InitializeSyncAsync");
            }
        );
        
        // Starts only after the orchestrator has been initialized.
        _autoSyncManager.Initialize(syncUserMetaBrains: true);
        
        // Wire AutoSyncManager into the orchestrator
        if (_clientSyncOrchestrator is ClientSyncOrchestrator orch)
        {
            orch.AutoSyncManager = _autoSyncManager;
        }
        
        logger.Info("Sync Services Initialized");
    }

    /// <summary>
    /// Prepares the application for exit — shuts down services, flushes settings, writes metadata.
    /// </summary>
    /// <param name="isNormalExit">Whether this is a normal exit or an unexpected close.</param>
    /// <param name="writeMetaData">Whether to write metadata to disk.</param>
    public async Task PrepareForExitAsync(bool isNormalExit, bool writeMetaData)
    {
        // Listeners hear WillExitApplication before any service is stopped.
        await _eventBus.FireGlobalStatusAsync(new GlobalStatusEventArgs(GlobalStatusEventArgs.EventType.WillExitApplication));
        _indexIntegrityChecker?.Stop();
        _autoSyncManager?.Stop();

        _reminderBackgroundService?.Dispose();

        // Clear decrypted attachment copies
        try
        {
            // Failure here is logged and not thrown, so the remaining exit steps still run.
            var cleared = EncryptedAttachmentCache.ClearAllDecryptedCopies(_coreFilePathResolver);
            logger.Info($"Cleared {cleared} decrypted attachment copies on exit.");
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to clear decrypted attachment copies on exit: " + ex.Message);
        }

        if (_searcher != null)
        {
            await _searcher.DisposeSearcherAsync(true);
        }
        
        var settings = _dekuStateManager.AppStateSettings;
        // The next InitializeAsync reads this false value into ApplicationWasRunning, which marks
        // the session as having reached exit preparation.
        settings.ApplicationIsRunning = false;
        settings.LastExitWasNormal = isNormalExit;
        
        if (writeMetaData)
        {
            // Skipped when the caller passes writeMetaData as false.
            await _clientLogic.WriteMetaDataAsync();
        }

        await _accountStatusUpdater.ShutdownAsync();
        // Flushed last, so the flags set above and any changes made during shutdown are persisted.
        await settings.FlushAsync();
        
        logger.Info("Exit Preparation Complete");
    }

    private async Task ExtractBundlesIfNeededAsync()
    {
        // Extract bundled resources into the app sandbox if they are missing or outdated
        var curStockIconsVersion = new Version("14.9.30");
        var curThemesVersion = new Version("14.9.30");
        
        // TryParse leaves the out value null when the stored string is missing or cannot be
        // parsed, and that null triggers extraction below.
        Version.TryParse(_dekuStateManager.AppStateSettings.StockIconsResourceVersion, out var lastStockIconsVersion);
        Version.TryParse(_dekuStateManager.AppStateSettings.ThemesResourceVersion, out var lastThemesVersion);
        
        // A stored "14.9.29" is older, so the bundle is extracted; a stored "14.9.30" or higher is
        // skipped.
        if (lastStockIconsVersion == null || curStockIconsVersion > lastStockIconsVersion)
        {
            logger.Info($"Updating Stock Icons from {lastStockIconsVersion} to {curStockIconsVersion}.");
            await ExtractBundleAsync(_applicationFilePathResolver.ResolveStockIconsDir(), "StockIcons.zip");
            // ExtractBundleAsync handles its own extraction exceptions, so the version is recorded
            // after any attempt that returns.
            _dekuStateManager.AppStateSettings.StockIconsResourceVersion = curStockIconsVersion.ToString();
        }
        
        if (lastThemesVersion == null || curThemesVersion > lastThemesVersion)
        {
            logger.Info($"Updating Themes from {lastThemesVersion} to {curThemesVersion}.");
            await ExtractBundleAsync(_applicationFilePathResolver.ResolveThemeDir(), "Themes.zip");
            _dekuStateManager.AppStateSettings.ThemesResourceVersion = curThemesVersion.ToString();
        }
    }

    private async Task ExtractBundleAsync(string targetDirectory, string fileName)
    {
        // Deletes the directory recursively, so files from an older bundle do not remain beside
        // the new ones.
        if (Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, true);
        }

        Directory.CreateDirectory(targetDirectory);

        // If the bundle is absent, the directory stays empty after the delete and recreate above.
        if (await _bundledResourceProvider.ExistsAsync(fileName))
        {
            try
            {
                var stream = await _bundledResourceProvider.GetStreamAsync(fileName);
                if (stream != null)
                {
                    await using (stream)
                    {
                        await stream.UnzipAsync(targetDirectory);
                    }
                    logger.Info("Successfully extracted " + fileName + " to " + targetDirectory);
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so startup continues without the bundle's contents.
                logger.Error("An Exception occurred while extracting {0} to {1}: {2}", fileName, targetDirectory, ex.Message);
            }
        }
        else
        {
            logger.Warn("Bundle file '{0}' does not exist.", fileName);
        }
    }

    private void LoginRequiredHandler(object? sender, LoginRequiredEventArgs e)
    {
        // The lock serializes events from different threads, while the flag and
        // PageContainer.IsLoginPending drop repeats.
        lock (_loginRequiredLock)
        {
            // C# locks are reentrant, so a raise on the same thread during PerformLogin gets past
            // the lock; the flag is what stops it here.
            if (_isHandlingLoginRequired || PageContainer.IsLoginPending) return;
            _isHandlingLoginRequired = true;
            try
            {
                // Only a login request for the account recorded as LastUserId is acted on;
                // requests for other accounts are ignored.
                if (e.Account.UserId == _dekuStateManager.AppStateSettings.LastUserId)
                {
                    logger.Info("Attempting to prompt user login.");
                    // Without a registered page container, flag the login as pending
                    // so it can be prompted later.
                    var locatorTarget = _pageContainerLocator.Current;
                    if (locatorTarget is not null)
                    {
                        // With a page container registered, the login prompt is shown immediately.
                        locatorTarget.PerformLogin();
                        return;
                    }

                    // The pending flag also makes later events return early at the check above
                    // while it stays set.
                    PageContainer.IsLoginPending = true;
                }
            }
            finally
            {
                // Cleared on every path, including the early return, so the next event is handled.
                _isHandlingLoginRequired = false;
            }
        }
    }
}
