using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Core.Undo;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Core.Data;
using WelreLio.Client.AttachmentCreation;
using WelreLio.Client.Connectors;
using static WelreLio.Core.Model.Attachment;
using EntityType = WelreLio.Core.Model.Attachment.EntityType;
using static WelreLio.Core.Model.ModificationLog;
using System.Runtime.CompilerServices;

namespace WelreLio.Client;

public abstract partial class BrainContext : IDisposable
{
    protected static readonly ILogger logger = LogManager.GetLogger(typeof(BrainContext));

    #region Thought and web link functions

    private const string FILE_PROTOCOL = "file://";
    private const string INTERNAL_FILE_PROTOCOL = "internal://file/";
    public const string OPENFILE_SCHEME = "openfile://";
    public const string BRAIN_CMD_SCHEME = "braincmd://";

    /// <summary>
    /// Minimum app version required for brain database to be compatible.
    /// </summary>
    const string DEKU_MINIMUM_VERSION_FOR_BRAIN_DATABASE = "15.0";

    const string LEGACY_MINIMUM_VERSION_FOR_BRAIN_DATABASE = "11.0";

    /// <summary>
    /// The maximum number of thought attachments or neighbour thought attachments that
    /// we attempt to search.
    /// </summary>
    const int DEFAULT_ATTACHMENT_SEARCH_MAX_RESULTS = 100;

    /// <summary>
    /// The maximum number of thoughts with a matching name (or matching other attribute from
    /// a different variation) to be passed for synonym similarity searching.
    /// </summary>
    const int DEFAULT_THOUGHT_NAME_SEARCH_MAX_RESULTS = 100;

    /// <summary>
    /// Every attachment type is used for display (AttachmentType declares no Marker to leave out).
    /// </summary>
    protected static readonly AttachmentType[] AttachmentTypesForDisplay = AttachmentHelper.GetAllAttachmentTypes();
    
    /// <summary>
    /// Limit shown thought length to create a better reading experience on wide screens.
    /// Length 75 characters is assumed to cover around 50-500 pixel-width wide thought.
    /// This can be adjusted to desired width/displays.
    /// </summary>
    private const int MAX_HUMAN_READABLE_LENGTH = 75;

    protected const bool USE_BRAINGRAPH_CACHE = true;

    public static string UppercaseFirstCharacter(string str) {
        // An empty string is returned unchanged. A null string throws.
        if (str.Length < 1)
            return str;
        if (str.Length == 1)
            return str.ToUpper();
        // A word made only of capitals is lowered after its first letter, so "IDEA" becomes
        // "Idea". Words in mixed case keep the rest of their casing, so "iPhone" becomes "IPhone".
        if (str.ToUpper().Equals(str)) // ALLCAPS
            return str.Substring(0, 1).ToUpper() + str.Substring(1, str.Length - 1).ToLower();
        return str.Substring(0, 1).ToUpper() + str.Substring(1, str.Length - 1);
    }

    /// <summary>
    /// Makes URL-friendly thought link by removing special characters and limiting it.
    /// See <see cref="MAX_HUMAN_READABLE_LENGTH"/> for more information.
    /// </summary>
    public static string MakeHumanReadableForUrl(string str)
    {
        // The text is cut to 75 characters before special characters are removed, so the result
        // can be shorter than 75 characters.
        str = str.Substring(0, Math.Min(str.Length, MAX_HUMAN_READABLE_LENGTH)); // limit (see MAX_HUMAN_READABLE_LENGTH)
        // Only letters, digits and spaces are kept. An input made only of symbols becomes an empty
        // string.
        str = new string((str.Where(c => char.IsLetterOrDigit(c) || c == ' ')).ToArray()); // removes special chars

        // convert string array to array and back to string
        string[] strArr = str.Split(" ".ToCharArray());
        for (int i = 0; i < strArr.Length; i++) {
            strArr[i] = UppercaseFirstCharacter(strArr[i]);
        }
        str = String.Join("", strArr);

        // The characters left are letters and digits, so encoding mainly affects non-ASCII
        // letters.
        return WebUtility.UrlEncode(str);
    }

    /// <summary>
    /// When remoteHost is "", welrelio id is same as source brain and the backward
    /// compatible link is built. You should maybe use forceAbsolute=true for the backward
    /// compatiblity https link for sharing at least.
    /// </summary>
    public string MakeBrainThoughtLinkURL(Thought t, string remoteHost, bool forceAbsolute = false) {
        return MakeBrainThoughtLinkURL(BrainId, t.BrainId, t.Id, t.CleanedUpName, remoteHost, forceAbsolute);
    }

    /// <summary>
    /// For opening a thought link from other brain in a backward compatible way.
    /// You should maybe use forceAbsolute=true for the backward compatiblity https link for sharing at least.
    /// </summary>
    public static string MakeBrainThoughtLinkURL(Guid brainId, Guid thtId, string remoteHost) {
        // With a null name the link ends at the thought id and has no readable suffix.
        return MakeBrainThoughtLinkURL(
            Guid.Empty, // source brain cannot be same
            brainId,
            thtId,
            null,
            remoteHost,
            true // forceAbsolute
        );
    }

    /// <summary>
    /// When brains are same and forceAbsolute are false, a thought reference only is created like:
    /// brain://[thtId].
    /// When brains are different or forceAbsolute is true, a thought reference is created like:
    /// [host]/[brainId]/[thtId].
    /// Any thought reference may contain a propername like: brain://[thtId]/[thtName].
    /// </summary>
    /// <param name="sourceBrainId">Source brain id</param>
    /// <param name="brainId">Destination where link leads to (e.g. this will lead here)</param>
    private static string MakeBrainThoughtLinkURL(Guid sourceBrainId, Guid brainId, Guid thtId, string? thtName, string remoteHost, bool forceAbsolute = false)
    {
        // A link to a thought in the same brain omits the host and brain id. Passing Guid.Empty as
        // the source brain forces the long form unless the destination brain id is also empty.
        if (!forceAbsolute && brainId == sourceBrainId) {
            // Source brain. Simple.
            return "brain://" + GuidUtility.ToShortGuid(thtId) + (thtName != null ? "/" + MakeHumanReadableForUrl(thtName) : "");
        }

        // Different brain. Backward compatible: we need to localhost prefix to differentiate local brain links and localhost/brainid/thtid links
        if (string.IsNullOrWhiteSpace(remoteHost)) {
            logger.Error(LogMessage.Create($"MakeBrainThoughtLinkURL expected a remoteHost for paste thought link from other brain"));
            return "";
        }
        string localhost = remoteHost.Length == 0 ? string.Empty : remoteHost + "/";
        return "brain://" + localhost + GuidUtility.ToShortGuid(brainId) + "/" + GuidUtility.ToShortGuid(thtId) + (thtName != null ? "/" + MakeHumanReadableForUrl(thtName) : "");
    }

    public bool IncludeForgottenThoughts { get; private set; }
    public bool ShouldHidePrivateThoughts { get; private set; }

    public double NotesEditorTextZoomRatio { get; set; }

    protected readonly NotificationManager notificationManager;

    protected readonly BrainDataManager brainDataManager;
    protected readonly IClientLogic clientLogic;
    private readonly ISyncDataStore syncDataStore;
    protected readonly CoreFilePathResolver coreFilePathResolver;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly UndoRedoManager undoRedoManager;
    protected readonly IFileSystemEventProcessor fileSystemEventProcessor;

    protected readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
    protected readonly ISearcher searcher;
    protected readonly IActivationPreventer activationPreventer;

    private readonly EventBus eventBus;
    private bool _createSyncPointOnDisposal = false;


    public Guid ContextId { get; private set; }

    /// <summary>
    /// Brain graph which includes brain entity related data (thoughts, links etc.) as well as its file path resolver.
    /// </summary>
    public BrainGraph? BrainGraph { get; protected set; }

    public ExtendedBrainInfo? Brain => BrainGraph?.Brain;

    /// <summary>
    /// Before initialisation this returns Guid.Empty rather than throwing.
    /// </summary>
    public Guid BrainId => BrainGraph is not null 
        ? BrainGraph.Brain.Id 
        : Guid.Empty;

    /// <summary>
    /// This throws if no brain graph is loaded.
    /// </summary>
    public bool IsUserMetaBrain => Brain.AccessContext.IsUserMetaBrain;

    protected readonly bool IsVulcanBrainContext;
    protected string? VulcanNoteImagesFolder;

    public ActorType CurrentActorType { get; private set; }

    /// <summary>
    /// The previous actor type is captured so that disposing the returned scope can put it back.
    /// The connector, when present, is switched too and is handed to the scope.
    /// </summary>
    public IDisposable WithAiActorType() {
        var storedActorType = this.CurrentActorType;
        this.CurrentActorType = ActorType.AiAgent;
        var connector = this.BrainGraph?.Brain?.BrainLogicConnector;
        if (connector != null)
            connector.CurrentActorType = ActorType.AiAgent;
        return new ActorTypeScope(this, storedActorType, connector);
    }

    protected BrainFilePathResolver? BrainFilePathResolver => Brain?.BrainFilePathResolver;

    /// <summary>
    /// The null-forgiving access throws if the context has not been initialised.
    /// </summary>
    protected BrainLogicConnector BrainLogicConnector => this.BrainGraph.Brain.BrainLogicConnector;

    public string UsageContext { get; protected set; } // Purely for lost instance monitoring

    public Func<BrainSettings, Guid, BrainSettings>? OverrideBrainSettings;

    // Notes activation support
    private static readonly Regex SingleSpaceRegex = new Regex(@"\s+");
    private static readonly Regex MangledNotesImageRequestRegex = new Regex(@"\\\[([^\]]+)\]\[([^\]]+)\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public PastThoughtsList InstancePtl { get; protected set; }

    public NavigationStack NavigationStack { get; protected set; }

    protected Attachment? CurrentBrainDynamicWallpaper { get; set; }

    public ThoughtGraph? CurrentThoughtGraph { get; private set; }
    public Thought? ActiveThought => CurrentThoughtGraph?.ActiveThought;
    public Guid ActiveThoughtId => ActiveThought?.Id ?? Guid.Empty;
    /// <summary>
    /// Has the settings for the current thought. Use <see cref="GetCurrentBrainSettings"/> to get the latest settings for this brain context.
    /// </summary>
    BrainSettings TabAgnosticBrainSettings => GetCurrentBrainSettings(Guid.Empty);

    #endregion

    #region Search thoughts by name

    /// <summary>
    /// Caches thought names and their IDs.
    /// </summary>
    private readonly ThoughtNameIndex _thoughtNameIndex = new ThoughtNameIndex();
    private readonly SemaphoreSlim _thoughtNameIndexBuildSemaphore = new SemaphoreSlim(1, 1);

    #endregion

    #region Backlinks cache

    private readonly ConcurrentDictionary<
            (Guid thoughtId, bool includeUnlinkedMentions, SortMethod sortMethod),
            string> _backlinksCache = new();

    #endregion

    #region Outgoing thought refs for note templates

    private readonly ConcurrentDictionary<Guid, HashSet<Guid>> _noteOutgoingRefs = new();

    #endregion

    #region Unlinked mentions cache

    // Key: (thoughtId, useKanji, includeUnlinkedMentions, sortMethod, notesMentionedThoughtNamesPreferences)
    // Value: (BodyMarkdown, ReferencedDestinations)
    private readonly ConcurrentDictionary<(Guid thoughtId, bool useKanji, bool includeUnlinkedMentions, SortMethod sortMethod, NotesMentionedThoughtNamesPreferences notesMentionedThoughtNamesPreferences),
                        (string bodyMarkdown, IReadOnlyList<(int refIdx, Guid destId, int blockIdx)> referencedDestinations)> _unlinkedMentionsCache = new();

    #endregion

    #region Outgoing text mentions cache

    private readonly ConcurrentDictionary<Guid, HashSet<Guid>> _noteOutgoingTextMentions = new();

    #endregion

    #region Thought type tree

    // Semaphore objects for ensureThoughtTypeTree
    private readonly SemaphoreSlim ensureThoughtTypeTreeSemaphore = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim ensureThoughtTagTreeSemaphore = new SemaphoreSlim(1, 1);

    // Dictionary to store pending thought tag changes
    private readonly Dictionary<Guid, HashSet<Guid>> _pendingTagAdditions = new Dictionary<Guid, HashSet<Guid>>();
    private readonly Dictionary<Guid, HashSet<Guid>> _pendingTagRemovals = new Dictionary<Guid, HashSet<Guid>>();
    private readonly HashSet<Guid> _pendingSelectionTagAdditions = new HashSet<Guid>();
    private readonly HashSet<Guid> _pendingSelectionTagRemovals = new HashSet<Guid>();

    #endregion

    #region Link type tree

    private readonly SemaphoreSlim ensureLinkTypeTreeSemaphore = new SemaphoreSlim(1, 1);

    #endregion

    /// <summary>
    /// Stores notifications for each Thought snooze until expiry date. 
    /// </summary>
    private readonly Dictionary<Guid, DateTime> snoozeTimes = new Dictionary<Guid, DateTime>();

    private Guid? _alertClientId;

    public static EventHandler<AttachmentCreationOperationGroup>? OnProcessAttachmentCreationOperationGroupSuccess;

    #region Operation tracking

    private int _nextOperationId;
    private bool _isDisposalInProgress;
    private bool _isDisposed;
    private const int DisposalOperationTimeoutInSeconds = 2;
    private readonly List<OperationInfo> _pendingOperations = new List<OperationInfo>();
    private readonly TaskCompletionSource<bool> _disposalCompletionSource = new TaskCompletionSource<bool>();
    private readonly object _operationsLock = new object();

    #endregion

    #region events

    public event EventHandler<AttachmentEvent>? AttachmentAdded;
    protected void OnAttachmentAdded(AttachmentEvent e) {
        AttachmentAdded?.Invoke(this, e);
    }

    public event EventHandler<ThoughtsCreatedEventArgs>? ThoughtsCreated;
    private void OnThoughtsCreated(ThoughtsCreatedEventArgs e) {
        ThoughtsCreated?.Invoke(this, e);
    }

    private void HandleConnectorThoughtsCreated(object? sender, ThoughtsCreatedEventArgs e) {
        if (e.BrainId == BrainId) {
            OnThoughtsCreated(e);
        }
    }

    public event EventHandler<ActivatingEventArgs>? ActivatingThought;
    private void OnActivatingThought(ActivatingEventArgs e) {
        ActivatingThought?.Invoke(this, e);
    }

    public event EventHandler<Thought>? OnAddToRecentThoughts;

    public event Func<object, bool, Task>? ForgottenThoughtsChanged;

    public event Func<object, bool, Task>? PrivateThoughtsChanged;

    public event Func<object, Task>? CalendarEventsChanged;

    public event Action<Guid, Guid, DateTime>? EventSnoozed;

    public event EventHandler? OnUninitialized;

    public event EventHandler? BrainSettingsReloaded;
    #endregion

    protected BrainContext(NotificationManager notificationManager, BrainDataManager brainDataManager, IClientLogic clientLogic, ISyncDataStore syncDataStore, CoreFilePathResolver coreFilePathResolver, BackendPlatformInfo backendPlatformInfo, UndoRedoManager undoRedoManager, IFileSystemEventProcessor fileSystemEventProcessor, IBrainFilePathResolverFactory brainFilePathResolverFactory, ISearcher searcher, IActivationPreventer activationPreventer, EventBus eventBus, bool isVulcanBrainContext)
    {
        ContextId = Guid.NewGuid();
        this.notificationManager = notificationManager;
        this.brainDataManager = brainDataManager;
        this.clientLogic = clientLogic;
        this.syncDataStore = syncDataStore;
        this.coreFilePathResolver = coreFilePathResolver;
        _backendPlatformInfo = backendPlatformInfo;
        this.undoRedoManager = undoRedoManager;
        this.fileSystemEventProcessor = fileSystemEventProcessor;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
        this.searcher = searcher;
        this.activationPreventer = activationPreventer;
        this.eventBus = eventBus;
        IsVulcanBrainContext = isVulcanBrainContext;
    }
    
    /// <summary>
    /// Initialize a brain for use - defined for BrainContext and KezaClient concrete implementations. 
    /// </summary>
    /// <param name="brain">Brain to initialize</param>
    public async Task InitForBackendUseAsync(ExtendedBrainInfo brain, string? vulcanNoteImagesFolder = null)
    {
        await InitAsync(Guid.Empty, brain, vulcanNoteImagesFolder, isBackendUseOnly: true);
    }

    public async Task InitAsync(Guid clientId, ExtendedBrainInfo brain, string? vulcanNoteImagesFolder = null, bool isBackendUseOnly = false)
    {
        try
        {
            await InitializeAsync(clientId, brain, vulcanNoteImagesFolder, isBackendUseOnly);
        }
        catch (Exception ex)
        {
            // The exception is logged together with the usage context and then rethrown, so
            // callers still see the failure.
            logger.Error(LogMessage.Create($"Exception during Init for brain {brain.Id}. UsageContext: {UsageContext}. \nException: {ex}"));
            throw;
        }
    }

    private async Task InitializeAsync(Guid clientId, ExtendedBrainInfo brain, string? vulcanNoteImagesFolder = null, bool isBackendUseOnly = false)
    {
        // The returned scope is disposed at the end of the method and tracks this call as a
        // pending operation of the context.
        using var _ = BeginOperation();

        ClientId = clientId;
        InstancePtl = new PastThoughtsList();
        this.NavigationStack = new NavigationStack(this);
        VulcanNoteImagesFolder = vulcanNoteImagesFolder;

        // UsageContext is set only when tracking is enabled. Otherwise it keeps its previous
        // value, which may be null.
        SetUsageContext(); // Must set UsageContext after initializing NavigationStack

        BrainGraph = await this.brainDataManager.EnsureBrainGraphAsync(brain);

        // The handler is attached only after welrelio graph exists, because BrainLogicConnector
        // reads through BrainGraph. It forwards only events whose brain id matches this context.
        BrainLogicConnector.ThoughtsCreated += HandleConnectorThoughtsCreated;
        BrainGraph.DataEvicted += HandleGraphDataEvictedAsync;

        // Welrelio user is saved only when welrelio is writable.
        if (brain.AccessContext.CanWrite && brain.BrainUser != null)
            await SaveBrainUserAsync(brain.BrainUser);

        await this.brainDataManager.RegisterBrainContextAsync(this);
        // The past thoughts list is loaded after this context has been registered with the data
        // manager. This overwrites the InstancePtl created above by pushing onto it.
        await LoadPastThoughtsListAsync();

        // Backend-only initialisation never runs the migration or loads pins.
        if (!isBackendUseOnly)
        {
            if (brain.AccessContext.CanWrite)
            {
                try
                {
                    // One-shot migration for brains created on a singleton-storyboard platform build that
                    // were later reopened on a multi-storyboard platform (Catalyst / Mac). Older per-platform
                    // desktop builds pinned iOS, so their MapPositions live in LocationIos columns. Reading
                    // LocationMac returns NULL for those thoughts and unpinned columns are NULLed at sync,
                    // silently wiping positions. Move LocationIos-only rows over before the pin set loads.
                    var migrationResult = await BrainLogicConnector.MigratePinPositionsAsync(brain.Id);
                    // A null result counts as no error. Only a non-null result that is not a
                    // success is logged.
                    if (migrationResult != null && !migrationResult.IsSuccess())
                        logger.Warn(LogMessage.Create($"Pin position migration returned errors for brain {brain.Id}: {string.Join("; ", migrationResult.Errors)}"));
                }
                catch (Exception ex)
                {
                    // Don't let a migration failure block brain init; just log and continue.
                    logger.Warn(LogMessage.Create($"Pin position migration threw for brain {brain.Id}: {ex.Message}"));
                }

                // Pins are loaded only for writable brains, after the migration, so the migrated
                // positions are seen.
                await BrainGraph.LoadPinsAsync();
            } 
        }
    }
    
    private void SetUsageContext() {
        if (Utils.EnableUsageContextTracking)
        {
            UsageContext = Utils.GetUsageContext();
        }
    }

    /// <summary>
    /// Set Brain min app version to what this one is
    /// </summary>
    public Task SetBrainMinimumAppVersionToDekuAsync(bool setRecommended = true, bool setRequired = true) {
        return SetBrainMinimumVersionsAsync(
            setRecommended ? DEKU_MINIMUM_VERSION_FOR_BRAIN_DATABASE : null,
            setRequired ? DEKU_MINIMUM_VERSION_FOR_BRAIN_DATABASE : null);
    }

    public Task SetBrainMinimumAppVersionToLegacyAsync(bool setRecommended = true, bool setRequired = true) {
        return SetBrainMinimumVersionsAsync(
            setRecommended ? LEGACY_MINIMUM_VERSION_FOR_BRAIN_DATABASE : null,
            setRequired ? LEGACY_MINIMUM_VERSION_FOR_BRAIN_DATABASE : null);
    }

    private async Task SetBrainMinimumVersionsAsync(string? newRecommendedString, string? newRequiredString) {
        using var _ = BeginOperation();

        // A read-only brain is left as it is, without error.
        if (!Brain.AccessContext.CanWrite)
            return;

        var (recommendedString, requiredString) = await clientLogic.GetMinimumVersionsAsync(Brain.UserId, Brain.Id);
        if (!Version.TryParse(recommendedString, out Version? recommendedVersion))
            recommendedVersion = new Version("0.0.0.0");
        if (!Version.TryParse(requiredString, out Version? requiredVersion))
            requiredVersion = new Version("0.0.0.0");
        if (!Version.TryParse(newRecommendedString, out Version? newRecommendedVersion))
            newRecommendedVersion = recommendedVersion;
        if (!Version.TryParse(newRequiredString, out Version? newRequiredVersion))
            newRequiredVersion = requiredVersion;

        if (newRecommendedVersion != recommendedVersion || newRequiredVersion != requiredVersion) {
            if (newRecommendedVersion != recommendedVersion)
                await SetBrainSettingAsync(BrainSettingKey.MinimumVersionRecommended, newRecommendedString!);

            if (newRequiredVersion != requiredVersion)
                await SetBrainSettingAsync(BrainSettingKey.MinimumVersionRequired, newRequiredString!);

            // Clear undo stack since it does not apply due to database version not being recommended
            undoRedoManager.ClearStack(Brain.AccessContext);
        }
    }

    public async Task<(List<Guid> pastThoughtIds, Guid initialThoughtId)> LoadPastThoughtsListAsync()
    {
        using var _ = BeginOperation();

        List<Guid> pastThoughtIds = new List<Guid>();
        // When no past thought resolves, or the list is empty or null, the initial thought stays
        // the home thought.
        var initialThoughtId = Brain.HomeThoughtId;
        // This reassignment replaces the empty list created above, so the returned list can be
        // null if the client logic returns null.
        pastThoughtIds = await this.clientLogic.GetBrainPastThoughtsAsync(Brain.Id, Brain.UserId);
        if (pastThoughtIds != null && pastThoughtIds.Count > 0) {
            var thoughts = await GetThoughtsAsync(pastThoughtIds, this.IncludeForgottenThoughts, this.ShouldHidePrivateThoughts);
            // Walks the saved list from last to first, so the first entry that still resolves is
            // pushed last and ends up as the initial thought. Ids whose thought was not returned
            // (deleted, forgotten or private under the current filters) are skipped and never
            // pushed.
            for (int i = pastThoughtIds.Count - 1; i >= 0; i--) {
                var historyThought = thoughts.Thoughts.FirstOrDefault(t => t.Id == pastThoughtIds[i]);
                if (historyThought != null) {
                    initialThoughtId = historyThought.Id;
                    this.InstancePtl.Push(historyThought.Id);
                }
            }
        }

        return (pastThoughtIds, initialThoughtId);
    }

    public async Task<GenericResponse<List<ModificationLog>>> GetModificationLogsAsync(Guid id, int maxLogs, bool includeRelatedLogs)
    {
        using var _ = BeginOperation();

        return await BrainLogicConnector.GetModificationLogsAsync(Brain.Id, id, maxLogs, includeRelatedLogs);
    }

    public async Task<GenericResponse<List<ModificationLog>>> GetModificationLogsAsync(DateTime startTime, DateTime endTime, int maxLogs)
    {
        using var _ = BeginOperation();

        return await BrainLogicConnector.GetModificationLogsAsync(Brain.Id, startTime, endTime, maxLogs);
    }

    public async Task<ThoughtGraphResponse> GetRelatedAsync(Guid thoughtId)
    {
        using var _ = BeginOperation();

        try
        {
            return await GetThoughtGraphAsync(thoughtId);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("{0}", ex));
            // Under a debugger the exception is rethrown. Otherwise it is turned into an error
            // response.
            if (Debugger.IsAttached)
                throw;

            return ThoughtGraphResponse.CreateError();
        }
    }

    public async Task<ThoughtGraph> MaybeGetRelatedAsync(Guid thoughtId, bool halfBaked = true, bool shouldIncludePrivateThoughts = false)
    {
        using var _ = BeginOperation();

        // The property is copied to a local once, so a concurrent reset cannot cause a null
        // dereference between the check and the call.
        BrainGraph? brainGraph = BrainGraph; // thread safety
        return (brainGraph != null)
            ? (await brainGraph.GetThoughtGraphAsync(thoughtId, includeLinks: false, includeForgottenThoughts: IncludeForgottenThoughts, halfbaked: halfBaked, takeLessWhileScrolling: false, shouldHidePrivateThoughts: !shouldIncludePrivateThoughts && ShouldHidePrivateThoughts)) ?? new ThoughtGraph(false)
            : new ThoughtGraph(false);
    }

    public async Task<GenericResponse<string>> GetHistoricalNameAsync(Guid entityId, DateTime dateTime)
    {
        using var _ = BeginOperation();

        return await BrainLogicConnector.GetHistoricalNameAsync(Brain.Id, entityId, dateTime);
    }

    public async Task<ThoughtResponse> GetThoughtAsync(Guid thoughtId, bool includeSystemThoughts = false)
    {
        using var _ = BeginOperation();

        // This looks the thought up including forgotten thoughts, whatever
        // IncludeForgottenThoughts is set to. On failure only the first error is carried over.
        var response = await GetThoughtsAsync(new List<Guid>() { thoughtId }, includeForgottenThoughts: true, excludePrivateThoughts: false, includeSystemThoughts: includeSystemThoughts);
        return response.IsSuccess() ? ThoughtResponse.CreateSuccess(response.Thoughts.FirstOrDefault()) : ThoughtResponse.CreateError(response.Errors.FirstOrDefault());
    }

    /// <summary>
    /// Done in a special way to be able to retrieve all thoughts from any brain. BrainGraph is there just for performance, not necessary (same basically)
    /// </summary>
    public async Task<ThoughtResponse> GetThoughtWithoutBrainGraphAsync(Guid thoughtId)
    {
        using var _ = BeginOperation();

        return await BrainLogicConnector.GetThoughtAsync(Brain.Id, thoughtId);
    }

    public async Task<IAttachmentSource?> GetThoughtOrLinkAsync(AttachmentSourceInfo attachmentSourceInfo)
    {
        using var _ = BeginOperation();

        if (attachmentSourceInfo.SourceType == EntityType.Thought)
            return (await GetThoughtAsync(attachmentSourceInfo.Id)).Thought;
        else if (attachmentSourceInfo.SourceType == EntityType.Link)
            return (await GetLinkAsync(attachmentSourceInfo.Id)).Link;
        // Any source type other than thought or link throws.
        throw new Exception($"Expected thought or link but got {attachmentSourceInfo.SourceType}");
    }

    public async Task<IAttachmentSource?> GetThoughtOrLinkAsync(Guid guid, bool includeSystemThoughts = false)
    {
        using var _ = BeginOperation();

        // The thought lookup is tried first. The link lookup, which always includes system
        // thoughts, runs only when no thought has that id.
        IAttachmentSource? source = (await GetThoughtAsync(guid, includeSystemThoughts)).Thought;
        if (source != null)
            return source;
        source = (await GetLinkAsync(guid)).Link;
        return source;
    }

    /// <summary>
    /// If no parent, return empty string ("").
    /// </summary>
    public async Task<string> GetCleanedUpNameAsync(Guid sourceId, EntityType sourceType)
    {
        using var _ = BeginOperation();

        string name = "";
        if (sourceType == EntityType.Thought)
        {
            // This throws if the thought is not found, because .Thought is dereferenced.
            name = (await GetThoughtAsync(sourceId)).Thought.CleanedUpName;
        }
        else
            if (sourceType == EntityType.Link)
            {
                var link = (await GetLinkAsync(sourceId)).Link;
                if (string.IsNullOrEmpty(link.CleanedUpName))
                {
                    // Each linked thought is fetched once. The fallback to the id is taken when
                    // the thought or its name cannot be retrieved.
                    string thoughtAName = (await GetThoughtAsync(link.ThoughtIdA))?.Thought?.CleanedUpName ?? link.ThoughtIdA.ToString();
                    string thoughtBName = (await GetThoughtAsync(link.ThoughtIdB))?.Thought?.CleanedUpName ?? link.ThoughtIdB.ToString();
                    name = Localization.GetText("ContentView.LinkNoteDefaultTitle", thoughtAName, thoughtBName);
                }
                else
                    name = link.CleanedUpName;
            }
        return name;
    }

    public abstract Task<BasicResponse> SaveNotesAsync(Guid sourceId, EntityType sourceType, string notes, bool useInternalProtocol, NoteType noteType, bool registerUndo = false);

    protected abstract string GetNotesDirectory(Guid sourceId);

    protected abstract HashSet<string> GetPathsToFilesInNotesFolder(Guid sourceId);

    protected abstract Task RemoveExternalAttachmentFromLocationAsync(AttachPathResponse resp, string path, EntityType sourceType);
}
