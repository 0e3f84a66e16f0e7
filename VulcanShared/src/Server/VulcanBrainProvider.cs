/*
 * Serves a server's brain operations for users: listing and summarising their brains, opening one
 * brain with its access context, creating and deleting brains, changing access, short links, API
 * keys and one-time verification codes. The data comes from two places. A server database holds
 * brain rows, access entries, API keys and codes, and per-brain databases are opened through an
 * access context. The listing paths first fetch access entries and brain rows in bulk and keep
 * only Available brains. They then read every brain's setting rows in one query. The streaming
 * paths take the summaries for order and then open each brain fully through TryGetBrainAsync. Each
 * method opens and disposes its own connections, so calls share no state beyond the injected
 * services.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.Data;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.OffscreenStage;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Server;

/// <summary>
/// Server variant of BrainProvider that reports VulcanOS as its operating system and keeps no brain
/// cache, so both cache hooks complete at once.
/// </summary>
public class VulcanBrainProvider : BrainProvider
{
    private readonly BrainDataManager _brainDataManager;
    private readonly IServerDataConnectionManager _serverDataConnectionManager;
    private readonly IShortUrlManager _shortUrlManager;
    private readonly ServerLogicHelper _serverLogicHelper;

    public override string OperatingSystemName => "VulcanOS";

    /// <summary>
    /// Most dependencies go straight to the base class and only four are kept here; the brain data
    /// connection manager, client logic, user manager and file path resolver factory used below are
    /// reached through BrainProvider members.
    /// </summary>
    public VulcanBrainProvider(IDependencyResolver dependencyResolver, IBrainDataConnectionManager brainDataConnectionManager, IShortUrlManager shortUrlManager, IUserManager userManager, BrainThumbnailGenerator brainThumbnailGenerator, IAllowProProvider allowProProvider, ICoreBlobStore coreBlobStore, IBrainFilePathResolverFactory brainFilePathResolverFactory, VulcanConfiguration vulcanConfiguration, IClientLogic clientLogic, BrainDataManager brainDataManager, IServerDataConnectionManager serverDataConnectionManager, ServerLogicHelper serverLogicHelper) : base(dependencyResolver, brainDataConnectionManager, userManager, brainThumbnailGenerator, allowProProvider, coreBlobStore, brainFilePathResolverFactory, vulcanConfiguration, clientLogic)
    {
        _brainDataManager = brainDataManager;
        _serverDataConnectionManager = serverDataConnectionManager;
        _shortUrlManager = shortUrlManager;
        _serverLogicHelper = serverLogicHelper;
    }

    /// <summary>
    /// Returns BrainInfo for each brain the user has an access entry for, by default only brains
    /// whose state is Available; includeUnavailableBrains keeps every brain whose row was found.
    /// Order follows the access entries. Example: entries A, B, C with B not Available gives A and
    /// C.
    /// </summary>
    public async Task<List<BrainInfo>> GetBrainInfosAsync(Guid userId,
        bool includeUnavailableBrains = false)
    {
        var brains = new List<BrainInfo>();

        List<ServerBrainAccessEntry> accessEntries;
        List<ServerBrain> serverBrains;
        await using (var conn = _serverDataConnectionManager.GetConnection())
        {
            // Bulk-fetch: 2 queries max (entries + brains) rather than 1+N per brain.
            accessEntries = await conn.GetBrainAccessEntriesForAccessorAsync(userId);
            // Returning here skips GetManyAsync with an empty id list and keeps the
            // brainIdsToFetch[0] lookup below from running on nothing.
            if (accessEntries.Count == 0)
            {
                return brains;
            }

            var ids = accessEntries.Select(e => e.BrainId).ToList();
            serverBrains = await conn.GetManyAsync<ServerBrain>(ids);
        }

        // Filter down to brains the user can actually open.
        var availableBrainIds = serverBrains
            .Where(b => includeUnavailableBrains || b.BrainState == BrainState.Available)
            .Select(b => b.Id)
            .ToHashSet();

        // An access entry with no matching brain row drops out here, because only ids present in
        // serverBrains enter availableBrainIds.
        var brainIdsToFetch = accessEntries
            .Where(e => availableBrainIds.Contains(e.BrainId))
            .Select(e => e.BrainId)
            .ToList();

        // Needed before brainIdsToFetch[0] below, which would throw on an empty list.
        if (brainIdsToFetch.Count == 0)
        {
            return brains;
        }

        // Bulk-fetch BrainSetting rows for every brain in a single round trip,
        // using the first brain's access context.
        var context = await _clientLogic.GetAccessContextAsync(userId, brainIdsToFetch[0]);
        List<BrainSetting> allBrainSettings;
        await using (var brainDb = _brainDataConnectionManager.GetConnection(context))
        {
            allBrainSettings = await brainDb.GetAllForBrainsAsync<BrainSetting>(brainIdsToFetch);
        }

        // Grouping gives each brain's rows by id; a brain with no rows is simply a missing key,
        // which is why the loop uses GetValueOrDefault.
        var settingsByBrain = allBrainSettings
            .GroupBy(s => s.BrainId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var id in brainIdsToFetch)
        {
            var brainSettings = settingsByBrain.GetValueOrDefault(id) ?? [];

            // A brain without settings is logged and left out rather than failing the whole list.
            if (brainSettings.Count == 0)
            {
                logger.Error(LogMessage.Create($"Brain setting could not be found for brain {id}"), 83);
                continue;
            }

            var settings = BrainSettings.Build(brainSettings, id);
            brains.Add(BrainInfo.FromSettings(id, settings));
        }

        return brains;
    }

    /// <summary>
    /// True only when no brain row exists for the id and either nobody holds an access entry for it
    /// or the user has Admin access to it. A brain id that still has a row always yields false,
    /// even for its admin.
    /// </summary>
    public override async Task<bool> CanBrainBeCreatedByUserAsync(Guid userId, Guid brainId)
    {
        await using var serverDataConnection = _serverDataConnectionManager.GetConnection();

        var brain = await serverDataConnection.GetAsync<ServerBrain>(brainId);
        if (brain != null)
        {
            // This brain already exists
            return false;
        }

        var entries = await serverDataConnection.GetBrainAccessEntriesForBrainAsync(brainId);
        if (!entries.Any())
        {
            // Nobody seems to have access to this brain yet
            return true;
        }

        // Maybe this brain was already deleted but it had contributed to this user's knowledge base?
        return await _serverLogicHelper.DoesUserHaveBrainAccessAsync(serverDataConnection, userId, AccessType.Admin, brainId);
    }

    public async Task<BrainState> GetBrainStateAsync(Guid id)
    {
        await using var conn = _serverDataConnectionManager.GetConnection();
        return await conn.GetBrainStateAsync(id);
    }

    /// <summary>
    /// A code can be read once: a found code is deleted and committed before it is returned, so a
    /// second call with the same id gets null. An unknown id returns null without any write.
    /// </summary>
    public async Task<VerificationCode?> GetVerificationCodeAsync(Guid verificationId)
    {
        await using var conn = _serverDataConnectionManager.GetConnection();
        var item = await conn.GetAsync<VerificationCode>(verificationId);
        if (item == null)
        {
            return null;
        }

        conn.Delete(item);
        await conn.SaveChangesAsync();

        return item;
    }

    public async Task AddApiKeyAsync(ApiKey apiKey)
    {
        await using var conn = _serverDataConnectionManager.GetConnection();
        await conn.InsertAsync(apiKey);
        await conn.SaveChangesAsync();
    }

    /// <summary>
    /// Expiry sets a flag on the stored key and updates it, so the row itself is kept.
    /// </summary>
    public async Task ExpireApiKeyAsync(Guid id)
    {
        await using var conn = _serverDataConnectionManager.GetConnection();
        var item = await conn.GetAsync<ApiKey>(id);
        item.IsExpired = true;
        conn.Update(item);
        await conn.SaveChangesAsync();
    }

    /// <summary>
    /// Loads the key, changes only its Name and commits through the same connection.
    /// </summary>
    public async Task RenameApiKeyAsync(Guid id, string name)
    {
        await using var conn = _serverDataConnectionManager.GetConnection();
        var item = await conn.GetAsync<ApiKey>(id);
        item.Name = name;
        conn.Update(item);
        await conn.SaveChangesAsync();
    }

    public async Task<List<ApiKey>> GetAllApiKeysForUserAsync(Guid userId)
    {
        await using var conn = _serverDataConnectionManager.GetConnection();
        return await conn.GetApiKeysByUserIdAsync(userId);
    }

    public override Task PopulateCacheWithRemoteBrainsAsync(Guid userId)
        => Task.CompletedTask; // There is no cache at the moment

    /// <summary>
    /// Only failures of GetAccessContextAsync are turned into null. Exceptions raised later, from
    /// the connector or the brain user lookup, propagate. A null from TryGetBrainInfoAsync, for a
    /// brain that is not Available or has no settings, also ends in null.
    /// </summary>
    public override async Task<ExtendedBrainInfo?> TryGetBrainAsync(Guid userId, Guid brainId,
        AccessType? accessTypeOverride = null)
    {
        // Callers rely on null for "could not access", so log and swallow the exception here.
        AccessContext accessContext;
        try
        {
            accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId, false, accessTypeOverride);
        }
        catch (Exception ex)
        {
            logger.Info(LogMessage.Create($"TryGetBrainAsync: GetAccessContextAsync threw {ex.GetType().Name}: {ex.Message}"));
            return null;
        }

        var brainInfo = await TryGetBrainInfoAsync(accessContext);
        if (brainInfo != null)
        {
            // This connection is used only to read the caller's brain user and is disposed on
            // return; the result carries the access context, not the connection.
            await using var brainDb = _brainDataConnectionManager.GetConnection(accessContext);
            var localBrainLogicConnector = await _clientLogic.GetLocalBrainLogicConnectorAsync(userId);
            // Without an override, nothing is set on the connector here.
            if (accessTypeOverride.HasValue)
            {
                localBrainLogicConnector.SetAccessTypeOverride(brainId, accessTypeOverride.Value);
            }
            var brainUser = await brainDb.GetBrainUserAsync(userId);
            var brainFilePathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
            // Status, the boolean flag, the empty string and the database state are fixed here
            // rather than read from the brain.
            return new ExtendedBrainInfo(
                brainInfo,
                userId,
                localBrainLogicConnector,
                accessContext,
                brainFilePathResolver,
                BrainStatus.Local,
                true,
                "",
                brainUser,
                BrainDatabaseState.Valid);
        }

        return null;
    }

    /// <summary>
    /// An empty user id returns an empty list at once. Otherwise the streaming overload is drained
    /// in order, so a brain that cannot be opened is simply absent from the list.
    /// </summary>
    public override async Task<List<ExtendedBrainInfo>> TryGetBrainsAsync(Guid userId, bool filterRemoteBrains)
    {
        if (userId == Guid.Empty)
        {
            return [];
        }

        var brains = new List<ExtendedBrainInfo>();
        await foreach (var brain in TryGetBrainsStreamingAsync(userId, filterRemoteBrains))
        {
            brains.Add(brain);
        }

        return brains;
    }

    /// <summary>
    /// Builds id, name and access-type summaries for the user's Available brains. Brains with no
    /// setting rows are skipped without the log entry that GetBrainInfosAsync writes.
    /// </summary>
    public override async Task<List<BrainSummary>> GetBrainSummariesAsync(Guid userId)
    {
        if (userId == Guid.Empty)
        {
            return [];
        }

        List<ServerBrainAccessEntry> accessEntries;
        List<ServerBrain> serverBrains;
        await using (var conn = _serverDataConnectionManager.GetConnection())
        {
            // Bulk-fetch access entries and brain metadata (2 round trips total)
            // rather than 1+N per-brain queries.
            accessEntries = await conn.GetBrainAccessEntriesForAccessorAsync(userId);
            if (accessEntries.Count == 0)
            {
                return [];
            }

            var ids = accessEntries.Select(e => e.BrainId).ToList();
            serverBrains = await conn.GetManyAsync<ServerBrain>(ids);
        }

        // Only Available brains appear in the summaries.
        var availableBrainIds = serverBrains
            .Where(b => b.BrainState == BrainState.Available)
            .Select(b => b.Id)
            .ToHashSet();

        var availableEntries = accessEntries
            .Where(e => availableBrainIds.Contains(e.BrainId))
            .ToList();

        if (availableEntries.Count == 0)
        {
            return [];
        }

        var brainIdsToFetch = availableEntries.Select(e => e.BrainId).ToList();

        // Keyed by brain id, so two access entries for the same brain make ToDictionary throw an
        // ArgumentException.
        var accessTypeByBrainId = availableEntries
            .ToDictionary(e => e.BrainId, e => e.AccessType);

        // Fetch the settings of all brains in one round trip, using the first brain's access context.
        var context = await _clientLogic.GetAccessContextAsync(userId, brainIdsToFetch[0]);
        List<BrainSetting> allSettings;
        await using (var brainDb = _brainDataConnectionManager.GetConnection(context))
        {
            allSettings = await brainDb.GetAllForBrainsAsync<BrainSetting>(brainIdsToFetch);
        }

        var settingsByBrain = allSettings
            .GroupBy(s => s.BrainId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var summaries = new List<BrainSummary>();
        foreach (var id in brainIdsToFetch)
        {
            var brainSettings = settingsByBrain.GetValueOrDefault(id) ?? [];
            if (brainSettings.Count == 0)
            {
                continue;
            }

            var settings = BrainSettings.Build(brainSettings, id);
            // This lookup cannot miss, because every id in brainIdsToFetch came from
            // availableEntries, which also filled accessTypeByBrainId.
            summaries.Add(new BrainSummary(id, settings.BrainName, accessTypeByBrainId[id]));
        }

        return summaries;
    }

    // Streams the user's available brains in the order of their summaries.
    public override async IAsyncEnumerable<ExtendedBrainInfo> TryGetBrainsStreamingAsync(Guid userId, bool filterRemoteBrains)
    {
        // Summaries decide which brains are opened and in what order. A brain listed in the
        // summaries is still dropped if TryGetBrainAsync returns null for it.
        var summaries = await GetBrainSummariesAsync(userId);
        if (summaries == null || summaries.Count == 0)
        {
            yield break;
        }

        var brainIds = summaries.Select(b => b.Id).ToList();
        await foreach (var brain in TryGetBrainsStreamingAsync(userId, filterRemoteBrains, brainIds))
        {
            yield return brain;
        }
    }

    // Per brain, calls TryGetBrainAsync and yields the brains that could be opened.
    public override async IAsyncEnumerable<ExtendedBrainInfo> TryGetBrainsStreamingAsync(
        Guid userId, bool filterRemoteBrains, IReadOnlyList<Guid> orderedBrainIds)
    {
        foreach (var brainId in orderedBrainIds)
        {
            // No access type override is passed, so each brain opens with the user's own access.
            // Brains are opened one after another, each awaited before it is yielded.
            var brain = await TryGetBrainAsync(userId, brainId);
            if (brain != null)
            {
                yield return brain;
            }
        }
    }

    /// <summary>
    /// The user's meta-brain returns at once with null settings and no state check. For any other
    /// brain the state is read from the server database after the brain connection is opened, so a
    /// brain that is not Available still opens a connection before null is returned.
    /// </summary>
    public override async Task<BrainInfo?> TryGetBrainInfoAsync(AccessContext accessContext, bool includeUnavailableBrains = false)
    {
        if (accessContext.IsUserMetaBrain)
        {
            return BrainInfo.FromSettings(accessContext.BrainId, null);
        }

        await using var brainDataConnection = _brainDataConnectionManager.GetConnection(accessContext);
        if (includeUnavailableBrains || await GetBrainStateAsync(accessContext.BrainId) == BrainState.Available)
        {
            var brainSettings = await brainDataConnection.GetAllInBrainAsync<BrainSetting>();
            if (brainSettings.Count == 0)
            {
                logger.Error(LogMessage.Create($"Brain setting could not be found for brain {accessContext.BrainId}"), 314);
                return null;
            }

            var settings = BrainSettings.Build(brainSettings, accessContext.BrainId);
            return BrainInfo.FromSettings(accessContext.BrainId, settings);
        }

        return null;
    }

    public override async Task<bool> HasWritableBrainAsync(Guid userId)
    {
        // Returns true if the user has at least one brain they can write to.
        // The user's meta-brain is excluded.
        var metaBrainId = UserMetaBrainHelper.GetBrainId(userId);
        await using var serverDataConnection = _serverDataConnectionManager.GetConnection();
        var accessEntries = await serverDataConnection.GetBrainAccessEntriesForAccessorAsync(userId);
        // The pattern binds first, meaning AccessType is Admin or Writer, and the brain id test is
        // a separate && term. Example: Admin on the meta-brain alone gives false, and adding
        // Writer on another brain gives true.
        return accessEntries.Any(a => a.AccessType is AccessType.Admin or AccessType.Writer
                                      && a.BrainId != metaBrainId);
    }

    public override Task ClearBrainsCacheAsync(Guid userId, bool localOnly, bool remoteOnly)
        => Task.CompletedTask; // There is no cache at the moment

    /// <summary>
    /// Throws a plain Exception for an unknown or read-only user before anything is written. The
    /// new id is random, the row starts Available with an empty state context, and the creator
    /// receives an Admin access entry.
    /// </summary>
    public override async Task<Guid> CreateBrainAsync(string brainName, Guid userId)
    {
        var user = _userManager.GetUserById(userId);
        if (user == null)
        {
            logger.Error(LogMessage.Create($"User {userId} cannot be found"));
            throw new Exception("User not found");
        }

        if (user.AccountType == AccountType.ReadOnly)
        {
            logger.Error(LogMessage.Create($"User {userId} is read-only and cannot create a brain"));
            throw new Exception("User is read-only");
        }

        var newBrain = new ServerBrain
        {
            Id = Guid.NewGuid(),
            BrainState = BrainState.Available,
            BrainStateContext = "",
        };

        // Welrelio row and its Owner access entry are committed in one SaveChangesAsync call,
        // before the map store is initialized.
        await using (var conn = _serverDataConnectionManager.GetConnection())
        {
            var brainAccessEntry = new ServerBrainAccessEntry(newBrain.Id, userId, AccessType.Admin);
            await conn.InsertAsync(newBrain);
            await conn.InsertAsync(brainAccessEntry);
            await conn.SaveChangesAsync();
        }

        // This runs after the commit, so if initialization throws, the brain row and access entry
        // stay committed; nothing in this method removes them.
        var localBrainLogicConnector = await _clientLogic.GetLocalBrainLogicConnectorAsync(userId);
        await localBrainLogicConnector.InitializeNewBrainAsync(newBrain.Id, brainName);
        return newBrain.Id;
    }

    private const int MAX_DELETE_BRAIN_TRY_COUNT = 2;

    /// <summary>
    /// Checks, in order, that the brain row exists and that the user has Admin access, and returns
    /// an error or unauthorized response otherwise. The connection is disposed before deletion
    /// starts and is not passed to the delete call.
    /// </summary>
    public override async Task<BasicResponse> DeleteRemoteBrainAsync(Guid brainId, Guid userId)
    {
        await using (var conn = _serverDataConnectionManager.GetConnection())
        {
            var entry = await conn.GetAsync<ServerBrain>(brainId);
            if (entry == null)
            {
                return Response<BasicResponse>.CreateError("Brain not found");
            }

            if (!await _serverLogicHelper.DoesUserHaveBrainAccessAsync(conn, userId, AccessType.Admin, brainId))
            {
                return Response<BasicResponse>.CreateUnauthorizedError();
            }
        }

        // Deletion is started without being awaited, and any exception it throws is only logged. A
        // success response means the existence and owner checks passed, not that welrelio is
        // already gone.
        _ = _serverLogicHelper.DeleteBrainAsync(brainId, userId).EnableExceptionLogging();
        return BasicResponse.CreateSuccess();
    }

    /// <summary>On the server every brain is held here, so deleting it is the delete above.</summary>
    public override Task<BasicResponse> DeleteLocalBrainAsync(Guid brainId, Guid userId) => DeleteRemoteBrainAsync(brainId, userId);

    /// <summary>
    /// Pure pass-through to the helper, with the same arguments.
    /// </summary>
    public override Task<List<BrainAccessor>> GetBrainAccessorsAsync(Guid brainId, Guid userIdToFindOrganizationFrom, bool returnTeamMembers)
    {
        return _serverLogicHelper.GetBrainAccessorsAsync(brainId, userIdToFindOrganizationFrom, returnTeamMembers);
    }

    public override async Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, Guid userId, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors, bool sendUserEmail = true)
    {
        // A failed response from the helper is returned as it is, and the graph is left alone.
        var response = await _serverLogicHelper.UpdateBrainAccessAsync(brainId, userId, brainVisibility, brainAccessors, sendUserEmail);
        if (!response.IsSuccess())
        {
            return response;
        }

        // Item being true marks an ownership change. In that case the graph is flushed with the
        // caller's access, and if welrelio can no longer be opened this method throws instead of
        // returning the response.
        if (response.Item)
        {
            // This is an owner change. Update the file on the local storage
            var extendedBrainInfo = await TryGetBrainAsync(userId, brainId);
            if (extendedBrainInfo != null)
            {
                await _brainDataManager.FlushBrainGraphAsync(extendedBrainInfo);
            }
            else
            {
                throw new Exception("TryGetBrain failed");
            }
        }

        return response;
    }

    /// <summary>
    /// The URL is always wrapped in a success response. An exception from the short URL manager
    /// propagates rather than becoming an error response.
    /// </summary>
    public override async Task<GenericResponse<string>> GetShortWebLinkAsync(Guid userId, Guid brainId, Guid? targetId, ShortUrlEntityType targetType)
    {
        return GenericResponse<string>.CreateSuccess(await _shortUrlManager.GetShortUrlAsync(brainId, userId, targetId, targetType));
    }

    /// <summary>
    /// One logger shared by all instances. The number given as the second argument to some Error
    /// calls is passed through unchanged.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Server.VulcanBrainProvider");
}
