/*
 * Manages the client's local catalogue of accounts and brains: it loads and dedupes them from the
 * client database, initializes each brain's own database, and checks server reachability. When the
 * client database has no accounts or client brains, RestoreMetaDataAsync() rebuilds them by
 * scanning U/B folders under the brains root through TryGetMetaData and inserting accounts, client
 * brains, brains and access entries in one save. RefreshClientBrainsAsync replaces the in-memory
 * clientBrains list and appends to the sync access-context lists that the read-only properties
 * expose. Brain key collisions found during the scan surface as a BrainKeyConflictException, which
 * is turned into an alert listing suggested folder renames.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.OffscreenStage;
using WelreLio.Sys.Logging;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using WelreLio.SkiaCommon;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Timers;

namespace WelreLio.Client;

public partial class ClientLogic : IClientLogic
{
    /// <summary>
    /// String error codes whose values equal their constant names.
    /// </summary>
    public const string AssignNewGuidError_NotAdmin = "AssignNewGuidError_NotAdmin";
    public const string AssignNewGuidError_CantRenameFolder = "AssignNewGuidError_CantRenameFolder";
    public const string AssignNewGuidError_UnknownError = "AssignNewGuidError_UnknownError";

    /// <summary>
    /// Read once from disk in the constructor and used as the client id for alerts raised here.
    /// </summary>
    public Guid ClientId { get; }

    /// <summary>
    /// Built in the constructor from passwordHashSaltBase plus the loop's output and never changed
    /// afterwards.
    /// </summary>
    private readonly string passwordHashSalt;
    private readonly Lazy<BrainThumbnailGenerator> brainThumbnailGenerator;
    /// <summary>
    /// If resolution fails the factory yields null, and Lazy keeps that null, so every later read
    /// of Value also gets null without retrying.
    /// </summary>
    private readonly Lazy<IFontDownloadStatus> fontDownloadStatus;
    private readonly IBrainDataConnectionManager brainDataConnectionManager;
    private readonly ApplicationFilePathResolver applicationFilePathResolver;
    private readonly IBrainFilePathResolverFactory brainFilePathResolverFactory;
    private readonly NotificationManager notificationManager;
    private readonly IDependencyResolver dependencyResolver;
    private readonly IClientDataConnectionManager clientDataConnectionManager;
    private readonly ICoreBlobStore coreBlobStore;
    private readonly IAllowProProvider allowProProvider;
    private readonly BrainAccessEntryCache brainAccessEntryCache;
    /// <summary>
    /// Null until RefreshAccountsAsync runs, so Accounts also returns null before that.
    /// </summary>
    private List<Account>? accounts;
    /// <summary>
    /// Replaced as a whole by RefreshClientBrainsAsync; BrainExistsAsync and
    /// GetBadBrainDataDirectoriesAsync read only this cached list, not the database.
    /// </summary>
    private List<ClientBrain> clientBrains = new List<ClientBrain>();
    /// <summary>
    /// Filled by RefreshClientBrainsAsync from BrainAutoSync rows; contexts whose lookup throws are
    /// logged and left out.
    /// </summary>
    private readonly List<AccessContext> autoSyncAccessContexts;
    private readonly List<AccessContext> attachmentsFullSyncAccessContexts;
    /// <summary>
    /// Created with one slot, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim connectorDictionarySemaphore = new SemaphoreSlim(1, 1);
    private readonly Dictionary<Guid, LocalBrainLogicConnector> localBrainLogicConnectors = new Dictionary<Guid, LocalBrainLogicConnector>();
    private readonly Dictionary<Guid, ServerLogicConnectorBase> serverLogicConnectors = new Dictionary<Guid, ServerLogicConnectorBase>();
    private readonly EventBus eventBus;
    private readonly ServerAvailabilityChecker serverAvailabilityChecker;
    private readonly CoreSettings _coreSettings;

    /// <summary>
    /// Returns a read-only view of autoSyncAccessContexts. The caller cannot mutate the internal list.
    /// </summary>
    public IReadOnlyCollection<AccessContext> AutoSyncAccessContexts => autoSyncAccessContexts.AsReadOnly();

    /// <summary>
    /// Returns a read-only view of accounts. The caller cannot mutate the internal list.
    /// </summary>
    public IReadOnlyCollection<Account>? Accounts => accounts?.AsReadOnly();

    /// <summary>
    /// Returns a read-only view of clientBrains. The caller cannot mutate the internal list.
    /// </summary>
    public IReadOnlyCollection<ClientBrain> ClientBrains => clientBrains.AsReadOnly();

    public ClientLogic(
        IBrainDataConnectionManager brainDataConnectionManager,
        ApplicationFilePathResolver applicationFilePathResolver,
        IBrainFilePathResolverFactory brainFilePathResolverFactory,
        NotificationManager notificationManager,
        IDependencyResolver dependencyResolver,
        IClientDataConnectionManager clientDataConnectionManager,
        ICoreBlobStore coreBlobStore,
        IAllowProProvider allowProProvider,
        BrainAccessEntryCache brainAccessEntryCache,
        EventBus eventBus,
        CoreFilePathResolver coreFilePathResolver,
        ServerAvailabilityChecker serverAvailabilityChecker,
        CoreSettings coreSettings)
    {

        this.brainDataConnectionManager = brainDataConnectionManager;
        this.applicationFilePathResolver = applicationFilePathResolver;
        this.brainFilePathResolverFactory = brainFilePathResolverFactory;
        this.notificationManager = notificationManager;
        this.dependencyResolver = dependencyResolver;
        this.clientDataConnectionManager = clientDataConnectionManager;
        this.coreBlobStore = coreBlobStore;
        this.allowProProvider = allowProProvider;
        this.brainAccessEntryCache = brainAccessEntryCache;
        this.eventBus = eventBus;
        this.serverAvailabilityChecker = serverAvailabilityChecker;
        this._coreSettings = coreSettings;
        // The client id comes from disk, not from the client database, so it is available before
        // any database is read.
        this.ClientId = coreFilePathResolver.GetClientIdFromDisk();

        // Lazy defers resolving the generator until first use, so constructing this class does not
        // need it to be resolvable.
        this.brainThumbnailGenerator = new Lazy<BrainThumbnailGenerator>(() =>
        {
            return dependencyResolver.Resolve<BrainThumbnailGenerator>();
        });

        this.fontDownloadStatus = new Lazy<IFontDownloadStatus>(() =>
        {
            try
            {
                return dependencyResolver.Resolve<IFontDownloadStatus>();
            }
            catch (Exception)
            {
                return null!;
            }
        });

        this.autoSyncAccessContexts = new List<AccessContext>();
        this.attachmentsFullSyncAccessContexts = new List<AccessContext>();

        // Each pass appends the current counter value and then the character of lastLetter at
        // index count, so lastLetter must be longer than the number of passes or indexing throws.
        StringBuilder sb = new StringBuilder(ClientLogic.passwordHashSaltBase);
        int count = 0;
        string lastLetter = "SALT_PLACEHOLDER";
        for (int total = 69302; total > 42329; total -= 7324)
        {
            sb.Append(total.ToString());
            sb.Append(lastLetter[count]);
            count++;
        }
        passwordHashSalt = sb.ToString();
    }

    private string ResolveBrainsRoot()
    {
        // A user-configured brain data directory, when set, takes precedence over the application
        // default.
        return _coreSettings.UserBrainDataDirectory ?? applicationFilePathResolver.GetBrainDataDirectory();
    }

    public Task<bool> BrainExistsAsync(Guid brainId, Guid userId)
    {
        // Answers from the in-memory clientBrains list, so a brain is reported only after the last
        // RefreshClientBrainsAsync has loaded it.
        return Task.FromResult(ClientBrains.Any(b => b.BrainId == brainId && b.UserId == userId));
    }

    public async Task SaveAttachmentToRevertAsync(
        Guid userId,
        Guid brainId,
        Guid attachmentId)
    {
        // The insert happens only when no row with the new entity's Id exists, so a repeat call
        // that produces the same Id adds nothing.
        await using (var conn = this.clientDataConnectionManager.GetConnection())
        {
            var entity = AttachmentToRevert.Create(userId, brainId, attachmentId);

            if (await conn.GetAsync<AttachmentToRevert>(entity.Id) == null)
            {
                await conn.InsertAsync(entity);
                await conn.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Returns true on the first user folder that holds at least one brain folder, as judged by
    /// USER_DIRECTORY_REGEX and BRAIN_DIRECTORY_REGEX; a missing path or no match gives false.
    /// </summary>
    public static bool ContainsUserBrainFolders(string path)
    {
        if (Directory.Exists(path))
        {
            // some platforms wont allow you to read the contents of Documents
            // before you try creating things there :(
            try
            {
                foreach (string subDirPath in Directory.EnumerateDirectories(path))
                {
                    string subDirName = Path.GetFileName(subDirPath);

                    if (USER_DIRECTORY_REGEX.IsMatch(subDirName))
                    {
                        foreach (string subSubDirPath in Directory.EnumerateDirectories(subDirPath))
                        {
                            string subSubDirName = Path.GetFileName(subSubDirPath);

                            if (BRAIN_DIRECTORY_REGEX.IsMatch(subSubDirName))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Fallback when listing is refused: probes only the fixed names U00 through U09
                // and treats any existing user folder as a hit, even without a brain folder
                // inside.
                for (int i = 0; i < 10; i++)
                {
                    string userDir = Path.Combine(path, $"U{i:D2}");
                    if (Directory.Exists(userDir))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public async Task RefreshAccountsAsync()
    {
        await using (var conn = this.clientDataConnectionManager.GetConnection())
        {
            this.accounts = await conn.GetAllAsync<Account>();
        }

        // IsVerified is set in memory only; nothing is saved back, so a later reload resets it to
        // whatever the database holds.
        foreach (var account in this.accounts)
        {
            account.IsVerified = true;
        }
    }

    public async Task<bool> IsServerAvailableAsync(Guid userId)
    {
        // An empty id or the local user has no own server connector, so the endpoint chosen on the
        // login page (DekuUserManager.SetEndpointAsync), else the default endpoint, is checked instead.
        if (userId == Guid.Empty || userId == Account.LOCAL_USER_ID)
        {
            var endpointId = this.serverAvailabilityChecker.ActiveEndpointId;
            if (endpointId == Guid.Empty)
                endpointId = (await GetDefaultEndpointAsync()).Id;
            return await this.serverAvailabilityChecker.IsServerAvailableAsync(endpointId);
        }
        else
        {
            // Any other user is checked through that user's own server connector.
            var connector = await GetServerLogicConnectorAsync(userId);
            return await connector.IsServerAvailableAsync();
        }
    }

    public async Task<bool> RestoreMetaDataAsync()
    {
        await using (var conn = this.clientDataConnectionManager.GetConnection())
        {
            // Restoring runs only when the client database has neither accounts nor client brains;
            // otherwise the method returns true without touching disk.
            if (!await conn.AnyAccountsOrClientBrainsAsync())
            {
                logger.Info(LogMessage.Create("Attempting to restore meta data."), 317);
                try
                {
                    await this.RestoreMetaDataAsync(conn);
                }
                catch (BrainKeyConflictException ex)
                {
                    StringBuilder detailsSB = new StringBuilder();

                    string rootBrainsDir = this.ResolveBrainsRoot();

                    int lastAssignedBrainKeyIndex = 0;
                    string conflictsText = Localization.GetText( "Error.BrainKeyConflicts", 1);
                    // Each conflicting user/brain pair takes the next unused key in order. For
                    // example, conflict (1, 3) with available key 4 produces a line renaming
                    // U01\B03 to U01\B04 under the brains root. TryGetMetaData generates one
                    // available key per conflict, so the index stays in range.
                    foreach (Tuple<int, int> conflictedKeyPair in ex.ConflictedKeyPairs)
                    {
                        int availableBrainKey = ex.AvailableBrainKeys[lastAssignedBrainKeyIndex];
                        lastAssignedBrainKeyIndex++;

                        string conflictedKeyPairOuterDir = Path.Combine(rootBrainsDir, $"U{conflictedKeyPair.Item1:D2}");

                        string from = Path.Combine(conflictedKeyPairOuterDir, $"B{conflictedKeyPair.Item2:D2}");
                        string to = Path.Combine(conflictedKeyPairOuterDir, $"B{availableBrainKey:D2}");

                        detailsSB.Append($"{from} {conflictsText} {to}\n");
                    }

                    logger.Error(LogMessage.Create($"BrainKeyConflictException. {detailsSB}"), 336);

                    await notificationManager.RaiseAlertAsync(
                        ClientId,
                        Localization.GetText( "Error.ErrorTitle"),
                        Localization.GetText( "Error.BrainKeyConflicts", detailsSB.ToString()));
                    // A conflict aborts the whole restore; nothing was saved, because the single
                    // SaveChangesAsync happens only at the end of the private restore.
                    return false;
                }
                catch (Exception e)
                {
                    logger.Error(LogMessage.Create($"An exception was caught while trying to restore meta data. {e.ToString()}"), 344);
                    await notificationManager.RaiseAlertAsync(
                        ClientId,
                        Localization.GetText( "Error.ErrorTitle"),
                        Localization.GetText( "Error.ErrorTryingToRestoreMetaData", e.Message));
                    // Any other failure is also reported to the user as an alert and reported as
                    // false rather than rethrown.
                    return false;
                }
            }
        }
        return true;
    }

    public async Task RefreshClientBrainsAsync()
    {
        // validate bad data and refresh in-memory properties
        List<BrainAutoSync> brainAutoSyncs;
        List<BrainAttachmentsFullSync> attachmentsFullSyncs;

        await using (var conn = this.clientDataConnectionManager.GetConnection())
        {
            // Accounts are reloaded on their own connection before brains, so the account list is
            // current when metadata is written below.
            await this.RefreshAccountsAsync();
            // Duplicate client brain rows are deleted from the database here, before the list is
            // cached.
            this.clientBrains = await this.GetValidClientBrainsAsync(conn);
            brainAutoSyncs = await conn.GetAllAsync<BrainAutoSync>();
            attachmentsFullSyncs = await conn.GetAllAsync<BrainAttachmentsFullSync>();
        }

        // Metadata is written after the connection block closes and before the brain databases are
        // initialized.
        await this.WriteMetaDataAsync();

        foreach (var clientBrain in this.clientBrains)
        {
            try
            {
                var accessContext = await GetAccessContextAsync(clientBrain.UserId, clientBrain.BrainId, false);
                var dbState = await this.brainDataConnectionManager.GetBrainDatabaseStateAsync(accessContext);

                // Only a brain database that is empty or has pending planned migrations is
                // initialized; any other state is logged and left as is.
                if (dbState == BrainDatabaseState.PlannedMigrationsToApply
                    || dbState == BrainDatabaseState.Empty)
                {
                    await using (var conn = this.brainDataConnectionManager.GetConnection(accessContext, nameof(RefreshClientBrainsAsync)))
                    {
                        await conn.InitializeAsync();
                    }
                }
                else
                {
                    logger.Warn(LogMessage.Create($"Cannot initialize brain {clientBrain.BrainId} for user {clientBrain.UserId}. Database state: {dbState}. Brain status: {clientBrain.BrainStatus}."), 390);
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Failed to initialize brain {clientBrain.BrainId} for user {clientBrain.UserId}. Brain status: {clientBrain.BrainStatus}. Exception: {e.ToString()}"), 395);
            }
        }

        foreach (var brainAutoSync in brainAutoSyncs)
        {
            try
            {
                var accessContext = await GetAccessContextAsync(brainAutoSync.UserId, brainAutoSync.BrainId, false);
                // Contexts are appended to the existing list, which is not cleared here.
                this.autoSyncAccessContexts.Add(accessContext);
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create("Failed to get accessContext for brainAutoSync due to exception: {0}", e), 404);
            }
        }

        foreach (var attachmentsFullSync in attachmentsFullSyncs)
        {
            try
            {
                var accessContext = await GetAccessContextAsync(attachmentsFullSync.UserId, attachmentsFullSync.BrainId, false);
                this.attachmentsFullSyncAccessContexts.Add(accessContext);
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create("Failed to get accessContext for attachmentsFullSync due to exception: {0}", e), 413);
            }
        }
    }

    /// <summary>
    /// Reports the directory of each cached brain whose database state is
    /// InconsistantMigrationHistory or Empty; lookup failures are logged and skipped.
    /// </summary>
    public async Task<List<string>> GetBadBrainDataDirectoriesAsync()
    {
        List<string> badBrainDataDirectories = new List<string>();

        foreach (var clientBrain in this.clientBrains)
        {
            try
            {
                AccessContext accessContext = await GetAccessContextAsync(clientBrain.UserId, clientBrain.BrainId, false);
                BrainDatabaseState dbState = await this.brainDataConnectionManager.GetBrainDatabaseStateAsync(accessContext);

                // Empty counts as bad here even though RefreshClientBrainsAsync initializes Empty
                // databases, so the result depends on whether a refresh ran first.
                if (dbState == BrainDatabaseState.InconsistantMigrationHistory
                    || dbState == BrainDatabaseState.Empty
                    )
                {
                    // if there is a problem with the migration history, omit it from the list of
                    // brains so that the server doesnt get a 404 when attempting to initialize the DB
                    badBrainDataDirectories.Add(brainFilePathResolverFactory.ResolveBrainDirectory(accessContext));
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Failed to validate brain data for brain {clientBrain.BrainId} and user {clientBrain.UserId}. Exception: {e.ToString()}"), 438);
            }
        }

        return badBrainDataDirectories;
    }

    /// <summary>
    /// Returns one ClientBrain per brain and user, deleting the duplicates.
    /// </summary>
    /// <param name="conn">local database connection</param>
    /// <returns>list of unique clientBrains</returns>
    private async Task<List<ClientBrain>> GetValidClientBrainsAsync(WelreLio.Client.Data.ClientDataConnection conn)
    {
        // results keeps one row per brain and user pair; invalidClientBrains collects the surplus
        // rows to delete.
        List<ClientBrain> results = new List<ClientBrain>();
        HashSet<ClientBrain> invalidClientBrains = new HashSet<ClientBrain>();

        // Rows are grouped by welrelio id and user id pair. The same brain under two users stays as
        // two separate entries.
        foreach (var group in (await conn.GetAllAsync<ClientBrain>()).GroupBy(b => b.BrainId.ToString() + "," + b.UserId.ToString()))
        {
            if (group.Count() == 1)
            {
                results.Add(group.Single());
                continue;
            }

            // The row with the lowest BrainKeyInt wins. For example, three rows for one pair with
            // keys 2, 5 and 7 keep key 2 and delete the rows with 5 and 7. On a tie, OrderBy is
            // stable, so the first row in query order wins.
            var validClientBrain = group.OrderBy(b => b.BrainKeyInt).First();
            results.Add(validClientBrain);

            foreach (var invalidClientBrain in group.Where(b => b.Id != validClientBrain.Id))
            {
                invalidClientBrains.Add(invalidClientBrain);
            }
        }

        if (invalidClientBrains.Count > 0)
        {
            // keep the ones with the least brainKeyInt and delete the others
            foreach (var invalidClientBrain in invalidClientBrains)
            {
                // Deletes are only staged on the connection; SaveChangesAsync below commits them.
                conn.Delete(invalidClientBrain);
            }

            await conn.SaveChangesAsync();
        }

        return results;
    }

    /// <summary>
    /// Reads the Brain row with the given id and may return null, since the result is not checked
    /// before it is returned.
    /// </summary>
    private async Task<Brain> GetClientBrainAsync(Data.ClientDataConnection conn, Guid brainId, Guid? userId = null, bool createIfMissing = false)
    {
        Brain? brain = await conn.GetAsync<Brain>(brainId);
        if (createIfMissing)
        {
            if (userId == null)
            {
                // A user id is required whenever createIfMissing is set, even if welrelio already
                // exists.
                throw new ArgumentNullException("userId");
            }

            // Only a missing user meta brain is created on demand, through SetBrainStateAsync; any
            // other missing brain still comes back null.
            if (brain == null && UserMetaBrainHelper.IsUserMetaBrainId(brainId, (Guid)userId))
            {
                // check if metabrain, if it is lazy create it for the user.
                await this.SetBrainStateAsync(brainId, userId.Value, BrainState.Available);
                // Reads again on the same connection to pick up the row that SetBrainStateAsync
                // created.
                brain = await conn.GetAsync<Brain>(brainId);

                // if still null, it's a problem
                if (brain == null)
                {
                    throw new Exception("Failed to create Brain for metabrain");
                }
            }
        }

        return brain!;
    }

    /// <summary>
    /// Returns false only when the path does not exist; otherwise it returns true with both lists
    /// filled or throws BrainKeyConflictException after the full scan.
    /// </summary>
    public bool TryGetMetaData(string path, [MaybeNullWhen(false)] out List<UserMetaData> userData, [MaybeNullWhen(false)] out List<BrainMetaData> brainData)
    {
        userData = new List<UserMetaData>();
        brainData = new List<BrainMetaData>();

        if (!Directory.Exists(path))
        {
            return false;
        }

        // we have to monitor the incoming BrainKeyInts to prevent any collisions with existing clientBrains (and eachother)
        // taking D:\Documents\WelreLio as an example, the user folders U00 and U01 are scanned along with welrelio folders within.
        // any conflicting BrainKeyInts are collected and held until the end where it raises an error so that
        // they can be addressed somehow (renamed or ignored)
        HashSet<int> existingBrainKeyInts = new HashSet<int>();
        // Each tuple is (user key, brain key) for a brain folder whose key was already seen under
        // any user.
        List<Tuple<int, int>> brainKeyConflicts = new List<Tuple<int, int>>();

        var dirInfo = new DirectoryInfo(path);
        foreach (DirectoryInfo userDir in dirInfo.GetDirectories())
        {
            string userMetaDataFilePath = Path.Combine(userDir.FullName, UserMetaData.FILE_NAME);

            Match userMatch = USER_DIRECTORY_REGEX.Match(userDir.Name);

            if (!userMatch.Success)
            {
                // up to the caller if it wants to alert about unexpected folders
                // unrecognized directories are otherwise ignored
                continue;
            }

            // Relies on the named group Digits in the user folder regex; the parsed number is the
            // folder's user key.
            int inferredUserKey = int.Parse(userMatch.Groups["Digits"].Value);

            // A non-local user folder without a metadata file yields a placeholder entry with only
            // the user key set, and its brain folders are not scanned.
            if (!File.Exists(userMetaDataFilePath) && inferredUserKey != 0)
            {
                logger.Warn(LogMessage.Create($"File does not exist at {userMetaDataFilePath}"), 528);

                var inferredData = new UserMetaData();
                inferredData.SetInferredUserKey(inferredUserKey);

                userData.Add(inferredData);
                continue;
            }

            Guid userId;

            // Key 0 maps to the local user, whose metadata file is not read and who is not added
            // to userData, so the restore inserts no account for it.
            if (inferredUserKey == 0)
            {
                // local user id is a static constant
                userId = Account.LOCAL_USER_ID;
            }
            else
            {
                bool userMetaDataUnpackComplete = false;

                if (!DataPacker.TryUnpack(File.ReadAllText(userMetaDataFilePath), out UserMetaData? unpackedUserMetaData))
                {
                    logger.Warn(LogMessage.Create($"Failed to unpack {userMetaDataFilePath}"), 545);
                    unpackedUserMetaData = new UserMetaData();
                    // After a failed unpack an empty user entry is still added, but that user's
                    // brain folders are skipped by the continue below.
                    userMetaDataUnpackComplete = true;
                }

                userId = unpackedUserMetaData.UserId;

                unpackedUserMetaData.SetInferredUserKey(inferredUserKey);
                userData.Add(unpackedUserMetaData);

                if (userMetaDataUnpackComplete)
                {
                    continue;
                }
            }

            DirectoryInfo[] brainDirectories = userDir.GetDirectories();
            foreach (DirectoryInfo brainDir in brainDirectories)
            {
                Match brainMatch = BRAIN_DIRECTORY_REGEX.Match(brainDir.Name);

                if (!brainMatch.Success)
                {
                    // up to the caller if it wants to alert about unexpected folders
                    // unrecognized directories are otherwise ignored
                    continue;
                }

                BrainMetaData unpackedBrainMetaData;
                string brainMetaDataFilePath = Path.Combine(brainDir.FullName, BrainMetaData.FILE_NAME);

                if (!File.Exists(brainMetaDataFilePath))
                {
                    logger.Warn(LogMessage.Create($"File does not exist at {brainMetaDataFilePath}"), 571);
                    unpackedBrainMetaData = new BrainMetaData();
                }
                else if (!DataPacker.TryUnpack(File.ReadAllText(brainMetaDataFilePath), out unpackedBrainMetaData))
                {
                    logger.Warn(LogMessage.Create($"Failed to unpack {brainMetaDataFilePath}"), 574);
                    unpackedBrainMetaData = new BrainMetaData();
                }
                // Relies on the brain folder regex's named group Digits; this number becomes the
                // client brain's BrainKeyInt on restore.
                int inferredBrainKey = int.Parse(brainMatch.Groups["Digits"].Value);
                unpackedBrainMetaData.SetInferredBrainKey(inferredBrainKey);

                // check for key conflicts.
                // let userData and brainData and the directories stay intact here,
                // and delegate the physical resolution to the caller later
                if (existingBrainKeyInts.Contains(inferredBrainKey))
                {
                    brainKeyConflicts.Add(new Tuple<int, int>(inferredUserKey, inferredBrainKey));
                }
                else
                {
                    existingBrainKeyInts.Add(inferredBrainKey);
                }

                // welrelio metadata might have the wrong userId in case the user folder has been renamed or moved, so reapply the global one
                unpackedBrainMetaData.SetUserId(userId);

                if (unpackedBrainMetaData.BrainId == Guid.Empty)
                {
                    logger.Warn(LogMessage.Create($"Skipping empty brain id at {brainMetaDataFilePath}"), 591);
                    continue;
                }

                brainData.Add(unpackedBrainMetaData);
            }
        }

        // One free key is found per conflict, searching upward from 1 and skipping keys already
        // used or just handed out. For example, with keys {1, 2, 3} taken and two conflicts, the
        // available keys are 4 and 5.
        if (brainKeyConflicts.Count != 0)
        {
            // generate certain brainKeys the user didnt use yet
            List<int> availableBrainKeys = new List<int>(); ;
            for (int i = 0; i < brainKeyConflicts.Count; i++)
            {
                int nextIndex = 1; // start at 1 to avoid collision with metabrains
                while (true)
                {
                    if (!existingBrainKeyInts.Contains(nextIndex))
                    {
                        availableBrainKeys.Add(nextIndex);
                        existingBrainKeyInts.Add(nextIndex);
                        break;
                    }

                    nextIndex++;
                }
            }

            throw new BrainKeyConflictException(brainKeyConflicts, availableBrainKeys);
        }

        return true;
    }

    /// <summary>
    /// Restores accounts, client brains, brains and brain access entries
    /// from the metadata files in the brains directory.
    /// </summary>
    /// <param name="conn"></param>
    /// <returns></returns>
    private async Task RestoreMetaDataAsync(ClientDataConnection conn)
    {
        // A missing brains root means there is nothing to restore, and the database is left
        // untouched.
        if (!this.TryGetMetaData(this.ResolveBrainsRoot(), out var userData, out var brainData))
        {
            logger.Info(LogMessage.Create($"No meta data found at {this.ResolveBrainsRoot()}."), 622);
            return;
        }

        logger.Info(LogMessage.Create($"Meta data found at {this.ResolveBrainsRoot()}. userData: {userData.Count} brainData: {brainData.Count}"), 626);

        int accountsInserted = 0;
        int clientBrainsInserted = 0;
        int brainsInserted = 0;
        int brainAccessEntriesInserted = 0;

        // restore meta data
        foreach (var user in userData)
        {
            // Accounts are inserted only for user ids not already present, with the default cloud
            // endpoint and the folder's user key as AccountKeyInt.
            var account = await conn.GetAccountAsync(user.UserId);
            if (account == null)
            {
                account = new Account();
                account.Id = Guid.NewGuid();
                account.EndpointId = Endpoint.ENDPOINT_DEAULT_CLOUD;
                account.UserId = user.UserId;
                account.Username = user.Username;
                account.EmailAddress = user.EmailAddress;
                account.FirstName = user.FirstName;
                account.LastName = user.LastName;
                account.AccountKeyInt = user.InferredUserKey;
                await conn.InsertAsync(account);
                accountsInserted++;
                logger.Info(LogMessage.Create($"Inserted Account {account.UserId} ({account.AccountKeyInt}). - email: {account.EmailAddress}"), 653);
            }
        }

        // ClientBrainAccessEntry will have to be reattached client-side only
        // and for clarity sake, I'm storing the links brain,accessor here
        List<ClientBrainAccessEntry> brainAccessEntries = new List<ClientBrainAccessEntry>();

        foreach (var brain in brainData)
        {
            // Every scanned brain gets a fresh ClientBrain row marked Local, with no existence
            // check; the caller runs this only when the database has no client brains.
            ClientBrain clientBrain = new ClientBrain();
            clientBrain.Id = Guid.NewGuid();
            clientBrain.BrainId = brain.BrainId;
            clientBrain.UserId = brain.UserId;
            clientBrain.BrainKeyInt = brain.InferredBrainKey;
            clientBrain.BrainStatus = BrainStatus.Local;
            await conn.InsertAsync(clientBrain);
            clientBrainsInserted++;
            logger.Info(LogMessage.Create($"Inserted ClientBrain {clientBrain.BrainId} ({clientBrain.BrainKeyInt}). user: {clientBrain.UserId}"), 673);

            foreach (var pair in brain.BrainAccess)
            {
                // brainAccess entries are stored in metadata per clientBrain, but once a person logs in it'll be stored server-side in the sqlite database
                // a ClientBrainAccessEntry is generated on login for each clientBrain
                ClientBrainAccessEntry? entry = brainAccessEntries.SingleOrDefault(e => e.AccessorId == pair.Key && e.BrainId == brain.BrainId);
                if (entry == null)
                {
                    entry = new ClientBrainAccessEntry();
                    entry.Id = Guid.NewGuid();
                    entry.AccessorId = pair.Key;
                    entry.BrainId = brain.BrainId;
                    entry.AccessType = (AccessType)pair.Value;
                    brainAccessEntries.Add(entry);
                }
                else
                {
                    entry.AccessType = (AccessType)pair.Value;
                }
            }

            // The Brain row is keyed by brain id alone, so one brain shared by two user folders
            // must produce only one row.
            var clientBrainInConn = await GetClientBrainAsync(conn, brain.BrainId);
            if (clientBrainInConn == null)
            {
                // GetAdded looks among rows staged on this connection but not yet saved, which
                // catches a Brain inserted earlier in this same loop.
                var addedEntity = conn.GetAdded<Brain>(brain.BrainId);
                if (addedEntity == null)
                {
                    addedEntity = new Brain();
                    addedEntity.Id = brain.BrainId;
                    addedEntity.BrainState = BrainState.Available;
                    await conn.InsertAsync(addedEntity);
                    brainsInserted++;
                    logger.Info(LogMessage.Create($"Inserted Brain {addedEntity.Id}"), 713);
                }
            }
        }

        var brainAccessors = new Dictionary<Guid, Dictionary<Guid, AccessType>>();
        foreach (var brainAccessEntry in brainAccessEntries)
        {
            if (!brainAccessors.ContainsKey(brainAccessEntry.BrainId))
            {
                brainAccessors.Add(brainAccessEntry.BrainId, new Dictionary<Guid, AccessType>());
            }

            // Dictionary.Add would throw on a repeated accessor, but the merge above keeps
            // accessor and brain pairs unique.
            brainAccessors[brainAccessEntry.BrainId].Add(brainAccessEntry.AccessorId, brainAccessEntry.AccessType);

            brainAccessEntriesInserted++;
            logger.Info(LogMessage.Create($"Inserting ClientBrainAccessEntry. brain: {brainAccessEntry.BrainId} accessor: {brainAccessEntry.AccessorId}"), 725);
        }

        foreach (var brainId in brainAccessors.Keys)
        {
            // Access entries are replaced per brain, so each brain ends up with exactly the
            // accessors gathered from metadata.
            await conn.ReplaceBrainAccessEntriesAsync(brainId, brainAccessors[brainId]);
        }

        // All inserts and replacements so far are committed together in this one save.
        await conn.SaveChangesAsync();

        logger.Info(LogMessage.Create($"Meta data restore complete. accountsInserted: {accountsInserted} clientBrainsInserted: {clientBrainsInserted} brainsInserted: {brainsInserted} brainAccessEntriesInsertedOrReplaced: {brainAccessEntriesInserted}"), 734);
    }
}
