/*
 * Serves the client-logic interface for a server-hosted setup. Per-brain state lives in
 * ServerBrain records reached through server data connections, and the index version lives in the
 * client database's meta settings. Access to a brain is resolved into an AccessContext. Setters
 * that need a record call GetServerBrainAsync with createIfMissing; a missing record is inserted
 * through SetBrainStateInternalAsync on its own connection and then read back. Access resolution
 * tries the user meta brain first, then the user's access type, then a public visibility setting,
 * and otherwise throws BrainAccessException.
 */
using WelreLio;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Data;
using WelreLio.Cloud.Core.Model;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.DataExchange;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using VulcanShared.Model;
using static WelreLio.Core.Model.ModificationLog;

namespace VulcanShared
{
	public class VulcanClientLogic : IClientLogic
	{
		private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.VulcanClientLogic");

		/// <summary>
		/// Server connections hold ServerBrain records. The client connection holds meta settings
		/// such as index versions. Brain connections are opened per AccessContext and hold
		/// BrainUser and BrainSetting data.
		/// </summary>
		private readonly IServerDataConnectionManager _serverDataConnectionManager;
		private readonly IClientDataConnectionManager _clientDataConnectionManager;
		private readonly IBrainDataConnectionManager _brainDataConnectionManager;
		private readonly EventBus _eventBus;
		private readonly IUserManager _userManager;
		private readonly ServerLogicHelper _serverLogicHelper;
		private readonly IDependencyResolver _dependencyResolver;
		private readonly IAllowProProvider _allowProProvider;

		public VulcanClientLogic(
			IServerDataConnectionManager serverDataConnectionManager,
			IClientDataConnectionManager clientDataConnectionManager,
			IBrainDataConnectionManager brainDataConnectionManager,
			EventBus eventBus,
			IUserManager userManager,
			ServerLogicHelper serverLogicHelper,
			IDependencyResolver dependencyResolver,
			IAllowProProvider allowProProvider)
		{
			_serverDataConnectionManager = serverDataConnectionManager;
			_clientDataConnectionManager = clientDataConnectionManager;
			_brainDataConnectionManager = brainDataConnectionManager;
			_eventBus = eventBus;
			_userManager = userManager;
			_serverLogicHelper = serverLogicHelper;
			_dependencyResolver = dependencyResolver;
			_allowProProvider = allowProProvider;
		}

		/// <summary>
		/// Reads the ServerBrain for brainId. Without createIfMissing, it returns null for an
		/// absent record and ignores userId. With createIfMissing, userId is required even when the
		/// record exists. A missing record is inserted in state OK by SetBrainStateAsync on a
		/// separate connection, then re-read through conn. A result that is still null raises an
		/// Exception, so callers can rely on a non-null return.
		/// </summary>
		private async Task<ServerBrain?> GetServerBrainAsync(ServerDataConnection conn, Guid brainId, Guid? userId = null, bool createIfMissing = false)
		{
			ServerBrain? serverBrain = await conn.GetAsync<ServerBrain>(brainId); // can be null ('BrainId')

			if (createIfMissing)
			{
				if (userId == null) throw new ArgumentNullException(nameof(userId));

				if (serverBrain == null)
				{
					bool isUserMetaBrain = UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId.Value);
					// A Guid.Empty user marks a system request; the flag only feeds the log line.
					bool isSystemRequest = userId == Guid.Empty;
					logger.Info($"ServerBrain not found. Creating. BrainId: {brainId}, UserId: {userId.Value}, IsMetaBrain: {isUserMetaBrain}, IsSystemRequest: {isSystemRequest}");
					await SetBrainStateAsync(brainId, userId.Value, BrainState.OK); // automatically creates ServerBrain
					serverBrain = await conn.GetAsync<ServerBrain>(brainId);
				}

				if (serverBrain == null) throw new Exception($"Failed to retrieve ServerBrain. BrainId: {brainId}, UserId: {userId}");
			}

			return serverBrain;
		}

		public Task<List<Guid>> GetBrainPastThoughtsAsync(Guid brainId, Guid userId)
		{
			return Task.FromResult(new List<Guid>());
		}
		public Task SaveBrainPastThoughtsAsync(Guid brainId, Guid userId, List<Guid> thoughtIds)
		{
			return Task.CompletedTask;
		}
		/// <summary>
		/// Existence means a ServerBrain record exists; userId isn't used and nothing is created.
		/// </summary>
		public async Task<bool> BrainExistsAsync(Guid brainId, Guid userId)
		{
			await using var conn = _serverDataConnectionManager.GetConnection(nameof(BrainExistsAsync));

			var serverBrain = await GetServerBrainAsync(conn, brainId);
			return serverBrain != null;
		}
		/// <summary>
		/// A brain counts as corrupt when its ServerBrain is still Initializing, the state
		/// InitializeNewBrainBeforeImportAsync sets before an import. No record, or any other
		/// state, returns false without deleting anything.
		/// </summary>
		public async Task<bool> DeleteBrainIfCorruptAsync(Guid brainId, Guid userId)
		{
			await using var conn = _serverDataConnectionManager.GetConnection(nameof(DeleteBrainIfCorruptAsync));

			var serverBrain = await GetServerBrainAsync(conn, brainId, userId, createIfMissing: false);
			if (serverBrain == null) return false;

			if (serverBrain.BrainState == BrainState.Initializing)
			{
				// delete welreLio
				try
				{
					// Deletion is requested with Guid.Empty rather than the caller's userId.
					await _serverLogicHelper.DeleteBrainAsync(brainId, Guid.Empty);
				}
				catch (Exception ex)
				{
					logger.Error($"Exception caught trying to delete Brain {brainId}: {ex}");
				}
				// Returns true even when deletion threw, because the failure is only logged.
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// The key equals brainId.ToString(), the lowercase hyphenated 8-4-4-4-12 hex form, so
		/// converting back to the id needs only a Guid parse.
		/// </summary>
		public Task<string> GetBrainKeyAsync(Guid userId, Guid brainId)
		{
			return TryGetBrainKeyAsync(userId, brainId);
		}
		/// <summary>
		/// Welrelio key is always the map id as a string, so key and id never diverge.
		/// </summary>
		public Task<string> TryGetBrainKeyAsync(Guid userId, Guid brainId)
		{
			return Task.FromResult(brainId.ToString());
		}
		public Task<int> VerifyEndpointsAsync()
		{
			throw new NotImplementedException();
		}
		public Task<bool> IsServerAvailableAsync(Guid userId)
		{
			return Task.FromResult(true);
		}
		public Task<bool> RestoreMetaDataAsync()
		{
			throw new NotImplementedException();
		}
		public Task RefreshAccountsAsync()
		{
			return Task.CompletedTask;
		}
		public Task SignOutAccountAsync(Guid accountOrUserId)
		{
			return Task.CompletedTask;
		}
		public Task<List<Endpoint>> GetEndpointsAsync()
		{
			throw new NotImplementedException();
		}
		public Task RefreshClientBrainsAsync()
		{
			throw new NotImplementedException();
		}
		public Task<List<string>> GetBadBrainDataDirectoriesAsync()
		{
			throw new NotImplementedException();
		}
		public Task<int> FindAndCleanCorruptedBrainsAsync(Guid deleteThisBrainId = default, Guid deleteBrainWithThisUserId = default)
		{
			throw new NotImplementedException();
		}
		public Task<List<ExtendedBrainInfo>> GetLocalBrainsListAsync(Guid userId, bool includeLocalBrainsWithNoAccount, bool includeLocalBrainsWithServerAccount)
		{
			throw new NotImplementedException();
		}
		public Task<List<ExtendedBrainInfo>> GetRemoteBrainsListAsync(Guid userId)
		{
			throw new NotImplementedException();
		}
		public Task<Endpoint> GetDefaultEndpointAsync()
		{
			throw new NotImplementedException();
		}
		public Task UpdateEndpointAsync(Endpoint endpoint)
		{
			throw new NotImplementedException();
		}
		public bool TryGetUserId(string accountKey, out Guid userId)
		{
			throw new NotImplementedException();
		}
		public void ResetLogicConnectors()
		{
			throw new NotImplementedException();
		}
		public Task SetAccountAuthenticatedAsync(Guid userId, bool isAuthenticated)
		{
			throw new NotImplementedException();
		}
		public Task RemoveAccountAsync(Account account)
		{
			throw new NotImplementedException();
		}
		public Task LogBrainActivationAsync(Guid id, Guid userId)
		{
			throw new NotImplementedException();
		}
		public bool IsAutoSyncBrain(AccessContext accessContext)
		{
			throw new NotImplementedException();
		}
		public bool IsAttachmentsFullSyncBrain(ExtendedBrainInfo brainInfo)
		{
			return true;
		}
		public Task RemoveBrainAutoSyncAsync(AccessContext accessContext)
		{
			throw new NotImplementedException();
		}
		public Task EnableAttachmentsFullSyncAsync(AccessContext accessContext)
		{
			throw new NotImplementedException();
		}
		public Task DisableAttachmentsFullSyncAsync(AccessContext accessContext)
		{
			throw new NotImplementedException();
		}
		public Task ProcessAuthenticationResponseAsync(AuthenticationResponse authenticationResponse, Guid endpointId, string password)
		{
			throw new NotImplementedException();
		}
		public Task ProcessAccountInfoResponseAsync(FullAccountInfo accountInfo, Guid endpointId)
		{
			throw new NotImplementedException();
		}
		public Task<Endpoint> GetEndpointByIdAsync(Guid endpointId)
		{
			throw new NotImplementedException();
		}
		public Task<Endpoint> GetEndpointByUserIdAsync(Guid userId)
		{
			throw new NotImplementedException();
		}
		public bool TryGetBrainId(Guid userId, string brainKey, out Guid brainId)
		{
			throw new NotImplementedException();
		}
		public Task<string> GetBrainThumbnailPathAsync(ExtendedBrainInfo brain)
		{
			throw new NotImplementedException();
		}
		public bool EndpointHasAccounts(Endpoint selectedEndpoint)
		{
			throw new NotImplementedException();
		}
		public Task DeleteEndpointAsync(Guid id)
		{
			throw new NotImplementedException();
		}
		public Task DeleteBrainAsync(AccessContext accessContext, string brainName, IFileSystemEventProcessor fileSystemEventProcessor, bool showNotifications = true)
		{
			throw new NotImplementedException();
		}
		public Task<Endpoint> CreateEndpointAsync(string name, string value)
		{
			throw new NotImplementedException();
		}
		public Task<ExtendedBrainInfo> CreateBrainAsync(Guid lastUserId, string brainName)
		{
			throw new NotImplementedException();
		}
		public bool TryGetMetaData(string newPath, out List<UserMetaData> userData, out List<BrainMetaData> brainData)
		{
			throw new NotImplementedException();
		}
		public Task<List<BrainActivation>> GetBrainActivationsAsync(Guid userId)
		{
			throw new NotImplementedException();
		}
		public Task<(bool, string, Guid)> AuthenticateLocallyAsync(string user, string password, Guid endpointId)
		{
			throw new NotImplementedException();
		}
		public Task AssociateBrainAsync(AccessContext accessContext, Account selectedAccount)
		{
			throw new NotImplementedException();
		}
		public Task<BasicResponse> AssignNewGuidAsync(AccessContext accessContext, Action<int> updateProgress)
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// Index versions are stored per brain in the client database under "IndexVersion-" plus
		/// the short form of the brain id, separate from the ServerBrain record.
		/// </summary>
		private string GetIndexVersionMetaSettingName(Guid brainId) => "IndexVersion-" + GuidUtility.ToShortGuid(brainId);
		/// <summary>
		/// Missing, empty or non-integer values all read as 0: "12" gives 12, "v2" gives 0.
		/// </summary>
		public async Task<int> GetIndexVersionAsync(Guid brainId)
		{
			await using var conn = _clientDataConnectionManager.GetConnection();
			string value = await conn.GetMetaSettingAsync(GetIndexVersionMetaSettingName(brainId));

			if (string.IsNullOrEmpty(value))
			{
				return 0;
			}

			if (int.TryParse(value, out int version))
			{
				return version;
			}

			return 0;
		}
		/// <summary>
		/// Writes the version as decimal text and saves immediately, so 3 is stored as "3" and
		/// reads back as 3 through GetIndexVersionAsync.
		/// </summary>
		public async Task SetIndexVersionAsync(Guid brainId, int version)
		{
			await using var conn = _clientDataConnectionManager.GetConnection();
			await conn.SetMetaSettingAsync(GetIndexVersionMetaSettingName(brainId), version.ToString());
			await conn.SaveChangesAsync();
		}
		/// <summary>
		/// With no record or no stored value, the result is DateTime.MinValue, earlier than any
		/// real check date. This read never creates a record.
		/// </summary>
		public async Task<DateTime> GetLastIndexIntegrityCheckDateTimeAsync(Guid brainId)
		{
			await using var conn = _serverDataConnectionManager.GetConnection(nameof(GetLastIndexIntegrityCheckDateTimeAsync));

			var serverBrain = await GetServerBrainAsync(conn, brainId);
			if (serverBrain == null) return DateTime.MinValue;
			return serverBrain.LastIndexIntegrityCheck ?? DateTime.MinValue;
		}
		/// <summary>
		/// Creates the ServerBrain if it is absent, which also sets its state to OK and fires a
		/// brains-list event before the date is written.
		/// </summary>
		public async Task SetLastIndexIntegrityCheckDateTimeAsync(Guid brainId, Guid userId, DateTime dateTime)
		{
			await using var conn = _serverDataConnectionManager.GetConnection(nameof(SetLastIndexIntegrityCheckDateTimeAsync));

			var serverBrain = await GetServerBrainAsync(conn, brainId, userId, createIfMissing: true);
			// The null-forgiving operator holds because GetServerBrainAsync throws rather than
			// return null when createIfMissing is true.
			serverBrain!.LastIndexIntegrityCheck = dateTime;
			conn.Update(serverBrain);

			await conn.SaveChangesAsync();
		}
		/// <summary>
		/// An absent record and a null value both give an empty string.
		/// </summary>
		public async Task<string> GetPendingBrainIndexStateAsync(Guid brainId)
		{
			await using var conn = _serverDataConnectionManager.GetConnection(nameof(GetPendingBrainIndexStateAsync));

			var serverBrain = await GetServerBrainAsync(conn, brainId);

			return serverBrain?.PendingBrainIndexState ?? "";
		}
		/// <summary>
		/// Follows the same create-then-update path as SetLastIndexIntegrityCheckDateTimeAsync and
		/// stores the string as given.
		/// </summary>
		public async Task SetPendingBrainIndexStateAsync(Guid brainId, Guid userId, string pendingBrainIndexState)
		{
			await using var conn = _serverDataConnectionManager.GetConnection(nameof(SetPendingBrainIndexStateAsync));

			var serverBrain = await GetServerBrainAsync(conn, brainId, userId, createIfMissing: true);

			serverBrain!.PendingBrainIndexState = pendingBrainIndexState;
			conn.Update(serverBrain);

			await conn.SaveChangesAsync();
		}
		public Task<ChangeBrainsDirectoryResult> ChangeBrainsDirectoryAsync(string newPath, IProgress<double>? progress = null, bool allowNetworkLocation = false)
		{
			throw new NotImplementedException();
		}
		public Task WriteMetaDataAsync()
		{
			return Task.CompletedTask;
		}
		/// <summary>
		/// Both overloads funnel into SetBrainStateInternalAsync; this one takes the brain and user
		/// from the access context.
		/// </summary>
		public Task SetBrainStateAsync(AccessContext accessContext, BrainState brainState)
		{
			return SetBrainStateInternalAsync(
				brainId: accessContext.BrainId,
				userId: accessContext.UserId,
				brainState);
		}
		public Task SetBrainStateAsync(Guid brainId, Guid userId, BrainState brainState)
		{
			return SetBrainStateInternalAsync(
				brainId,
				userId,
				brainState);
		}
		/// <summary>
		/// Upserts the ServerBrain state. It fetches by id, builds a new record with only Id set
		/// when none exists, writes state and context, then inserts or updates and saves.
		/// GetServerBrainAsync is called without createIfMissing here, because that path itself
		/// calls this method.
		/// </summary>
		private async Task SetBrainStateInternalAsync(Guid brainId, Guid userId, BrainState brainState)
		{
			await using (var conn = _serverDataConnectionManager.GetConnection(nameof(SetBrainStateInternalAsync)))
			{
				var serverBrain = await GetServerBrainAsync(conn, brainId); // by plain fetching the ServerBrain, multiple users can have 'access' simultaneously

				bool isUpdate = serverBrain != null;
				if (serverBrain == null)
				{
					serverBrain = new ServerBrain { Id = brainId };
				}

				serverBrain.BrainState = brainState;
				// For any state other than OK, the context records the user id as text; OK clears
				// it to an empty string.
				serverBrain.BrainStateContext = (brainState == BrainState.OK) ? "" : userId.ToString();

				// Insert versus update follows whether the fetch found a record.
				if (isUpdate)
				{
					conn.Update(serverBrain);
				}
				else
				{
					await conn.InsertAsync(serverBrain);
				}

				await conn.SaveChangesAsync();
			}

			// The event goes out after the change is saved and the connection is disposed. Its
			// task isn't awaited; EnableExceptionLogging is chained on it under this tag.
			_eventBus.FireUpdatedBrainsListAsync(new UpdatedBrainsListEventArgs(
					accessedUserId: userId,
					brainId: brainId,
					brainChangeType: BrainChangeType.BrainStateChanged,
					brainState: brainState
				)).EnableExceptionLogging("VulcanClientLogic.SetBrainStateInternal");
		}
		public Task<(string, string)> GetMinimumVersionsAsync(Guid userId, Guid brainId)
		{
			throw new NotImplementedException();
		}
		public Task SaveAttachmentToRevertAsync(Guid userId, Guid brainId, Guid attachmentId)
		{
			throw new NotImplementedException();
		}
		public Task<ServerLogicConnectorBase> GetServerLogicConnectorAsync(Guid userId)
		{
			return Task.FromResult((ServerLogicConnectorBase)null!);
		}
		public Task<ParseAttachmentPathResponse> TryParseAttachmentPathWithoutAccessContextAsync(string filePath)
		{
			return Task.FromResult(Response<ParseAttachmentPathResponse>.CreateError("Not implemented"));
		}
		public Task<ParseAttachmentPathResponse> TryParseAttachmentPathAsync(string filePath)
		{
			throw new NotImplementedException();
		}
		public ExtendedBrainInfo FindBrain(Guid brainId, Guid userId)
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// Account keys are the user id as text, the same format used for brain keys.
		/// </summary>
		public string GetAccountKey(Guid userId)
		{
			return userId.ToString();
		}
		/// <summary>
		/// Resolves a LocalBrainLogicConnector and configures it as a Server account for this user,
		/// with the user's group ids and the user-id account key. It also gets a callback that maps
		/// brain ids to keys via GetBrainKeyAsync. The method completes synchronously.
		/// </summary>
		public Task<LocalBrainLogicConnector> GetLocalBrainLogicConnectorAsync(Guid userId)
		{
			var result = _dependencyResolver.Resolve<LocalBrainLogicConnector>();

			var groupIds = _userManager.GetGroupIdsByUserId(userId);
			string accountKey = GetAccountKey(userId);
			result.SetAccountInfo(groupIds, userId, AccountType.Server, accountKey, async brainId =>
			{
				return await GetBrainKeyAsync(userId, brainId);
			});

			return Task.FromResult(result);
		}
		/// <summary>
		/// Resolves access first, so a user without access gets BrainAccessException before any
		/// brain connection opens. The context is requested as non-remote.
		/// </summary>
		public async Task<BrainUser> GetBrainUserAsync(Guid userId, Guid brainId)
		{
			var accessContext = await GetAccessContextAsync(userId, brainId, false);

			await using var brainDataConnection = _brainDataConnectionManager.GetConnection(accessContext, nameof(GetBrainUserAsync));

			return await brainDataConnection.GetBrainUserAsync(userId);
		}
		/// <summary>
		/// Ensures the ServerBrain exists, which may first insert it in OK and fire an event. It
		/// then moves the record to Initializing in a second save. A brain left in that state is
		/// later removed by DeleteBrainIfCorruptAsync.
		/// </summary>
		public async Task InitializeNewBrainBeforeImportAsync(IDataExchangeJob job)
		{
			await using (var conn = _serverDataConnectionManager.GetConnection(nameof(InitializeNewBrainBeforeImportAsync)))
			{
				var serverBrain = await GetServerBrainAsync(conn, job.BrainId, job.UserId, createIfMissing: true);

				serverBrain!.BrainState = BrainState.Initializing; // do not remove the line
				conn.Update(serverBrain);

				await conn.SaveChangesAsync();
			}
		}
		public IReadOnlyCollection<ClientBrain> ClientBrains => throw new NotImplementedException();
		/// <summary>
		/// No accounts are listed; each read returns an empty array.
		/// </summary>
		public IReadOnlyCollection<Account> Accounts => Array.Empty<Account>();
		public IReadOnlyCollection<AccessContext> AutoSyncAccessContexts => throw new NotImplementedException();
		public Task SetLastSyncDateAsync(AccessContext accessContext, DateTime syncDate)
		{
			throw new NotImplementedException();
		}
		public Task ModifyClientBrainAsync(AccessContext accessContext, Func<ClientBrain, Task> func)
		{
			throw new NotImplementedException();
		}
		public AccessContext GetUserMetaBrainAccessContext(Guid userId)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Resolution order: the user's meta brain gets Admin with no groups. Otherwise accessType
		/// is used unless it is NoValue; it is looked up via ServerLogicHelper when not supplied.
		/// Otherwise a public visibility setting grants PublicRead. Otherwise BrainAccessException
		/// is thrown. isRemote is not consulted.
		/// </summary>
		public async Task<AccessContext> GetAccessContextAsync(Guid userId, Guid brainId, bool isRemote, AccessType? accessType = null)
		{
			CommonUser? user;
			BrainVisibility visibility;

			// The meta-brain branch skips the user and group lookup and overrides any supplied
			// accessType.
			if (UserMetaBrainHelper.IsUserMetaBrainId(brainId, userId))
			{
				string brainKey = await GetBrainKeyAsync(userId, brainId);
				return CreateAccessContext(userId, brainId, brainKey, AccessType.Admin, new());
			}
			else
			{
				user = await _userManager.GetUserByIdAsync(userId);

				List<Guid> groupIds = _userManager.GetGroupIdsByUserId(userId);
				// The helper is only queried when no access type was supplied; a supplied NoValue
				// falls through to the visibility check.
				if (accessType == null)
				{
					accessType = await _serverLogicHelper.GetUserAccessTypeForBrainAsync(user, groupIds, brainId);
				}

				// Any value except NoValue, including one passed by the caller, is granted as is.
				if (accessType != AccessType.NoValue)
				{
					string brainKey = await GetBrainKeyAsync(userId, brainId);
					return CreateAccessContext(userId, brainId, brainKey, accessType.Value, groupIds);
				}

				visibility = await GetBrainVisibilityAsync(userId, brainId);
				// Only the three public visibilities grant access, and only as PublicRead, even
				// for PublicReadWrite or PublicSend.
				if (visibility == BrainVisibility.PublicReadOnly ||
					visibility == BrainVisibility.PublicReadWrite ||
					visibility == BrainVisibility.PublicSend)
				{
					string brainKey = await GetBrainKeyAsync(userId, brainId);
					return CreateAccessContext(userId, brainId, brainKey, AccessType.PublicRead, groupIds);
				}

				throw new BrainAccessException($"User {userId} has no access to brain {brainId}");
			}
		}

		/// <summary>
		/// allowPro rules: Admin with a Guid.Empty user is true without asking the provider, and
		/// PublicRead or NoValue is false. Every other combination asks IAllowProProvider for that
		/// user. For example, Admin for a real user id asks the provider, while Admin for
		/// Guid.Empty does not.
		/// </summary>
		public AccessContext CreateAccessContext(Guid userId, Guid brainId, string brainKey, AccessType accessType, List<Guid> groupIds)
		{
			bool allowPro;
			// Server-side: allow some things server-side even if the cloud user account is standard
			if (accessType == AccessType.Admin &&
				userId == Guid.Empty) // Set by the UI when DeObfuscateGuids is set. Need to check this way, because no one is logged in at that moment.
			{
				allowPro = true;
			}
			else if (accessType == AccessType.PublicRead || accessType == AccessType.NoValue)
			{
				allowPro = false;
			}
			else
			{
				allowPro = _allowProProvider.GetAllowPro(userId);
			}
			// The account key comes from GetAccountKey, and the actor is ActorType.User.
			return new AccessContext(userId, GetAccountKey(userId), brainId, brainKey, accessType, allowPro, groupIds, ActorType.User);
		}

		/// <summary>
		/// Reads the visibility setting through an Admin context built for this user, so the read
		/// does not depend on the access type that was just found lacking. With no setting, the
		/// brain is Private.
		/// </summary>
		private async Task<BrainVisibility> GetBrainVisibilityAsync(Guid userId, Guid brainId)
		{
			var brainKey = await GetBrainKeyAsync(userId, brainId);
			var accessContext = CreateAccessContext(userId, brainId, brainKey, AccessType.Admin, new());

			await using var conn = _brainDataConnectionManager.GetConnection(accessContext, nameof(GetBrainVisibilityAsync));

			var setting = await conn.GetAsync<BrainSetting>(BrainSetting.GetId(brainId, BrainSettingKey.BrainVisibility));

			if (setting != null)
			{
				// Enum.Parse is case-sensitive here and throws on a name outside BrainVisibility:
				// "PublicReadOnly" parses, while "publicreadonly" throws.
				return (BrainVisibility)Enum.Parse(typeof(BrainVisibility), setting.Value);
			}
			else
			{
				return BrainVisibility.Private;
			}
		}
		public Task SaveAutoSyncBrainAsync(AccessContext accessContext)
		{
			throw new NotImplementedException();
		}
	}
}
