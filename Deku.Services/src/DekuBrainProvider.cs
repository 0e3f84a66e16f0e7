/*
 * Keeps one in-memory cache of ExtendedBrainInfo entries for all users, filled from the client
 * logic's local and remote brain lists, and answers brain lookups from it under a reentrant async
 * lock. Readers fill the cache with local brains when the user has no entries of their own yet.
 * Updated-brains-list events from the event bus drive later refreshes: a deletion reloads remote
 * and then local entries, and any other change reloads only local ones. Remote deletes and access
 * updates go through the user's server logic connector and then fire that event, so the cache is
 * refreshed through the handler rather than directly. The subscription made in the constructor is
 * removed in Dispose.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.VisualStudio.Threading;
using WelreLio.Client;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.OffscreenStage;
using WelreLio.Core.Response;
using WelreLio.Search;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using VulcanClientInfo = VulcanShared.Model.VulcanClientInfo;
using Color = global::System.Drawing.Color;

namespace Deku.Services;

/// <summary>
/// A brain provider implementation that gives generic access to brain functions 
/// </summary>
public class DekuBrainProvider : BrainProvider, IDisposable
{
    private readonly UserMetaDataManager _userMetaDataManager;
    private readonly IDependencyResolver _dependencyResolver;
    protected readonly EventBus _eventBus;

    /// <summary>
    /// One stopwatch per user, created on first use and restarted each time
    /// PopulateCacheWithRemoteBrainsAsync stores that user's remote list.
    /// </summary>
    private readonly Dictionary<Guid, Stopwatch> _timeSinceLastRemoteBrainListUpdate = new();
    /// <summary>
    /// One-slot lock guarding _brainsCache and the stopwatch map; Stack reentrancy lets code
    /// already holding it enter again instead of deadlocking, e.g.
    /// PopulateCacheWithLocalBrainsAsync calling ClearBrainsCacheAsync, or TryGetBrainAsync calling
    /// PopulateCacheWithLocalBrainsAsync.
    /// </summary>
    private readonly ReentrantSemaphore _brainsCacheLock = ReentrantSemaphore.Create(1, null, ReentrantSemaphore.ReentrancyMode.Stack);
    /// <summary>
    /// Entries for every user share this list and are told apart by UserId and IsRemoteOnly; brains
    /// under Account.LOCAL_USER_ID are shown to every user.
    /// </summary>
    private List<ExtendedBrainInfo> _brainsCache = new();

    private readonly TimeSpan MIN_TIME_BETWEEN_REMOTE_BRAIN_LIST_UPDATES = TimeSpan.FromSeconds(5);
    private readonly string _operatingSystemName;

    public override string OperatingSystemName => _operatingSystemName;

    public DekuBrainProvider(
        IDependencyResolver dependencyResolver,
        IBrainDataConnectionManager brainDataConnectionManager,
        IUserManager userManager,
        BrainThumbnailGenerator brainThumbnailGenerator,
        IAllowProProvider allowProProvider,
        ICoreBlobStore coreBlobStore,
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        VulcanConfiguration vulcanConfiguration,
        EventBus eventBus,
        IClientLogic clientLogic,
        UserMetaDataManager userMetaDataManager,
        BackendPlatformInfo backendPlatformInfo) :
        base(dependencyResolver, brainDataConnectionManager, userManager, brainThumbnailGenerator, allowProProvider, coreBlobStore, brainFilePathResolverFactory, vulcanConfiguration, clientLogic)
    {
        _userMetaDataManager = userMetaDataManager;
        _dependencyResolver = dependencyResolver;
        _eventBus = eventBus;
        // Resolved once at construction; any OS type not listed maps to "Unknown".
        _operatingSystemName = GetOperatingSystemName(backendPlatformInfo.OsType);

        _eventBus.SubscribeToUpdatedBrainsList(null, UpdatedBrainsListHandlerAsync);
    }

    private static string GetOperatingSystemName(OsType osType) =>
        osType switch
        {
            OsType.Windows => "Windows",
            OsType.MacOs => "macOS",
            OsType.Ios => "iOS",
            OsType.Android => "Android",
            _ => "Unknown"
        };

    /// <summary>
    /// A Deleted change reloads the remote list before the local one; every change type, including
    /// AccessChanged, ends with a local reload for the event's user.
    /// </summary>
    private async Task UpdatedBrainsListHandlerAsync(object? sender, UpdatedBrainsListEventArgs e)
    {
        if (e.ChangeType == BrainChangeType.Deleted)
        {
            await PopulateCacheWithRemoteBrainsAsync(e.UserId);
        }

        await PopulateCacheWithLocalBrainsAsync(e.UserId);
    }

    public override async Task<ExtendedBrainInfo?> TryGetBrainAsync(Guid userId, Guid brainId, AccessType? accessTypeOverride = null)
    {
        // The per-user meta brain never goes into the cache, so it is answered by the metadata
        // manager before the lock is taken.
        if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
            return await _userMetaDataManager.GetMetaBrainInfoAsync(userId);

        return await _brainsCacheLock.ExecuteAsync(async () =>
        {
            // locking lets us update the brains list while clients are reading it, while ensuring the changes are atomic
            // we populate the cache with local brains here so there's actually something to pull back when we call TryGetBrainAsync
            if (!_brainsCache.Any(b => b.UserId == userId))
            {
                await PopulateCacheWithLocalBrainsAsync(userId); 
            }
            // Matching on LOCAL_USER_ID as well means a brain with no owning account is found for
            // any user id.
            return _brainsCache.FirstOrDefault(b => b.Id == brainId && ( b.UserId == userId || b.UserId == Account.LOCAL_USER_ID));
        });
    }

    /// <summary>
    /// With filterRemoteBrains true, IsRemoteOnly entries are dropped. The fill check looks only at
    /// the user's own entries, so a user who owns no brains triggers a local reload on every call.
    /// </summary>
    public override async Task<List<ExtendedBrainInfo>> TryGetBrainsAsync(Guid userId, bool filterRemoteBrains)
    {
        return await _brainsCacheLock.ExecuteAsync(async () =>
        {
            // locking lets us update the brains list while clients are reading it, while ensuring the changes are atomic
            if (!_brainsCache.Any(b => b.UserId == userId))
            {
                await PopulateCacheWithLocalBrainsAsync(userId);
            }
            return _brainsCache.Where(b => (b.UserId == userId || b.UserId == Account.LOCAL_USER_ID) && (!filterRemoteBrains || !b.IsRemoteOnly)).ToList();
        });
    }

    public override async Task<BrainInfo?> TryGetBrainInfoAsync(AccessContext accessContext, bool includeUnavailableBrains = false)
    {
        BrainInfo? brainInfo = null;

        // Meta brain info is built with null settings and no data connection is opened.
        if (accessContext.IsUserMetaBrain)
            return BrainInfo.FromSettings(accessContext.BrainId, null);

        // The connection is opened before the read check and disposed on every return path,
        // including the early ones.
        await using var brainDataConnection = _brainDataConnectionManager.GetConnection(accessContext);

        if (!accessContext.CanRead)
        {
            logger.Error("Error while getting brain info: Unauthorized.");
            return brainInfo;
        }

        var brainSettingsList = await brainDataConnection.GetAllInBrainAsync<BrainSetting>();

        // A brain with no stored settings yields null after logging, the same result as an
        // unauthorized caller.
        if (brainSettingsList.Count == 0)
        {
            logger.Error($"Brain setting could not be found for brain {accessContext.BrainId}");
            return brainInfo;
        }

        var brainSettings = BrainSettings.Build(brainSettingsList, accessContext.BrainId);
        return BrainInfo.FromSettings(accessContext.BrainId, brainSettings);
    }

    public override async Task<bool> HasWritableBrainAsync(Guid userId)
    {
        // The meta brain is excluded so that it alone never makes a user count as having a
        // writable brain.
        var metaBrainId = UserMetaBrainHelper.GetBrainId(userId);

        var availableLocalBrains = await _clientLogic.GetLocalBrainsListAsync(userId, true, true);
        var anyWritableBrains = availableLocalBrains.Any(b =>
            b.AccessContext.AccessType is AccessType.Writer && b.Id != metaBrainId);

        return anyWritableBrains;
    }

    /// <summary>
    /// If both flags are set, localOnly wins; with neither set, every entry for the user is
    /// removed.
    /// </summary>
    public override async Task ClearBrainsCacheAsync(Guid userId, bool localOnly = false, bool remoteOnly = false)
    {
        await _brainsCacheLock.ExecuteAsync(() =>
        {
            if (localOnly)
            {
                _brainsCache.RemoveAll(b => b.UserId == userId && !b.IsRemoteOnly);
                return Task.CompletedTask;
            }

            if (remoteOnly)
            {
                _brainsCache.RemoveAll(b => b.UserId == userId && b.IsRemoteOnly);
                return Task.CompletedTask;
            }

            _brainsCache.RemoveAll(b => b.UserId == userId);

            return Task.CompletedTask;
        });
    }

    public Task RefreshLocalBrainsCacheAsync(Guid userId)
    {
        return PopulateCacheWithLocalBrainsAsync(userId);
    }

    /// <summary>
    /// Clears the non-remote entries of both the user and LOCAL_USER_ID, then reloads the local
    /// list from client logic. Any cached entry sharing an Id with a local brain is removed first,
    /// whatever its user or remote flag, so a brain known both remotely and locally is kept once,
    /// as its local entry.
    /// </summary>
    private async Task<List<ExtendedBrainInfo>> PopulateCacheWithLocalBrainsAsync(Guid userId)
    {
        var brains = await _brainsCacheLock.ExecuteAsync(async () =>
        {
            await ClearBrainsCacheAsync(userId, localOnly: true);
            await ClearBrainsCacheAsync(Account.LOCAL_USER_ID, localOnly: true);

            var localBrains = await _clientLogic.GetLocalBrainsListAsync(userId, true, true);
            _brainsCache.RemoveAll(b => localBrains.Any(localBrain => localBrain.Id == b.Id));
            _brainsCache.AddRange(localBrains);

            // Only the user's and local-user entries that are not remote-only are returned; the
            // event handler and RefreshLocalBrainsCacheAsync discard this list.
            return localBrains.Where(b => (b.UserId == userId || b.UserId == Account.LOCAL_USER_ID) && !b.IsRemoteOnly).ToList();
        });

        return brains;
    }

    public override async Task PopulateCacheWithRemoteBrainsAsync(Guid userId)
    {
        // first get the list of remote brains (doesn't require the cache lock)
        var brains = new List<ExtendedBrainInfo>();
        // Fetched before taking the lock, so a slow network call does not block cache readers.
        brains = await _clientLogic.GetRemoteBrainsListAsync(userId);

        await _brainsCacheLock.ExecuteAsync(async () =>
        {
            if (!_timeSinceLastRemoteBrainListUpdate.ContainsKey(userId))
            {
                _timeSinceLastRemoteBrainListUpdate.Add(userId, new Stopwatch());
            }
            // Restart both resets and starts the stopwatch, whether it was just created or already
            // running.
            _timeSinceLastRemoteBrainListUpdate[userId].Restart();

            // safe to clear our cache now that we've got our list of remote brains
            await ClearBrainsCacheAsync(userId, remoteOnly: true);
            // The fetched entries are appended without a duplicate-Id check against entries
            // already in the cache.
            _brainsCache.AddRange(brains);
        });
    }

    public override async Task<Guid> CreateBrainAsync(string brainName, Guid userId)
    {
        var brain = await _clientLogic.CreateBrainAsync(userId, brainName);

        // we explicitly want to populate the cache here, since on mobile the brainscache isn't initialized on project startup
        // this means that the cached list is naturally updated when we first do something with a brain, but it can take much longer, depending on the user's internet connection
        if (brain != null)
            await PopulateCacheWithLocalBrainsAsync(userId);

        // A failed creation is reported as Guid.Empty rather than an error.
        return brain?.Id ?? Guid.Empty;
    }

    public override async Task<BasicResponse> DeleteLocalBrainAsync(Guid brainId, Guid userId)
    {
        // The access context is fetched before the lookup and is still used when welrelio is
        // found.
        var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId);

        // This lookup may itself fill the cache; a brain absent from the cache gives an error
        // response without attempting deletion.
        var brain = await TryGetBrainAsync(userId, brainId);
        if (brain == null)
        {
            return Response<BasicResponse>.CreateError($"Could not find brain with id {brainId}.");
        }

        try
        {
            // Deletion runs on the thread pool; any exception it throws surfaces at this await and
            // is turned into an error response carrying its message.
            await Task.Run(async () =>
            {
                var fileSystemEventProcessor = _dependencyResolver.Resolve<IFileSystemEventProcessor>();
                await _clientLogic.DeleteBrainAsync(accessContext, brain.Name, fileSystemEventProcessor);
            });

            return BasicResponse.CreateSuccess();
        }
        catch (Exception e)
        {
            return Response<BasicResponse>.CreateError($"Could not delete brain with id {brainId}. Error: {e.Message}");
        }
    }

    public override async Task<BasicResponse> DeleteRemoteBrainAsync(Guid brainId, Guid userId)
    {
        var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);

        var deleteRemoteBrainResp = await connector.DeleteRemoteBrainAsync(brainId);
        // The event is fired only on success; its Deleted type makes the handler reload both
        // remote and local entries.
        if (deleteRemoteBrainResp.IsSuccess())
        {
            await _eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(userId, brainId, BrainChangeType.Deleted, BrainState.Unknown));
        }

        return deleteRemoteBrainResp;
    }

    public override Task<bool> CanBrainBeCreatedByUserAsync(Guid userId, Guid brainId)
    {
        // Every user and brain id gets true.
        return Task.FromResult(true);
    }

    private async Task<BrainAccessResponse> GetBrainAccessAsync(Guid brainId, Guid userId)
    {
        var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);

        var access = await connector.GetBrainAccessAsync(brainId);
        if (access.HasErrors())
        {
            // The connector's own errors are replaced by one generic message.
            return Response<BrainAccessResponse>.CreateError($"Unable to get brain access for brain {brainId}");
        }

        return access;
    }

    public override async Task<List<BrainAccessor>> GetBrainAccessorsAsync(Guid brainId, Guid userId, bool returnTeamMembers = true)
    {
        var response = await GetBrainAccessAsync(brainId, userId);
        if (response.HasErrors())
        {
            logger.Error($"Unable to get brain accessors for brain {brainId}. \n Error: {response.Errors[0]}");
            // On failure an empty list is returned, which callers cannot tell apart from a brain
            // with no accessors.
            return new List<BrainAccessor>();
        }

        return response.BrainAccessors;
    }

    public override async Task<GenericResponse<bool>> UpdateBrainAccessAsync(Guid brainId, Guid userId, BrainVisibility brainVisibility, List<BrainAccessor> brainAccessors, bool sendUserEmail = true)
    {
        var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);

        var response = await connector.UpdateBrainAccessAsync(brainId, brainVisibility, brainAccessors);

        if (response.HasErrors())
        {
            logger.Error($"Unable to update brain access for brain {brainId}. \n Error: {response.Errors[0]}");
            return Response<GenericResponse<bool>>.CreateError($"Unable to update brain access for brain {brainId}");
        }

        // AccessChanged reaches the handler, which reloads only local brains for this change
        // type.
        await _eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(userId, brainId, BrainChangeType.AccessChanged, BrainState.Unknown));

        return response;
    }

    public override async Task<GenericResponse<string>> GetShortWebLinkAsync(Guid userId, Guid brainId, Guid? targetId, ShortUrlEntityType targetType)
    {
        var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);
        // A null connector, or a failed short-URL call, falls through to building a long URL
        // locally.
        if (connector != null)
        {
            var shortUrlResponse = await connector.GetShortUrlAsync(brainId, targetId, targetType);

            if (shortUrlResponse.IsSuccess())
            {
                return shortUrlResponse;
            }
        }

        // in admin tool we're running against local web api and won't have a connector and thus use the default (local) server config to build the url
        if (targetType != ShortUrlEntityType.Attachment)
            return Response<GenericResponse<string>>.CreateError(ResponseStatus.Error, $"Unsupported short url entity type: {targetType}");

        string longUrl = "";

        // Single throws unless exactly one endpoint has the account's endpoint id.
        var userAccount = _clientLogic.Accounts.SingleOrDefault(a => a.UserId == userId);
        var clientEndpoint = (await _clientLogic.GetEndpointsAsync()).Single(e => e.Id == userAccount!.EndpointId);
        var route = WelreLio.Sys.Utils.GetBrainRoute(brainId, targetId ?? Guid.Empty);
        // The default cloud endpoint uses the constant frontend URL without a server call.
        if (clientEndpoint.Id == Endpoint.ENDPOINT_DEAULT_CLOUD)
        {
            longUrl = Endpoint.DEFAULT_FRONTEND_BASE_URL + route;
        }
        else
        {
            var getFrontEndBaseUrlResponse = await connector!.GetFrontEndBaseUrlAsync();
            if (getFrontEndBaseUrlResponse.IsSuccess())
            {
                longUrl = getFrontEndBaseUrlResponse.Item + route;
            }
            else
            {
                // On failure longUrl stays empty and is still wrapped in a success response below.
                logger.Error($"Unable to get short url - GetFrontEndBaseUrl failed: {getFrontEndBaseUrlResponse.Status} - {getFrontEndBaseUrlResponse.Errors.FirstOrDefault()}");
            }
        }

        return GenericResponse<string>.CreateSuccess(longUrl);
    }

    // need to clear up the event handlers
    public void Dispose()
    {
        // Removes the handler added in the constructor, so the bus stops calling into this
        // instance.
        _eventBus.UnsubscribeFromUpdatedBrainsList(null, UpdatedBrainsListHandlerAsync);
    }

    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuBrainProvider");
}
