/*
 * Manages the client's stored accounts, server endpoints and per-brain settings, and maps user and
 * brain GUIDs to the short keys used as directory names on disk. Account data from a login or
 * account-info response is inserted or updated in the client database. The in-memory account list
 * is then refreshed, and metadata files are rewritten into each brain and account folder. Key
 * lookups read the cached `accounts` and `clientBrains` lists, so these must be loaded before use.
 * Each database operation opens its own connection and commits with SaveChangesAsync. Offline
 * sign-in compares a salted SHA-256 hex digest of the typed password with the one stored at the
 * last online login.
 */
using Microsoft.Data.Sqlite;
using WelreLio.Sys.Logging;
using System.Security.Cryptography;
using System.Text;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;

namespace WelreLio.Client;

public partial class ClientLogic: IClientLogic
{
    /// <summary>
    /// Rewrites metadata files from the database in two passes: one BrainMetaData file per client
    /// brain with its access entries, then one UserMetaData file per account. A failure for one
    /// brain or account is logged and the loop moves on to the next.
    /// </summary>
    public async Task WriteMetaDataAsync()
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        var clientBrains = await conn.GetAllAsync<ClientBrain>();

        //write meta data for each brain
        foreach(var clientBrain in clientBrains)
        {
            try
            {
                string accountKey;
                // GetAccountKey throws when the user is not in the cached account list or the list
                // is not loaded; such brains are skipped without a log entry.
                try
                {
                    accountKey = this.GetAccountKey(clientBrain.UserId);
                }
                catch
                {
                    continue;
                }
                // GetBrainKeyAsync throws when no key can be found; that exception reaches the
                // outer catch and is logged.
                var brainKey = await this.GetBrainKeyAsync(clientBrain.UserId, clientBrain.BrainId);
                var accessContext = new AccessContext(clientBrain.UserId, accountKey, clientBrain.BrainId, brainKey, AccessType.NoValue, true);

                // User meta brains get no BrainMetaData file.
                if(accessContext.IsUserMetaBrain)
                    continue;

                var brainDir = this.brainFilePathResolverFactory.ResolveBrainDirectory(accessContext);
                var metaFilePath = Path.Combine(brainDir, BrainMetaData.FILE_NAME);
                var brainMetaData = new BrainMetaData 
                { 
                    BrainId = clientBrain.BrainId,
                };
                var brainAccessEntries = await this.brainAccessEntryCache.GetBrainAccessEntriesForBrainAsync(clientBrain.BrainId);
                foreach(var entry in brainAccessEntries)
                {
                    // Keyed by accessor id, so a later entry for the same accessor overwrites an
                    // earlier one; the access type is stored as its integer value.
                    brainMetaData.BrainAccess[entry.AccessorId] = (int)entry.AccessType;
                }
                // The brain file is written only if the brain folder already exists, because this
                // pass never creates it. The account pass below does create its folder.
                if (Directory.Exists(Path.GetDirectoryName(metaFilePath)!))
                {
                    await File.WriteAllTextAsync(metaFilePath, DataPacker.Pack(brainMetaData));
                }
            }
            catch(Exception ex)
            {
                logger.Error(LogMessage.Create($"An exception was caught while trying to write meta data for clientBrain {clientBrain.BrainId}. {ex}"));
            }
        }

        //write user meta data for each account
        var accounts = await conn.GetAllAsync<Account>();
        foreach (var account in accounts)
        {
            try
            {
                var brainsRootPath = this.ResolveBrainsRoot();
                // The account folder is brainsRoot/accountKey, the same folder RemoveAccountAsync
                // deletes recursively.
                var userMetaDataAccountDir = Path.Combine(brainsRootPath, account.AccountKey);
                var metaFilePath = Path.Combine(userMetaDataAccountDir, UserMetaData.FILE_NAME);
                var userMetaData = new UserMetaData
                {
                    UserId = account.UserId,
                    Username = account.Username,
                    EmailAddress = account.EmailAddress,
                    FirstName = account.FirstName,
                    LastName = account.LastName,
                };
                Directory.CreateDirectory(Path.GetDirectoryName(metaFilePath)!);
                await File.WriteAllTextAsync(metaFilePath, DataPacker.Pack(userMetaData));
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"An exception was caught while trying to write meta data for account {account.UserId}. {ex}"));
            }
        }
    }

    /// <summary>
    /// Makes sure the default cloud endpoint row exists, and moves it from the old production URL
    /// to the current one. The count is taken before any insert, so a fresh database returns 0 even
    /// though one endpoint is added.
    /// </summary>
    public async Task<int> VerifyEndpointsAsync()
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        var endpointCount = await conn.CountAsync<Endpoint>();
            
        var defaultCloudEndpoint = await conn.GetAsync<Endpoint>(Endpoint.ENDPOINT_DEAULT_CLOUD);

        if (defaultCloudEndpoint is null)
        {
            var endpoint = new Endpoint
            {
                Name = "WelreLio Cloud",
                Id = Endpoint.ENDPOINT_DEAULT_CLOUD,
                Value = Endpoint.PRODUCTION_URL
            };

            await conn.InsertAsync(endpoint);
        }
        else
        {
            //The production url changed.
            //Reset the value if it hasn't been changed.
            if (defaultCloudEndpoint.Value == Endpoint.OLD_PRODUCTION_URL)
            {
                // A value the user has edited does not equal OLD_PRODUCTION_URL and is left alone.
                defaultCloudEndpoint.Value = Endpoint.PRODUCTION_URL;
                conn.Update(defaultCloudEndpoint);
            }
        }

        // One save commits either the insert or the URL update; when neither happened, nothing is
        // pending.
        await conn.SaveChangesAsync();

        return endpointCount;
    }

    /// <summary>
    /// The discovered endpoint lives only in memory and is never written to the database. It is
    /// appended after the stored endpoints.
    /// </summary>
    public async Task<List<Endpoint>> GetEndpointsAsync()
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        var endpoints = await conn.GetAllAsync<Endpoint>();
        if(Endpoint.DiscoveredEndpoint is not null)
            endpoints.Add(Endpoint.DiscoveredEndpoint);
        return endpoints;
    }

    /// <summary>
    /// Order of choice: the discovered endpoint, then the default cloud endpoint by id, then the
    /// first stored endpoint, otherwise null.
    /// </summary>
    public async Task<Endpoint?> GetDefaultEndpointAsync()
    {
        if(Endpoint.DiscoveredEndpoint is not null)
            return Endpoint.DiscoveredEndpoint;

        var endpoints = await this.GetEndpointsAsync();
        var defaultCloudEndpoint = endpoints.FirstOrDefault(e => e.Id == Endpoint.ENDPOINT_DEAULT_CLOUD);
        if(defaultCloudEndpoint is not null)
            return defaultCloudEndpoint;

        if(endpoints.Count > 0)
            return endpoints[0];

        return null;
    }

    public bool TryGetUserId(string accountKey, out Guid userId)
    {
        // "U00" is the fixed key of the local user and maps to LOCAL_USER_ID without reading the
        // account list, which is the reverse of GetAccountKey.
        if (accountKey == "U00")
        {
            userId = Account.LOCAL_USER_ID;
        }
        else
        {
            // Requires `accounts` to be loaded; SingleOrDefault throws if two accounts share the
            // key.
            var account = this.accounts!.SingleOrDefault(a => a.AccountKey == accountKey);
            if (account is null)
            {
                userId = Guid.Empty;
                return false;
            }
            userId = account.UserId;
        }
        return true;
    }
    
    public bool TryGetBrainId(Guid userId, string brainKey, out Guid brainId)
    {
        // Both the key and the owning user must match, so the same brain key under another user is
        // not found.
        var entry = this.clientBrains!.SingleOrDefault(b => b.BrainKey == brainKey && b.UserId == userId);
        if(entry is null)
        {
            brainId = Guid.Empty;
            return false;
        }
        brainId = entry.BrainId;
        return true;
    }

    /// <summary>
    /// Reverse of TryGetUserId. An unloaded list throws InvalidOperationException, and an unknown
    /// user throws a plain Exception.
    /// </summary>
    public string GetAccountKey(Guid userId)
    {
        if(userId == Account.LOCAL_USER_ID)
            return "U00";
        if(this.accounts == null)
            throw new InvalidOperationException($"Accounts have not been initialized. Call RefreshAccountsAsync() before accessing account for user {userId}");
        var account = this.accounts.SingleOrDefault(a => a.UserId == userId);
        if (account == null)
        {
            throw new Exception("No account found for " + userId);
        }
        return account.AccountKey;
    }

    /// <summary>
    /// Turns the empty-string result of TryGetBrainKeyAsync into an exception.
    /// </summary>
    public async Task<string> GetBrainKeyAsync(Guid userId, Guid brainId)
    {
        var brainKey = await this.TryGetBrainKeyAsync(userId, brainId);
        if(!String.IsNullOrEmpty(brainKey))
            return brainKey;
        throw new Exception($"Failed to find key for Brain {brainId} and User {userId}");
    }
    
    public async Task<string> TryGetBrainKeyAsync(Guid userId, Guid brainId)
    {
        // First looks for the brain under this user, then for the same brain under the local user.
        // For example, a brain stored only for LOCAL_USER_ID still resolves when another user id
        // is passed.
        var cachedBrainKey = this.clientBrains!.SingleOrDefault(b => b.BrainId == brainId && b.UserId == userId) ??
                                this.clientBrains!.SingleOrDefault(b => b.BrainId == brainId && b.UserId == Account.LOCAL_USER_ID);
        if (cachedBrainKey is not null)
            return cachedBrainKey.BrainKey;

        // On a miss, `clientBrains` is reloaded from the database once and the same two-step
        // lookup is repeated. The connection is disposed before the second query because it is
        // only needed for the reload.
        await using (var conn = this.clientDataConnectionManager.GetConnection())
        {
            this.clientBrains = await this.GetValidClientBrainsAsync(conn);
        }

        cachedBrainKey = this.clientBrains!.SingleOrDefault(b => b.BrainId == brainId && b.UserId == userId) ??
                            this.clientBrains!.SingleOrDefault(b => b.BrainId == brainId && b.UserId == Account.LOCAL_USER_ID);
        if (cachedBrainKey is not null)
            return cachedBrainKey.BrainKey;

        // Returns an empty string rather than null when the brain is still not found.
        return "";
    }

    /**
     * Only the immutable properties of the AccessControl are valid
     */
    public async Task<AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool isRemote = false, AccessType? accessType = null)
    {
        // User meta brains get a dedicated context built from the account key, with no brain-key
        // or access-entry lookup.
        if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
        {
            return UserMetaBrainHelper.GetAccessContext(userId, this.GetAccountKey(userId));
        }

        string brainKey;
        if (isRemote)
        {
            // if welrelio is remote(SRB), welrelio key doesn't matter
            brainKey = brainId.ToString();
        }
        else
        {
            brainKey = await GetBrainKeyAsync(userId, brainId);
        }

        var groupIds = new List<Guid>();

        // When the caller supplies an access type, no access entries are read and `groupIds` stays
        // empty.
        if (accessType is null)
        {
            var entries = await this.brainAccessEntryCache.GetBrainAccessEntriesForBrainAsync(brainId);

            if (userId != Account.LOCAL_USER_ID)
            {
                // The local user and users missing from the cached list contribute no group ids.
                var account = this.accounts!.SingleOrDefault(a => a.UserId == userId);
                if (account is not null)
                    groupIds = account.GroupIds;
            }

            // GetBest picks from the brain's entries using the user id and the user's groups. If
            // no entry applies, the access type becomes NoValue.
            var entry = CoreBrainAccessEntry.GetBest(entries, userId, groupIds);

            accessType = entry?.AccessType ?? AccessType.NoValue;
        }
        return this.CreateAccessContext(userId, brainId, brainKey, accessType.Value, groupIds);
    }

    public AccessContext CreateAccessContext(Guid userId, Guid brainId, string brainKey, AccessType accessType, List<Guid> groupIds)
    {
        // this.GetAccountKey(userId) could throw an exception if this.accounts doesn't contain 
        // the specified user so we make sure to create brain file paths only for valid users.

        bool allowPro;
        // Example: a Preview request with Guid.Empty as user gives allowPro true, while a Template
        // or NoValue request for any user gives false.
        if (accessType == AccessType.Preview && userId == Guid.Empty)
        {
            // a new user that is on clipboard-import page (in a preview mode)
            // doesn't have an account yet; however because we are still pro we allow Pro
            allowPro = true;
        }
        else if (accessType == AccessType.Template || accessType == AccessType.NoValue)
        {
            // template and None brains are readonly so we don't allow Pro to prevent sending requests to the server
            allowPro = false;
        }
        else
        {
            // For every other case the per-user provider decides.
            allowPro = this.allowProProvider.GetAllowPro(userId);
        }

        // The resulting context is always marked with ActorType.User.
        return new AccessContext(userId, this.GetAccountKey(userId), brainId, brainKey, accessType,
            allowPro, groupIds, ModificationLog.ActorType.User);
    }

    /// <summary>
    /// Login path: passes the token, password and two-factor flag, and asks the shared routine to
    /// update the authentication state.
    /// </summary>
    public Task ProcessAuthenticationResponseAsync(AuthenticationResponse authenticationResponse, Guid endpointId, string plainTextPassword)
    {
        var authenticationTokenId = authenticationResponse.AuthenticationTokenId;
        var accountInfo = authenticationResponse.AccountInfo;
        var isTwoFactorAuthEnabled = authenticationResponse.IsTwoFactorAuthEnabled;
        var task = this.ProcessAccountInfoResponseInternalAsync(accountInfo, endpointId, authenticationTokenId, plainTextPassword, 
                                                              isTwoFactorAuthEnabled, true);
        return task;
    }

    /// <summary>
    /// Refresh path: there is no token or password, so only the profile fields are updated and the
    /// authentication state stays as it was.
    /// </summary>
    public Task ProcessAccountInfoResponseAsync(FullAccountInfo accountInfo, Guid endpointId)
    {
        var task = this.ProcessAccountInfoResponseInternalAsync(accountInfo, endpointId, Guid.Empty, null, false, false);
        return task;
    }

    private async Task ProcessAccountInfoResponseInternalAsync(FullAccountInfo accountInfo, Guid endpointId, Guid authenticationTokenId,
        string? plainTextPassword, bool isTwoFactorAuthEnabled, bool shouldProcessAuthentication)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();

        // The account is matched first on user and endpoint together.
        WelreLio.Client.Model.Account? account = await conn.GetAccountAsync(accountInfo.UserId, endpointId);

        //On the setup page you can have different endpoint when you are logging in
        //This is would make you always display as a new user to whatever you are logging in to. This resolves that.
        if (account is null)
        {
            // Fallback to a match on the user alone; the found account is moved to the new
            // endpoint and later updated rather than inserted.
            account = await conn.GetAccountAsync(accountInfo.UserId);
            if (account is not null)
                account.EndpointId = endpointId;
        }

        var accountExists = account is not null;

        if (account is null)
        {
            // AccountKeyInt is seeded with the current account count and is incremented before
            // each insert attempt. With two stored accounts, the first attempt uses 3, and each
            // AccountKey constraint failure moves it to 4, 5 and so on.
            account = new Account
            {
                EndpointId = endpointId,
                UserId = accountInfo.UserId,
                AccountKeyInt = await conn.CountAsync<Account>()
            };
        }

        var hasPlainTextPassword = !String.IsNullOrEmpty(plainTextPassword);
        if (shouldProcessAuthentication)
        {
            if (hasPlainTextPassword)
            {
                //Store a hash of the plain-text password so we know what to compare when shouldProcessAuthentication is false
                account.OfflineAccessToken = this.HashPassword(plainTextPassword!);
                // The two-factor flag is stored before UseTwoFactorAuthentication is read on the
                // next line.
                account.IsTwoFactorAuthEnabled = isTwoFactorAuthEnabled;

                //If two factor authentication is enabled, we dont want to authenticate until the verification code was validated
                if (!account.UseTwoFactorAuthentication)
                    account.IsAuthenticated = true;
            }
            else
            {
                // the password is empty when we pass through the first time login (or after signing out after the first time login)
                // we will definitely get it back later on so we don't need to store it
                // in fact, we shouldn't assume that it is not empty;
                // the user could've changed it on another device or on the web app
                account.IsTwoFactorAuthEnabled = false;
                account.IsAuthenticated = true;
            }
            // Set in both branches of the login path; the refresh path leaves the stored token
            // unchanged.
            account.AuthenticationTokenId = authenticationTokenId;
        }

        // Profile fields are copied on both paths and overwrite the stored values.
        account.Username = accountInfo.Username;
        account.FirstName = accountInfo.FirstName;
        account.LastName = accountInfo.LastName;
        account.EmailAddress = accountInfo.EmailAddress;
        account.GroupIds = accountInfo.GroupIds;

        // accountExists also covers accounts found through the endpoint fallback.
        if (accountExists)
        {
            conn.Update(account);
        }
        else
        {
            while (true)
            {
                account.AccountKeyInt++;
                //this may fail if there is already an account for the given user and endpoint pair
                var insertException = await conn.TryInsertWithConstraintAsync(account);
                if (insertException is null)
                    break;

                // if we got UNIQUE constraint error (SQLITE_CONSTRAINT) on the account key,
                // we try again with a new account key
                if (insertException.InnerException is SqliteException sqliteException && 
                    sqliteException.SqliteErrorCode == 19 && 
                    sqliteException.Message.Contains("Accounts.AccountKey"))
                {
                    continue;
                }

                // Any other insert failure propagates, and SaveChangesAsync is not reached.
                throw insertException;
            }
        }
        
        await conn.SaveChangesAsync();
    
        // The refresh comes before the metadata write because WriteMetaDataAsync resolves account
        // keys from the cached list, which must already contain a newly added account.
        await this.RefreshAccountsAsync();
        await this.WriteMetaDataAsync();
    }

    /// <summary>
    /// The password is concatenated with the salt field, encoded as UTF-8 and hashed with SHA-256.
    /// The result is returned as 64 lowercase hex characters.
    /// </summary>
    private string HashPassword(string plainTextPassword)
    {
        var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(plainTextPassword + passwordHashSalt);
        var hash = sha256.ComputeHash(bytes);
        StringBuilder sb = new StringBuilder();
        for(var i=0; i < hash.Length; i++)
        {
            // Each byte becomes two lowercase hex digits, for example 10 becomes "0a".
            sb.Append(hash[i].ToString("x2"));
        }

        return sb.ToString();
    }

    public async Task SetAccountAuthenticatedAsync(Guid userId, bool isAuthenticated)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        var account = await conn.GetAccountAsync(userId);
        // The account must exist, since there is no null check before it is changed.
        account!.IsAuthenticated = isAuthenticated;
        conn.Update(account);
        await conn.SaveChangesAsync();
        // The refresh lets the cached list show the new flag.
        await this.RefreshAccountsAsync();
    }
    
    /// <summary>
    /// Teardown order: unload the user meta brain, delete the account folder with all its brains,
    /// delete the database row, then drop the account from the cached list by Id without a reload.
    /// </summary>
    public async Task RemoveAccountAsync(Account account)
    {
        try
        {
            this.dependencyResolver.Resolve<UserMetaDataManager>().UnloadUserMetaBrain(account.UserId);
        }
        catch(FileNotFoundException)
        {
            //This brain was never downloaded on the client side
        }
        
        // Directory.Delete throws when the folder is missing, and in that case the database row is
        // not deleted.
        Directory.Delete(Path.Combine(this.ResolveBrainsRoot(), account.AccountKey), true);

        await using var conn = this.clientDataConnectionManager.GetConnection();

        conn.Delete(account);
        
        await conn.SaveChangesAsync();

        this.accounts = this.accounts?.Where(a => a.Id != account.Id).ToList();
    }

    /// <summary>
    /// A missing account is logged as a warning rather than thrown. The account list is refreshed
    /// in both cases.
    /// </summary>
    public async Task SignOutAccountAsync(Guid accountOrUserId)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        var account = await conn.GetAccountAsync(accountOrUserId);
        if (account is not null)
        {
            account.IsAuthenticated = false;
            conn.Update(account);
            await conn.SaveChangesAsync();
            logger.Info(LogMessage.Create($"Account {accountOrUserId} signed out successfully."));
        }
        else
        {
            logger.Warn(LogMessage.Create($"Account {accountOrUserId} not found."));
        }
        await this.RefreshAccountsAsync();
    }
    
    public async Task<(bool Succeeded, string? ErrorMessage, Guid UserId)> AuthenticateLocallyAsync(string user, string password, Guid endpointId)
    {
        // Matches on endpoint plus username or email, ignoring case. SingleOrDefault throws if
        // more than one account matches.
        var account = this.accounts!.SingleOrDefault(a => a.EndpointId == endpointId && (a.Username.Equals(user, StringComparison.InvariantCultureIgnoreCase) || 
                                                                                  a.EmailAddress.Equals(user, StringComparison.InvariantCultureIgnoreCase)));

        var success = false;

        if (account is not null)
        {
            var hash = this.HashPassword(password);
            // Offline sign-in succeeds only if the salted hash equals the token stored at the last
            // online login with a password.
            if (account.OfflineAccessToken == hash)
            {
                success = true;
            }
        }

        if (success)
        {
            // use the flag to determine whether we have to validate the verification code or not
            if(!account!.UseTwoFactorAuthentication)
                account.IsAuthenticated = true;
            
            await using var conn = this.clientDataConnectionManager.GetConnection();
            // The cached account object itself was changed, so no refresh is needed for the
            // in-memory list to show the change.
            conn.Update(account);
            await conn.SaveChangesAsync();
            return (true, null, account.UserId);
        }

        // The same message is returned for an unknown user and for a wrong password.
        return (false, WelreLio.Core.Localization.GetText("Dialog.Login.Failed"), Guid.Empty);

    }
    
    public async Task LogBrainActivationAsync(Guid brainId, Guid userId)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        // The activation is recorded through the connection helper and committed by the following
        // save.
        await conn.LogBrainActivationAsync(brainId, userId);
        await conn.SaveChangesAsync();
    }
    
    
    public async Task<List<BrainActivation>> GetBrainActivationsAsync(Guid userId)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        // Reads the activation records for the given user.
        return await conn.GetBrainActivationsAsync(userId);
    }

    public async Task<Endpoint> CreateEndpointAsync(string name, string value)
    {
        // Endpoint.Create builds the entity, which is returned after it has been saved.
        var endpoint = Endpoint.Create(name, value);
        await using var conn = this.clientDataConnectionManager.GetConnection();
        await conn.InsertAsync(endpoint);
        await conn.SaveChangesAsync();
        return endpoint;
    }
    
    public async Task UpdateEndpointAsync(Endpoint endpoint)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        conn.Update(endpoint);
        await conn.SaveChangesAsync();
    }
    
    public async Task DeleteEndpointAsync(Guid endpointId)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        // Deletes by id without loading the endpoint first.
        conn.Delete<Endpoint>(endpointId);
        await conn.SaveChangesAsync();
    }

    public async Task<List<Guid>?> GetBrainPastThoughtsAsync(Guid brainId, Guid userId)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        var pastThoughtsList = await conn.GetBrainPastThoughtsAsync(brainId, userId);
        // Null when no past-thoughts record exists for this brain and user.
        return pastThoughtsList?.ThoughtIds;
    }

    public async Task SaveBrainPastThoughtsAsync(Guid brainId, Guid userId, List<Guid> thoughtIds)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        await conn.SaveBrainPastThoughtsAsync(brainId, userId, thoughtIds);
        await conn.SaveChangesAsync();
    }

    public async Task SaveAutoSyncBrainAsync(AccessContext accessContext)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        await conn.SaveAutoSyncBrainAsync(accessContext.BrainId, accessContext.UserId);
        await conn.SaveChangesAsync();
        // The in-memory list is appended to only after the save succeeds.
        this.autoSyncAccessContexts.Add(accessContext);
    }

    public async Task RemoveBrainAutoSyncAsync(AccessContext accessContext)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        await conn.RemoveBrainAutoSyncAsync(accessContext.BrainId, accessContext.UserId);
        await conn.SaveChangesAsync();
        // Removal matches on BrainId and UserId rather than on the object reference, so every
        // cached context for that pair is removed.
        this.autoSyncAccessContexts.RemoveAll(a => a.BrainId == accessContext.BrainId && a.UserId == accessContext.UserId);
    }

    public async Task EnableAttachmentsFullSyncAsync(AccessContext accessContext)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        await conn.EnableBrainAttachmentsFullSyncAsync(accessContext.BrainId, accessContext.UserId);
        await conn.SaveChangesAsync();
        // As with auto-sync, the in-memory list is changed only after the database change is
        // saved.
        this.attachmentsFullSyncAccessContexts.Add(accessContext);
    }

    public async Task DisableAttachmentsFullSyncAsync(AccessContext accessContext)
    {
        await using var conn = this.clientDataConnectionManager.GetConnection();
        await conn.DisableBrainAttachmentsFullSyncAsync(accessContext.BrainId, accessContext.UserId);
        await conn.SaveChangesAsync();
        // Matches on BrainId and UserId, the same way as RemoveBrainAutoSyncAsync.
        this.attachmentsFullSyncAccessContexts.RemoveAll(a => a.BrainId == accessContext.BrainId && a.UserId == accessContext.UserId);
    }

}//eof class
