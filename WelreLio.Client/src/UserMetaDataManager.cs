/*
 * Creates, caches and edits a per-user meta brain, a private store that holds the user's settings,
 * hidden brains, custom brain settings and custom pins as field instances. Most public methods
 * first await EnsureUserIsInitializedAsync, which seeds the store and caches an ExtendedBrainInfo
 * per user; the later lookup of that entry supplies the access context for a fresh connection.
 * List-shaped values live as JSON in one field instance per user and are read, changed and written
 * back whole. Dictionary-type settings use one field instance per entity id. Each write path
 * commits with SaveChangesAsync on its own connection.
 */
using System.Collections.Concurrent;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Client.Connectors;
using WelreLio.Client.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Newtonsoft.Json;
using WelreLio.Client.Sync;

namespace WelreLio.Client;

/// <summary>
/// Callers reach a user's data by user id, and the meta brain's own id is derived from that user
/// id. Setup is serialized by one semaphore, so two different users are never initialized at the
/// same time.
/// </summary>
public sealed class UserMetaDataManager
{
    /// <summary>
    /// Maps a user id to its meta brain info. An entry appears only after seeding has been saved,
    /// and it stays until UnloadUserMetaBrain removes it. Indexing a missing key throws
    /// KeyNotFoundException, which is why methods initialize first.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ExtendedBrainInfo> brains = [];

    private readonly IDependencyResolver dependencyResolver;
    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly IClientLogic clientLogic;
    private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
    private readonly IClientSyncOrchestrator clientSyncOrchestrator;
    private readonly BackendPlatformInfo _backendPlatformInfo;
    /// <summary>
    /// Holds at most one permit and is shared across all users, so a slow initialization for one
    /// user delays first access for every other user.
    /// </summary>
    private readonly SemaphoreSlim initializationSemaphore = new(1, 1);

    public UserMetaDataManager(
        IDependencyResolver dependencyResolver,
        IBrainDataConnectionManager brainDataConnectionManager,
        IClientLogic clientLogic,
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        IClientSyncOrchestrator clientSyncOrchestrator,
        BackendPlatformInfo backendPlatformInfo)
    {
        this.dependencyResolver = dependencyResolver;
        this.brainDataConnectionManager = brainDataConnectionManager;
        this.clientLogic = clientLogic;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
        this.clientSyncOrchestrator = clientSyncOrchestrator;
        this._backendPlatformInfo = backendPlatformInfo;
    }

    /// <summary>
    /// Passes isLightSync as true unless the meta brain counts as an attachments-full-sync brain.
    /// For example, if IsAttachmentsFullSyncBrain returns false, the request is a light auto sync.
    /// </summary>
    public async Task SyncUserMetaBrainAsync(Guid userId)
    {
        await EnsureUserIsInitializedAsync(userId);

        var meta = brains[userId];
        var withMetadata = !clientLogic.IsAttachmentsFullSyncBrain(meta);
        await clientSyncOrchestrator.RequestSyncAsync(meta, isAutoSync: true, isLightSync: withMetadata);
    }

    /// <summary>
    /// Initializes the per-user store at most once: creates the database if new, seeds the fixed
    /// entities, registers it in the cache and, for non-local users on desktop or web, queues a
    /// delayed sync. Callers must await this before indexing the brains dictionary by user id.
    /// </summary>
    private async Task EnsureUserIsInitializedAsync(Guid userId)
    {
        // Fast path without the semaphore. The cache entry is written once seeding has finished, so
        // a caller that passes here finds the database seeded.
        if (brains.ContainsKey(userId))
            return;

        // The semaphore is released in the finally block, so a step that throws does not leave
        // later callers waiting.
        await initializationSemaphore.WaitAsync();
        try
        {
            // Double-check after acquiring the semaphore
            if (brains.ContainsKey(userId))
                return;

            // Accounts are loaded lazily here because GetAccountKey below needs them.
            if (clientLogic.Accounts == null)
                await clientLogic.RefreshAccountsAsync();

            // The access context built from the user id and account key carries the BrainId that
            // becomes this meta brain's id, and it selects which database every later connection
            // opens.
            var accountKey = clientLogic.GetAccountKey(userId);
            var accessContext = UserMetaBrainHelper.GetAccessContext(userId, accountKey);

            // Used only to skip the delayed background sync for the local user.
            var isLocalUser = userId == Account.LOCAL_USER_ID;
            var localBrainLogicConnector = await clientLogic.GetLocalBrainLogicConnectorAsync(userId);

            // ThumbnailDate is stamped with the current time each time a user is initialized.
            var brainInfo = new BrainInfo
            {
                BrainVisibility = BrainVisibility.Private,
                HomeThoughtId = UserMetaBrainHelper.GetMetaHomeThoughtId(userId),
                Id = accessContext.BrainId,
                Name = "UserMetaBrain",
                ThumbnailDate = DateTime.UtcNow
            };

            var brainFilePathResolver = brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
            var roleInfo = await clientLogic.GetBrainUserAsync(userId, brainInfo.Id);
            // The info is built as Synced, available and Valid before the database state is
            // checked. This does not depend on the check that follows.
            var meta = new ExtendedBrainInfo(
                            brainInfo,
                            userId,
                            localBrainLogicConnector,
                            accessContext: accessContext,
                            brainFilePathResolver,
                            BrainStatus.Synced,
                            isAvailable: true,
                            cachedThumbnailPath: "",
                            brainUser: roleInfo,
                            brainDatabaseState: BrainDatabaseState.Valid);
            // Only a database reported as Empty is set up as new. Any other state goes straight to
            // seeding on a connection.
            if (await brainDataConnectionManager.GetBrainDatabaseStateAsync(accessContext) == BrainDatabaseState.Empty)
                await brainDataConnectionManager.InitializeNewBrainAsync(accessContext);

            // The connection is disposed at the end of this block, before the cache entry is
            // written.
            await using (var conn = brainDataConnectionManager.GetConnection(accessContext, nameof(EnsureUserIsInitializedAsync)))
            {
                await conn.InitializeAsync();
                // Each fixed entity is inserted only if it is missing, so running initialization
                // again after an unload or a failed attempt reseeds without adding the same
                // entities twice.
                await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetInitialSyncPoint(userId));
                await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetInboxThought(userId));
                await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetMetaHomeThought(userId));
                await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetHiddenBrainsFieldDefinition(userId));
                await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetHiddenBrainsFieldInstance(userId));
                // Unknown is skipped. Every other setting type gets a field definition, but
                // dictionary types get no single instance because their values are stored as one
                // instance per entity id.
                foreach (var userSettingType in Enum.GetValues<UserSettingType>())
                {
                    if (userSettingType == UserSettingType.Unknown)
                        continue;

                    await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType));

                    if (!UserSettings.DictionaryTypes.Contains(userSettingType))
                        await conn.InsertIfMissingAsync(UserMetaBrainHelper.GetUserSettingFieldInstance(userId, userSettingType));
                }

                // One save commits all of the seed inserts together.
                await conn.SaveChangesAsync();
            }

            // The entry is cached only after the database work above. If any step throws, nothing
            // is cached, and the next call initializes the user again.
            brains[userId] = meta;

            // Server meta settings get synced shortly after initialization.
            var env = dependencyResolver.Resolve<BackendPlatformInfo>().EnvironmentType;
            // The delayed sync runs only for the DekuClient and VulcanClient environment types,
            // and only for a user who is not the local user.
            if ((env == EnvironmentType.DekuClient || env == EnvironmentType.VulcanClient) && !isLocalUser)
            {
                // The task is started but not awaited, so initialization returns and releases the
                // semaphore without waiting for the sync. Failures go to EnableExceptionLogging
                // under the given tag.
                Task.Run(async () =>
                {
                    // Waits 10000 ms, which is ten seconds, before requesting the sync. The
                    // request uses the same light-sync rule as SyncUserMetaBrainAsync.
                    await Task.Delay(10000);
                    var withMetadata = !clientLogic.IsAttachmentsFullSyncBrain(meta);
                    await clientSyncOrchestrator.RequestSyncAsync(meta, isAutoSync: true, isLightSync: withMetadata);
                }).EnableExceptionLogging("UserMetaDataManager.EnsureUserIsInitialized");
            }
        }
        finally
        {
            initializationSemaphore.Release();
        }
    }

    /// <summary>
    /// Only the cache entry is dropped, and the database is left as it is. The next call for this
    /// user runs initialization again, which reseeds and, on the client environments, schedules
    /// another delayed sync.
    /// </summary>
    public void UnloadUserMetaBrain(Guid userId)
    {
        if (brains.ContainsKey(userId))
            brains.TryRemove(userId, out _);
    }

    /// <summary>
    /// Hide and show brains from the list of brains
    /// The list contains the identifiers of the brains to be hidden
    /// </summary>
    public async Task<List<Guid>> GetHiddenBrainsAsync(Guid userId)
    {
        // An empty user id returns an empty list without initializing anything or opening a
        // connection.
        if (userId == Guid.Empty)
            return [];

        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetHiddenBrainsAsync));
        var fieldInstanceId = UserMetaBrainHelper.GetHiddenBrainsFieldInstanceId(userId);
        var fieldInstance = await conn.GetAsync<FieldInstance>(fieldInstanceId);
        if (fieldInstance != null && !string.IsNullOrEmpty(fieldInstance.TextValue))
        {
            // The stored text is a JSON array of brain Guids. A missing instance or empty text
            // falls through to an empty list.
            return JsonConvert.DeserializeObject<List<Guid>>(fieldInstance.TextValue)!;
        }

        // No hidden brains yet
        return [];
    }

    /// <summary>
    /// Reads the current list, adds brainId if it is absent or removes it if present, then stores
    /// the whole list as JSON. Starting from [A], toggling A gives [] and toggling B gives [A, B].
    /// </summary>
    public async Task ToggleHideBrainAsync(Guid brainId, Guid userId)
    {
        await EnsureUserIsInitializedAsync(userId);
        var brain = brains[userId];

        await using var conn = brainDataConnectionManager.GetConnection(brain.AccessContext, nameof(ToggleHideBrainAsync));
        // The list comes from GetHiddenBrainsAsync, which opens its own connection while this one
        // is already open.
        var hiddenBrainsList = await GetHiddenBrainsAsync(userId);

        // Toggle add or remove.
        if (hiddenBrainsList.Contains(brainId))
        {
            // List.Remove drops only the first occurrence, so a duplicate id would still leave the
            // brain hidden.
            hiddenBrainsList.Remove(brainId);
        }
        else
        {
            hiddenBrainsList.Add(brainId);
        }

        var hiddenBrainsFieldInstance = await conn.GetAsync<FieldInstance>(UserMetaBrainHelper.GetHiddenBrainsFieldInstanceId(userId));
        // If the instance is missing, its definition and the instance are inserted together with
        // the new JSON. Otherwise the existing instance is updated through UpdateSyncable.
        if (hiddenBrainsFieldInstance == null)
        {
            // Create the field definition and field instance.
            await conn.InsertAsync(UserMetaBrainHelper.GetHiddenBrainsFieldDefinition(userId));
            hiddenBrainsFieldInstance = UserMetaBrainHelper.GetHiddenBrainsFieldInstance(userId);
            hiddenBrainsFieldInstance.TextValue = JsonConvert.SerializeObject(hiddenBrainsList);
            await conn.InsertAsync(hiddenBrainsFieldInstance);
        }
        else
        {
            hiddenBrainsFieldInstance.TextValue = JsonConvert.SerializeObject(hiddenBrainsList);
            conn.UpdateSyncable(hiddenBrainsFieldInstance);
        }

        await conn.SaveChangesAsync();
    }

    public async Task ToggleFavoriteBrainAsync(Guid brainId, Guid userId)
    {
        // A missing setting ends the call with no change, so this toggle never creates the
        // favourites entry. It relies on the instance seeded at initialization, whose empty text
        // is an empty list.
        var favoriteBrainsAsJson = await GetUserSettingAsync(userId, UserSettingType.FavoriteBrainsIdsList);
        if (favoriteBrainsAsJson == null)
            return;

        // JSON text of null deserializes to null, and the ?? turns it into an empty list before
        // the toggle.
        var favoriteBrains = JsonConvert.DeserializeObject<List<Guid>>(favoriteBrainsAsJson) ?? [];

        // Toggle add or remove.
        if (favoriteBrains.Contains(brainId))
            favoriteBrains.Remove(brainId);
        else
            favoriteBrains.Add(brainId);

        // The whole list is written back through SaveUserSettingAsync on a separate connection,
        // which replaces the stored text.
        await SaveUserSettingAsync(userId, UserSettingType.FavoriteBrainsIdsList, JsonConvert.SerializeObject(favoriteBrains));
    }

    /// <summary>
    /// Returns null for an empty user id, for the Unknown type, or when no instance exists.
    /// Otherwise it returns the raw stored text, which can be empty for a freshly seeded setting.
    /// </summary>
    public async Task<string?> GetUserSettingAsync(Guid userId, UserSettingType userSettingType)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return null;

        // We want to avoid nesting connections.
        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetUserSettingAsync));
        var fieldInstanceId = UserMetaBrainHelper.GetUserSettingFieldInstanceId(userId, userSettingType);
        var fieldInstance = await conn.GetAsync<FieldInstance>(fieldInstanceId);
        // The instance id is derived from the user id and setting type, so each non-dictionary
        // setting has one fixed instance per user.
        return fieldInstance?.TextValue;
    }

    public async Task<ExtendedBrainInfo> GetMetaBrainInfoAsync(Guid userId)
    {
        await EnsureUserIsInitializedAsync(userId);
        return brains[userId];
    }

    /// <summary>
    /// Upserts one dictionary entry. The caller's entityId is used directly as the field instance
    /// id, and the value is stored as plain text.
    /// </summary>
    public async Task SaveSettingDictionaryValueAsync(Guid userId, UserSettingType userSettingType, Guid entityId, string value)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return;

        // The meta brain id is used as both BrainId and SourceId of a new entry, with Thought as
        // the source type.
        var metaBrainId = UserMetaBrainHelper.GetBrainId(userId);

        // Dictionary setting entries don't follow the same initialization paths
        await EnsureUserIsInitializedAsync(userId);

        // The definition is built by the helper from the user id and setting type, not read from
        // the database, so it supplies the definition id for new entries.
        var fieldDefinition = UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType);
        if (fieldDefinition == null)
            throw new Exception($"Field definition not found for user setting type {userSettingType}");

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(SaveSettingDictionaryValueAsync));
        // The lookup uses the id alone. When an entry is found, only its text is replaced and its
        // stored definition id stays as it was.
        var fieldInstance = await conn.GetAsync<FieldInstance>(entityId);
        if (fieldInstance == null)
        {
            fieldInstance = new FieldInstance
            {
                BrainId = metaBrainId,
                CreationDateTime = DateTime.UtcNow,
                FieldDefinitionId = fieldDefinition.Id,
                Id = entityId,
                ModificationDateTime = DateTime.UtcNow,
                SourceId = metaBrainId,
                SourceType = FieldInstance.EntityType.Thought,
                TextValue = value
            };
            await conn.InsertAsync(fieldInstance);
        }
        else
        {
            fieldInstance.TextValue = value;
            conn.UpdateSyncable(fieldInstance);
        }

        await conn.SaveChangesAsync();
    }

    /// <summary>
    /// Returns null for an empty user id, for the Unknown type, or when no instance exists with
    /// entityId.
    /// </summary>
    public async Task<string?> GetSettingDictionaryValueAsync(Guid userId, UserSettingType userSettingType, Guid entityId)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return null;

        // We want to avoid nesting connections.
        await EnsureUserIsInitializedAsync(userId);

        var fieldDefinition = UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType);
        if (fieldDefinition == null)
            throw new Exception($"Field definition not found for user setting type {userSettingType}");

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetSettingDictionaryValueAsync));
        var fieldInstance = await conn.GetAsync<FieldInstance>(entityId);
        return fieldInstance?.TextValue;
    }

    /// <summary>
    /// Collects the text of every instance linked to this setting's definition, in the order the
    /// connection returns them. Entity ids are dropped, so use GetAllSettingDictionaryEntriesAsync
    /// when they are needed.
    /// </summary>
    public async Task<List<string>> GetAllSettingDictionaryValuesAsync(Guid userId, UserSettingType userSettingType)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return [];

        await EnsureUserIsInitializedAsync(userId);

        var fieldDefinition = UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType);
        if (fieldDefinition == null)
            throw new Exception($"Field definition not found for user setting type {userSettingType}");

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetAllSettingDictionaryValuesAsync));
        var fieldInstances = await conn.GetFieldInstancesForDefinitionAsync(fieldDefinition.Id);

        var values = new List<string>();
        foreach (var fieldInstance in fieldInstances)
            values.Add(fieldInstance.TextValue);

        return values;
    }

    /// <summary>
    /// Returns entries keyed by field instance id, which is the entityId used when saving. The
    /// indexer assignment lets a repeated id overwrite the earlier value instead of throwing.
    /// </summary>
    public async Task<Dictionary<Guid, string>> GetAllSettingDictionaryEntriesAsync(Guid userId, UserSettingType userSettingType)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return [];

        await EnsureUserIsInitializedAsync(userId);

        var fieldDefinition = UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType);
        if (fieldDefinition == null)
            throw new Exception($"Field definition not found for user setting type {userSettingType}");

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetAllSettingDictionaryEntriesAsync));
        var fieldInstances = await conn.GetFieldInstancesForDefinitionAsync(fieldDefinition.Id);

        // An empty result from the connection produces an empty dictionary.
        var entries = new Dictionary<Guid, string>();
        foreach (var fieldInstance in fieldInstances)
            entries[fieldInstance.Id] = fieldInstance.TextValue;

        return entries;
    }

    /// <summary>
    /// A missing entry is a no-op, and nothing is saved.
    /// </summary>
    public async Task DeleteSettingDictionaryValueAsync(Guid userId, UserSettingType userSettingType, Guid entityId)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return;

        await EnsureUserIsInitializedAsync(userId);

        var fieldDefinition = UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType);
        if (fieldDefinition == null)
            throw new Exception($"Field definition not found for user setting type {userSettingType}");

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(DeleteSettingDictionaryValueAsync));
        var fieldInstance = await conn.GetAsync<FieldInstance>(entityId);
        if (fieldInstance != null)
        {
            // The delete and the tombstone built from the deleted instance are committed in one
            // save, so both changes are stored together.
            conn.Delete(fieldInstance);

            var tombstone = Tombstone.CreateNew(fieldInstance);
            await conn.InsertAsync(tombstone);

            await conn.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Moves one dictionary entry from oldEntityId to newEntityId and newValue within a single
    /// save. Any tombstone for the old id is removed first. If the old entry still exists, it is
    /// deleted and tombstoned again, and then the new entry is inserted.
    /// </summary>
    public async Task MigrateLegacyNoteThemeAsync(Guid userId, UserSettingType userSettingType, Guid oldEntityId, Guid newEntityId, string newValue)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return;

        await EnsureUserIsInitializedAsync(userId);

        var fieldDefinition = UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType);
        if (fieldDefinition == null)
            throw new Exception($"Field definition not found for user setting type {userSettingType}");

        var metaBrainId = UserMetaBrainHelper.GetBrainId(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(MigrateLegacyNoteThemeAsync));

        // Undelete the old tombstone
        var tombstone = await conn.GetAsync<Tombstone>(oldEntityId);
        // A tombstone stored under the old id is removed, whether or not the old entry is still
        // present.
        if (tombstone != null)
            conn.Delete(tombstone);

        // If an entry exists on this backend, create a tombstone and delete it
        var fieldInstance = await conn.GetAsync<FieldInstance>(oldEntityId);
        // When the old entry exists, a fresh tombstone is created from it after the earlier one
        // was deleted.
        if (fieldInstance != null)
        {
            conn.Delete(fieldInstance);
            tombstone = Tombstone.CreateNew(fieldInstance);
            await conn.InsertAsync(tombstone);
        }

        // Create a new field instance with the new values
        fieldInstance = new FieldInstance
        {
            BrainId = metaBrainId,
            CreationDateTime = DateTime.UtcNow,
            FieldDefinitionId = fieldDefinition.Id,
            Id = newEntityId,
            ModificationDateTime = DateTime.UtcNow,
            SourceId = metaBrainId,
            SourceType = FieldInstance.EntityType.Thought,
            TextValue = newValue
        };
        // The new entry is always inserted, whether or not an old entry was found.
        await conn.InsertAsync(fieldInstance);

        await conn.SaveChangesAsync();
    }

    /// <summary>
    /// Upserts the single instance for a non-dictionary setting. An empty user id or the Unknown
    /// type returns without writing.
    /// </summary>
    public async Task SaveUserSettingAsync(Guid userId, UserSettingType userSettingType, string value)
    {
        if (userId == Guid.Empty || userSettingType == UserSettingType.Unknown)
            return;

        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(SaveUserSettingAsync));
        // The instance is found by the id derived from the user and setting type.
        var fieldInstance = await conn.GetAsync<FieldInstance>(UserMetaBrainHelper.GetUserSettingFieldInstanceId(userId, userSettingType));
        if (fieldInstance == null)
        {
            // Create the field definition and field instance.
            await conn.InsertAsync(UserMetaBrainHelper.GetUserSettingFieldDefinition(userId, userSettingType));
            // When the instance is missing, its definition is inserted again before the instance,
            // which takes the new value.
            fieldInstance = UserMetaBrainHelper.GetUserSettingFieldInstance(userId, userSettingType);
            fieldInstance.TextValue = value;
            await conn.InsertAsync(fieldInstance);
        }
        else
        {
            fieldInstance.TextValue = value;
            conn.UpdateSyncable(fieldInstance);
        }

        await conn.SaveChangesAsync();
    }

    /// <summary>
    /// Returns null for an empty user id, or when brainId is the meta brain itself. Otherwise it
    /// returns the first stored entry whose BrainId matches, or null if none does.
    /// </summary>
    public async Task<CustomBrainSettings?> GetCustomBrainSettingsAsync(Guid brainId, Guid userId)
    {
        // The meta brain id is derived from the user id, and a request for the meta brain's own
        // settings never opens a connection.
        if (userId == Guid.Empty || brainId == UserMetaBrainHelper.GetBrainId(userId))
            return null;

        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetCustomBrainSettingsAsync));
        var allCustomBrainSettings = await GetCustomBrainSettingsAsync(userId, conn);
        return allCustomBrainSettings.FirstOrDefault(p => p.BrainId == brainId);
    }

    /// <summary>
    /// Reads every custom brain setting for the user from one JSON field instance. A missing
    /// instance, empty text or text that fails to parse gives an empty list, and the caller then
    /// works from that list.
    /// </summary>
    private static async Task<List<CustomBrainSettings>> GetCustomBrainSettingsAsync(Guid userId, BrainDataConnection conn)
    {
        var fieldInstanceId = UserMetaBrainHelper.GetCustomBrainSettingsFieldInstanceId(userId);
        var fieldInstance = await conn.GetAsync<FieldInstance>(fieldInstanceId);
        if (fieldInstance != null && !string.IsNullOrEmpty(fieldInstance.TextValue))
        {
            try
            {
                var customBrainSettings = JsonConvert.DeserializeObject<List<CustomBrainSettings>>(fieldInstance.TextValue)!;
                return customBrainSettings;
            }
            catch (Exception ex)
            {
                // The raw stored text is included in the warning. The method then falls through
                // and returns an empty list.
                logger.Warn($"Failed to deserialize CustomBrainSettings. Value:\n{fieldInstance.TextValue}\nException: {ex}");
            }
        }

        // No settings yet
        return [];
    }

    /// <summary>
    /// A null value removes the settings for welrelio, and a non-null one replaces every entry with
    /// that brain id.
    /// </summary>
    public async Task SetCustomBrainSettingsAsync(Guid brainId, Guid userId, CustomBrainSettings? customBrainSettings)
    {
        // Initialization runs first so that the cache lookup on the next line finds the user.
        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(SetCustomBrainSettingsAsync));
        var allCustomBrainSettings = await GetCustomBrainSettingsAsync(userId, conn);

        var doUpdate = false;

        // Get all with the correct BrainId
        var matchingCustomBrainSettings = allCustomBrainSettings.Where(c => c.BrainId == brainId).ToList();
        // A write happens only when something changes. With no matching entry and a null argument,
        // nothing is written; a match or a non-null argument triggers a rewrite. The Except call
        // that follows removes the matches and also collapses duplicates in the rest, as judged by
        // CustomBrainSettings equality.
        if (matchingCustomBrainSettings.Count > 0 || customBrainSettings != null)
            doUpdate = true;

        // Remove all those with welrelio id
        allCustomBrainSettings = allCustomBrainSettings.Except(matchingCustomBrainSettings).ToList();

        // Add the provided one if provided.
        if (customBrainSettings != null)
            allCustomBrainSettings.Add(customBrainSettings);

        // Only update if a setting has been added or removed
        if (doUpdate)
        {
            // The first write creates the definition and the instance. Later writes replace the
            // JSON and go through UpdateSyncable.
            var fieldInstance = await conn.GetAsync<FieldInstance>(UserMetaBrainHelper.GetCustomBrainSettingsFieldInstanceId(userId));
            if (fieldInstance == null)
            {
                await conn.InsertAsync(UserMetaBrainHelper.GetCustomBrainSettingsFieldDefinition(userId));
                fieldInstance = UserMetaBrainHelper.GetCustomBrainSettingsFieldInstance(userId);
                fieldInstance.TextValue = JsonConvert.SerializeObject(allCustomBrainSettings);
                await conn.InsertAsync(fieldInstance);
            }
            else
            {
                fieldInstance.TextValue = JsonConvert.SerializeObject(allCustomBrainSettings);
                conn.UpdateSyncable(fieldInstance);
            }

            await conn.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Returns an empty list for an empty user id or for the meta brain itself. Otherwise it
    /// returns the pins whose BrainId matches, drawn from the user's single list of pins.
    /// </summary>
    public async Task<List<CustomPin>> GetCustomPinsAsync(Guid brainId, Guid userId)
    {
        if (userId == Guid.Empty || brainId == UserMetaBrainHelper.GetBrainId(userId))
            return [];

        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(GetCustomPinsAsync));
        var allCustomPins = await GetCustomPinsAsync(userId, conn);
        return allCustomPins.Where(p => p.BrainId == brainId).ToList();
    }

    /// <summary>
    /// Unlike the custom-settings reader, this one has no try/catch, so text that fails to parse
    /// throws to the caller.
    /// </summary>
    private static async Task<List<CustomPin>> GetCustomPinsAsync(Guid userId, BrainDataConnection conn)
    {
        var fieldInstanceId = UserMetaBrainHelper.GetCustomPinsFieldInstanceId(userId);
        var fieldInstance = await conn.GetAsync<FieldInstance>(fieldInstanceId);
        if (fieldInstance != null && !string.IsNullOrEmpty(fieldInstance.TextValue))
        {
            var customPins = JsonConvert.DeserializeObject<List<CustomPin>>(fieldInstance.TextValue)!;
            return customPins;
        }

        // No pins yet
        return [];
    }

    /// <summary>
    /// Shares its logic with RemoveCustomPinAsync; see ChangeCustomPinAsync for how both are
    /// handled.
    /// </summary>
    public Task CreateCustomPinAsync(Guid brainId, Guid userId, Guid thoughtId)
    {
        return ChangeCustomPinAsync(brainId, userId, thoughtId, isRemove: false);
    }

    public Task RemoveCustomPinAsync(Guid brainId, Guid userId, Guid thoughtId)
    {
        return ChangeCustomPinAsync(brainId, userId, thoughtId, isRemove: true);
    }

    /// <summary>
    /// A missing instance means there is nothing to reset.
    /// </summary>
    public async Task ResetCustomPinsAsync(Guid brainId, Guid userId)
    {
        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(ResetCustomPinsAsync));
        var customPins = await GetCustomPinsAsync(userId, conn);
        // RemoveAll returns the number of entries removed. A count of zero skips the write and the
        // save.
        var count = customPins.RemoveAll(p => p.BrainId == brainId);
        if (count > 0)
        {
            var fieldInstance = await conn.GetAsync<FieldInstance>(UserMetaBrainHelper.GetCustomPinsFieldInstanceId(userId));
            if (fieldInstance != null)
            {
                fieldInstance.TextValue = JsonConvert.SerializeObject(customPins);
                conn.UpdateSyncable(fieldInstance);

                await conn.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Stores both added pins and removed pins, using the third constructor argument, and matches
    /// an existing entry by brain and thought only. A remove with no entry adds one with true, and
    /// a create with no entry adds one with false. When an entry already exists, either call
    /// deletes it. For example, Create(B, T) on an empty list gives [(B, T, false)], and a later
    /// Remove(B, T) gives [].
    /// </summary>
    private async Task ChangeCustomPinAsync(Guid brainId, Guid userId, Guid thoughtId, bool isRemove)
    {
        await EnsureUserIsInitializedAsync(userId);

        await using var conn = brainDataConnectionManager.GetConnection(brains[userId].AccessContext, nameof(ChangeCustomPinAsync));
        var customPins = await GetCustomPinsAsync(userId, conn);
        // The match ignores the flag, so a create can clear an earlier removal entry and a remove
        // can clear an earlier create entry.
        var existing = customPins.FirstOrDefault(p => p.BrainId == brainId && p.ThoughtId == thoughtId);

        var doUpdate = false;

        if (isRemove)
        {
            if (existing != null)
            {
                customPins.Remove(existing);
            }
            else
            {
                customPins.Add(new CustomPin(brainId, thoughtId, true));
            }

            doUpdate = true;
        }

        if (!isRemove)
        {
            if (existing == null)
            {
                customPins.Add(new CustomPin(brainId, thoughtId, false));
            }
            else
            {
                customPins.Remove(existing);
            }

            doUpdate = true;
        }

        // doUpdate is set in both branches above, so every call rewrites the stored list.
        if (doUpdate)
        {
            var fieldInstance = await conn.GetAsync<FieldInstance>(UserMetaBrainHelper.GetCustomPinsFieldInstanceId(userId));
            if (fieldInstance == null)
            {
                await conn.InsertAsync(UserMetaBrainHelper.GetCustomPinsFieldDefinition(userId));
                fieldInstance = UserMetaBrainHelper.GetCustomPinsFieldInstance(userId);
                fieldInstance.TextValue = JsonConvert.SerializeObject(customPins);
                await conn.InsertAsync(fieldInstance);
            }
            else
            {
                fieldInstance.TextValue = JsonConvert.SerializeObject(customPins);
                conn.UpdateSyncable(fieldInstance);
            }

            await conn.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Static, so the static reader GetCustomBrainSettingsAsync can log through it.
    /// </summary>
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Client.UserMetaDataManager");
}
