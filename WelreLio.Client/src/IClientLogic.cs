/*
 * Central client contract for accounts, endpoints and local or remote brains. It exposes the
 * current client brains, accounts and auto-sync access contexts. Its async operations look up or
 * build AccessContext values, brain keys and logic connectors, create, delete and clean brains,
 * and change auto-sync and full attachment sync settings. Others handle authentication results,
 * metadata and the brains directory, and read and write each brain's index version,
 * integrity-check date and pending index state. Most operations name a brain either by an
 * AccessContext or by a user id plus brain id pair.
 */
using WelreLio.Client.Connectors;
using WelreLio.Client.Model;
using Attachment = WelreLio.Core.Model.Attachment;
using WelreLio.Client.AI;
using WelreLio.Client.AttachmentCreation;
using WelreLio.Core;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Request;
using WelreLio.Core.Response;

namespace WelreLio.Client;

public interface IClientLogic
{
    IReadOnlyCollection<ClientBrain> ClientBrains { get; }

    IReadOnlyCollection<Account> Accounts { get; }

    IReadOnlyCollection<AccessContext> AutoSyncAccessContexts { get; }

    /// <summary>
    /// Past thoughts are loaded and saved as a list of thought ids for each brain and user pair.
    /// </summary>
    Task<List<Guid>> GetBrainPastThoughtsAsync(Guid brainId, Guid userId);

    /// <summary>
    /// Returns two version strings as a named tuple, recommended first and required second.
    /// </summary>
    Task<(string minimumVersionRecommended, string minimumVersionRequired)> GetMinimumVersionsAsync(Guid userId, Guid brainId);

    Task SaveAttachmentToRevertAsync(Guid userId, Guid brainId, Guid attachmentId);

    Task<ServerLogicConnectorBase> GetServerLogicConnectorAsync(Guid userId);

    Task<ParseAttachmentPathResponse> TryParseAttachmentPathWithoutAccessContextAsync(string filePath);

    Task<ParseAttachmentPathResponse> TryParseAttachmentPathAsync(string filePath);

    Task SaveBrainPastThoughtsAsync(Guid brainId, Guid userId, List<Guid> thoughtIds);

    string GetAccountKey(Guid userId);
    Task<LocalBrainLogicConnector> GetLocalBrainLogicConnectorAsync(Guid userId);

    Task<BrainUser> GetBrainUserAsync(Guid userId, Guid brainId);

    /// <summary>
    /// Builds an AccessContext directly from the given key, access type and group ids, without the
    /// lookup GetAccessContextAsync performs.
    /// </summary>
    AccessContext CreateAccessContext(Guid userId, Guid brainId, string brainKey, AccessType accessType, List<Guid> groupIds);

    Task InitializeNewBrainBeforeImportAsync(IDataExchangeJob job);

    Task WriteMetaDataAsync();

    Task SetBrainStateAsync(AccessContext accessContext, BrainState brainState);

    Task SetBrainStateAsync(Guid brainId, Guid userId, BrainState brainState);

    Task<string> GetBrainKeyAsync(Guid userId, Guid brainId);

    /// <summary>
    /// Unlike GetBrainKeyAsync, this returns a nullable key.
    /// </summary>
    Task<string?> TryGetBrainKeyAsync(Guid userId, Guid brainId);

    Task SetLastSyncDateAsync(AccessContext accessContext, DateTime syncDate);

    /// <summary>
    /// The callback receives the ClientBrain matching the access context and is awaited, so it may
    /// do async work on it.
    /// </summary>
    Task ModifyClientBrainAsync(AccessContext accessContext, Func<ClientBrain, Task> func);
    /// <summary>
    /// isRemote defaults to false and accessType to null when callers omit them.
    /// </summary>
    Task<AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool isRemote = false, AccessType? accessType = null);

    Task<bool> BrainExistsAsync(Guid brainId, Guid userId);

    Task<int> VerifyEndpointsAsync();
    Task<bool> IsServerAvailableAsync(Guid userId);

    Task<bool> RestoreMetaDataAsync();

    Task RefreshAccountsAsync();

    Task SignOutAccountAsync(Guid accountOrUserId);

    Task<List<Endpoint>> GetEndpointsAsync();

    Task RefreshClientBrainsAsync();
    Task<List<string>> GetBadBrainDataDirectoriesAsync();

    /// <summary>
    /// Both ids default to Guid.Empty when omitted, and the result is an int.
    /// </summary>
    Task<int> FindAndCleanCorruptedBrainsAsync(Guid deleteThisBrainId = default, Guid deleteBrainWithThisUserId = default);
    Task<bool> DeleteBrainIfCorruptAsync(Guid brainId, Guid userId);

    Task<List<ExtendedBrainInfo>> GetLocalBrainsListAsync(Guid userId, bool includeLocalBrainsWithNoAccount, bool includeLocalBrainsWithServerAccount);

    Task<List<ExtendedBrainInfo>> GetRemoteBrainsListAsync(Guid userId);

    Task<Endpoint?> GetDefaultEndpointAsync();

    Task UpdateEndpointAsync(Endpoint endpoint);

    /// <summary>
    /// Try pattern: the bool result says whether userId holds a value.
    /// </summary>
    bool TryGetUserId(string accountKey, out Guid userId);

    void ResetLogicConnectors();

    Task RemoveAccountAsync(Account account);

    Task LogBrainActivationAsync(Guid id, Guid userId);

    bool IsAutoSyncBrain(AccessContext accessContext);

    bool IsAttachmentsFullSyncBrain(ExtendedBrainInfo brainInfo);

    Task SaveAutoSyncBrainAsync(AccessContext accessContext);

    Task RemoveBrainAutoSyncAsync(AccessContext accessContext);

    Task EnableAttachmentsFullSyncAsync(AccessContext accessContext);

    Task DisableAttachmentsFullSyncAsync(AccessContext accessContext);

    Task ProcessAuthenticationResponseAsync(AuthenticationResponse authenticationResponse, Guid endpointId, string password);

    Task ProcessAccountInfoResponseAsync(FullAccountInfo accountInfo, Guid endpointId);

    Task SetAccountAuthenticatedAsync(Guid userId, bool isAuthenticated);

    Task<Endpoint?> GetEndpointByIdAsync(Guid endpointId);

    Task<Endpoint?> GetEndpointByUserIdAsync(Guid userId);

    /// <summary>
    /// Try pattern keyed by user id and brain key; brainId is set through the out parameter.
    /// </summary>
    bool TryGetBrainId(Guid userId, string brainKey, out Guid brainId);

    Task<string?> GetBrainThumbnailPathAsync(ExtendedBrainInfo brain);

    bool EndpointHasAccounts(Endpoint selectedEndpoint);

    Task DeleteEndpointAsync(Guid id);

    /// <summary>
    /// Takes the file system event processor as an argument; showNotifications defaults to true.
    /// </summary>
    Task DeleteBrainAsync(AccessContext accessContext, string brainName, IFileSystemEventProcessor fileSystemEventProcessor, bool showNotifications = true);

    Task<Endpoint?> CreateEndpointAsync(string name, string value);

    Task<ExtendedBrainInfo?> CreateBrainAsync(Guid lastUserId, string brainName);

    /// <summary>
    /// Outputs user and brain metadata lists for a path, with the bool result signalling success.
    /// </summary>
    bool TryGetMetaData(string newPath, out List<UserMetaData> userData, out List<BrainMetaData> brainData);

    Task<List<BrainActivation>> GetBrainActivationsAsync(Guid userId);

    /// <summary>
    /// The result tuple carries Succeeded, an optional ErrorMessage and the UserId.
    /// </summary>
    Task<(bool Succeeded, string? ErrorMessage, Guid UserId)> AuthenticateLocallyAsync(string user, string password, Guid endpointId);

    Task AssociateBrainAsync(AccessContext accessContext, Account selectedAccount);

    /// <summary>
    /// Progress is reported as int values through the updateProgress callback.
    /// </summary>
    Task<BasicResponse> AssignNewGuidAsync(AccessContext accessContext, Action<int> updateProgress);

    Task<int> GetIndexVersionAsync(Guid brainId);

    Task SetIndexVersionAsync(Guid brainId, int version);

    Task<DateTime> GetLastIndexIntegrityCheckDateTimeAsync(Guid brainId);

    Task SetLastIndexIntegrityCheckDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime);

    Task<string?> GetPendingBrainIndexStateAsync(Guid brainId);

    /// <summary>
    /// A null state is accepted, since the parameter is nullable.
    /// </summary>
    Task SetPendingBrainIndexStateAsync(Guid brainId, Guid userId, string? pendingBrainIndexState);

    /// <summary>
    /// Progress is reported as double values through the optional IProgress; allowNetworkLocation
    /// defaults to false.
    /// </summary>
    Task<ChangeBrainsDirectoryResult> ChangeBrainsDirectoryAsync(string newPath, IProgress<double>? progress = null, bool allowNetworkLocation = false);
}
