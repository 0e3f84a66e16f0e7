/*
 * Builds BrainTransactions and the AccessContext each one runs under, working out the user's
 * access type and brain key for a brain id. SetupAccessContext must run first, because
 * GetAccessContextAsync dereferences the stored key delegate and account key with the
 * null-forgiving operator. Access is decided in a fixed order. The user's meta brain gets a
 * helper-built context, then comes a per-brain override set by SetAccessTypeOverride, then the
 * entry from the access-entry cache. Last is the brain's visibility setting, read over a
 * public-reader connection. Create pairs the context with a connection from the connection
 * manager, the shared undo/redo manager and the event bus.
 */
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Core.Undo;
using static WelreLio.Core.Model.ModificationLog;
using WelreLio.Core;

namespace WelreLio.Client;

public class BrainTransactionProvider
{
    /// <summary>
    /// Created on the first SetAccessTypeOverride call; while it is null, GetAccessContextAsync
    /// skips the override step.
    /// </summary>
    private Dictionary<Guid, AccessType>? _accessTypeOverrides;
    private List<Guid>? groupIds;
    private string? accountKey;
    private Guid userId;
    private AccountType accountType;
    private Func<Guid, Task<string?>>? brainKeyDelegateAsync;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly UndoRedoManager undoRedo;
    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly IAllowProProvider allowProProvider;
    private readonly EventBus eventBus;
    private readonly Data.BrainAccessEntryCache _brainAccessEntryCache;

    /// <summary>
    /// Read each time an AccessContext is built, so a change applies to contexts created
    /// afterwards, not to existing ones.
    /// </summary>
    public ActorType CurrentActorType { get; set; }

    public BrainTransactionProvider(BackendPlatformInfo backendPlatformInfo, UndoRedoManager undoRedo, IBrainDataConnectionManager brainDataConnectionManager, IAllowProProvider allowProProvider, EventBus eventBus, Data.BrainAccessEntryCache brainAccessEntryCache)
    {
        _backendPlatformInfo = backendPlatformInfo;
        this.undoRedo = undoRedo;
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.allowProProvider = allowProProvider;
        this.eventBus = eventBus;
        _brainAccessEntryCache = brainAccessEntryCache;
    }

    public void SetupAccessContext(List<Guid> groupIds, Guid userId, AccountType accountType, string accountKey, Func<Guid, Task<string?>> brainKeyDelegateAsync)
    {
        // A repeat call with the same user id, or any call while no user is set, replaces every
        // stored value; only switching to a different user once one is set throws.
        if (this.userId != Guid.Empty && this.userId != userId)
        {
            throw new Exception("Account info should only be set once on a BrainTransactionProvider.");
        }
        this.groupIds = groupIds;
        this.userId = userId;
        this.accountType = accountType;
        this.accountKey = accountKey;
        this.brainKeyDelegateAsync = brainKeyDelegateAsync;
    }

    private BrainTransaction Create(AccessContext accessContext, DataChangeReason reason)
    {
        BrainDataConnection brainDataConnection = brainDataConnectionManager.GetConnection(accessContext, "Create");
        return new BrainTransaction(_backendPlatformInfo.EnvironmentType, accessContext, undoRedo, reason, brainDataConnection, eventBus);
    }

    public async Task<BrainTransaction> CreateAsync(Guid brainId)
    {
        return Create(await GetAccessContextAsync(brainId), DataChangeReason.Unspecified);
    }

    public async Task<BrainTransaction> CreateAsync(Guid brainId, DataChangeReason reason)
    {
        return Create(await GetAccessContextAsync(brainId), reason);
    }

    public BrainTransaction Create(AccessContext accessContext)
    {
        return Create(accessContext, DataChangeReason.Unspecified);
    }

    public void SetAccessTypeOverride(Guid brainId, AccessType accessType)
    {
        _accessTypeOverrides ??= new Dictionary<Guid, AccessType>();
        _accessTypeOverrides[brainId] = accessType;
    }

    public async Task<AccessContext> GetAccessContextAsync(Guid brainId)
    {
        // Checked before the overrides, so an override registered for the meta brain id has no
        // effect.
        if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
        {
            return UserMetaBrainHelper.GetAccessContext(userId, accountKey!);
        }

        if (_accessTypeOverrides != null && _accessTypeOverrides.TryGetValue(brainId, out AccessType overrideAccessType))
        {
            string? overrideBrainKey = await brainKeyDelegateAsync!(brainId);
            // The allow-pro flag reaches the context only for override types other than
            // PublicReader and NoValue; for those two the argument is false.
            bool isPublicOverride = overrideAccessType != AccessType.PublicReader &&
                                    overrideAccessType != AccessType.NoValue &&
                                    allowProProvider.GetAllowPro(userId);

            return new AccessContext(userId, accountKey, brainId, overrideBrainKey, overrideAccessType, isPublicOverride, groupIds ?? [], CurrentActorType);
        }

        // Looks up the entry for this user and their groups; a null result leads to the visibility
        // check below.
        CoreBrainAccessEntry? finalAccessEntry = await _brainAccessEntryCache.GetBrainAccessEntryAsync(brainId, userId, groupIds);

        // The key is fetched even when no entry exists, because the public-reader connection below
        // is built with it.
        string? brainKey = await brainKeyDelegateAsync!(brainId);

        AccessType accessType;
        if (finalAccessEntry is not null)
        {
            // Read-only accounts are capped at Read even when the entry grants more.
            if (accountType == AccountType.ReadOnly)
            {
                accessType = AccessType.Reader;
            }
            else
            {
                accessType = finalAccessEntry.AccessType;
            }
        }
        else
        {
            // No access was found in the tree, so they might be reading a public Brain.

            // Create a connection for Anyone as the GetAccessContextAsync method wouldn't be called
            // if "Anyone" access was found in the tree.
            await using BrainDataConnection conn =
                brainDataConnectionManager.GetConnection(new AccessContext(userId, accountKey, brainId, brainKey!, AccessType.PublicReader, allowProProvider.GetAllowPro(userId)), "GetAccessContextAsync");

            // The setting's Value is matched by name against BrainVisibility members: Public or
            // Discoverable gives PublicReader, while any other value, a null value or a missing
            // setting gives NoValue. The connection is disposed when the else block ends.
            accessType = await conn.GetAsync<BrainSetting>(BrainSetting.GetId(brainId, BrainSettingKey.Visibility)) is
                var brainVisibilitySetting
                && brainVisibilitySetting?.Value is
                nameof(BrainVisibility.Public)
                or nameof(BrainVisibility.Public)
                or nameof(BrainVisibility.Discoverable)
                ? AccessType.PublicReader
                : AccessType.NoValue;
        }

        return new AccessContext(userId, accountKey, brainId, brainKey!, accessType, allowProProvider.GetAllowPro(userId), groupIds, CurrentActorType);
    }
}
