/*
 * Implements the user-manager contract on the client side by forwarding calls to a remote server
 * connector and to the local client logic. InitializeAsync has to run first: it loads the default
 * endpoint, builds the shared anonymous ServerLogicConnector and starts a background refresh of
 * every stored account. Login goes through AuthenticateInternalAsync, which asks the server and
 * falls back to local authentication when the server is unreachable or reports a server error. A
 * successful login records the user as LastUserId and builds the login response from the cached
 * account. License fields from account info are copied into the app-wide settings only for the
 * last user, and AllowSync, AllowProServices, HasPerpetualLicense and ConvertToCommonUser read
 * them back from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualStudio.Threading;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Client;
using WelreLio.Client.Connectors;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.Core.Model;
using WelreLio.Cloud.Core.UserManagement;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Account = WelreLio.Client.Model.Account;
using Endpoint = WelreLio.Client.Model.Endpoint;

namespace Deku.Services;

/// <summary>
/// Deku implementation of IUserManager that communicates with the cloud server for authentication and user management.
/// Works in WASM without local file I/O.
/// </summary>
public sealed class DekuUserManager : IUserManager
{
	/// <summary>
	/// Shared by every instance; the name string is used as the logger category.
	/// </summary>
	private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.DekuUserManager");

	private readonly IClientLogic _clientLogic;
	private readonly RemoteClientFactory _remoteClientFactory;
	private readonly IServerLogicConnectorFactory _serverLogicConnectorFactory;
	private readonly DekuStateManager _dekuStateManager;
	private readonly IAllowProProvider _allowProProvider;
	private readonly BackendPlatformInfo _backendPlatformInfo;
	private readonly UserManagementUtils _userManagementUtils;
	private readonly ServerAvailabilityChecker _serverAvailabilityChecker;

	/// <summary>
	/// Set by InitializeAsync or SetEndpointAsync; until then it is null, so reading EndpointId
	/// throws a NullReferenceException.
	/// </summary>
	private Endpoint _endpoint = null!;

	/// <summary>
	/// Read through the state manager on each access, so it always reflects that manager's current
	/// settings object.
	/// </summary>
	private DesktopSettings AppStateSettings => _dekuStateManager.AppStateSettings;

	/// <summary>
	/// Built with no account and Guid.Empty as the user ID, and used for calls made before or
	/// without a signed-in account: login, account creation, 2FA checks, verification links and
	/// password resets.
	/// </summary>
	private ServerLogicConnectorBase ServerLogicConnector { get; set; } = null!;

	public bool AutoVerifyUsers => true;
	public Guid EndpointId => _endpoint.Id;

	public DekuUserManager(
		IClientLogic clientLogic,
		RemoteClientFactory remoteClientFactory,
		IServerLogicConnectorFactory serverLogicConnectorFactory,
		DekuStateManager dekuStateManager,
		IAllowProProvider allowProProvider,
		BackendPlatformInfo backendPlatformInfo,
		UserManagementUtils userManagementUtils,
		ServerAvailabilityChecker serverAvailabilityChecker)
	{
		_clientLogic = clientLogic;
		_remoteClientFactory = remoteClientFactory;
		_serverLogicConnectorFactory = serverLogicConnectorFactory;
		_dekuStateManager = dekuStateManager;
		_allowProProvider = allowProProvider;
		_backendPlatformInfo = backendPlatformInfo;
		_userManagementUtils = userManagementUtils;
		_serverAvailabilityChecker = serverAvailabilityChecker;
	}

	/// <summary>
	/// Other members depend on _endpoint and ServerLogicConnector, so this must complete first. The
	/// account refresh is not awaited; EnableExceptionLogging is given this method's name as the
	/// label for any fault it logs.
	/// </summary>
	public async Task InitializeAsync()
	{
		_endpoint = await _clientLogic.GetDefaultEndpointAsync();
		ServerLogicConnector = _serverLogicConnectorFactory.GetConnector(
			_remoteClientFactory.CreateRemoteClient(_endpoint, null), Guid.Empty);
		StartBackgroundRefreshOfAccountInfosAsync().EnableExceptionLogging($"{nameof(DekuUserManager)}.{nameof(InitializeAsync)}");
	}

	/// <summary>
	/// Changes the active endpoint.
	/// Switches all server connections to use the specified endpoint.
	/// </summary>
	public async Task SetEndpointAsync(Guid endpointId)
	{
		var endpoints = await _clientLogic.GetEndpointsAsync();
		// SingleOrDefault throws if two endpoints share the ID; an unknown ID yields null and
		// falls through to the default endpoint below.
		var endpoint = endpoints.SingleOrDefault(e => e.Id == endpointId);

		if (endpoint == null)
		{
			logger.Warn(LogMessage.Create($"Endpoint with ID {endpointId} not found. Using default endpoint."));
			endpoint = await _clientLogic.GetDefaultEndpointAsync();
		}

		_endpoint = endpoint;

		// Sync the availability checker with the new endpoint
		_serverAvailabilityChecker.SetActiveEndpointId(_endpoint.Id);

		// Recreate the server logic connector with the new endpoint
		ServerLogicConnector = _serverLogicConnectorFactory.GetConnector(
			_remoteClientFactory.CreateRemoteClient(_endpoint, null), Guid.Empty);
	}

	/// <summary>
	/// The session and userHostAddress arguments are not forwarded. On failure the internal method
	/// still returns normally, with an error response, so the catch only handles exceptions, which
	/// are logged and then rethrown with their stack intact.
	/// </summary>
	public async Task<LoginResponse> AuthenticateAsync(
		UserSession session,
		string usernameOrEmailAddress,
		string password,
		string signature,
		IPAddress userHostAddress,
		AuthenticationSourceType authenticationSource)
	{
		try
		{
			var result = await AuthenticateInternalAsync(session, usernameOrEmailAddress, password, signature, authenticationSource);
			return result.Response!;
		}
		catch (Exception)
		{
			logger.Error(LogMessage.Create(
				$"Error authenticating user \"{usernameOrEmailAddress}\". \nException: {AuthenticationResultStatus.ServerError}"));
			throw;
		}
	}

	/// <summary>
	/// Wraps an already verified external login in a synthetic success response so it follows the
	/// same processing path as a password login, passing no password and treating the user as the
	/// last user. The account lookup afterwards relies on that processing having stored the account
	/// in _clientLogic.Accounts.
	/// </summary>
	public async Task<LoginResponse> AuthenticateExternalLoginAsync(FullAccountInfo accountInfo, Guid authenticationTokenId)
	{
		var authenticationResponse = new AuthenticationResponse
		{
			Status = ResponseStatus.Success,
			AuthenticationTokenId = authenticationTokenId,
			AccountInfo = accountInfo,
		};
		await ProcessAuthenticationResponseAsync(authenticationResponse, accountInfo, _endpoint.Id, null, true, true);

		// Set last user ID
		AppStateSettings.LastUserId = accountInfo.UserId;

		var account = _clientLogic.Accounts.SingleOrDefault(a => a.UserId == accountInfo.UserId);
		return _userManagementUtils.CreateLoginResponse(
			ConvertToCommonUser(account!), account!.GroupIds, "", "");
	}

	/// <summary>
	/// Example: server up with a wrong password gives a non-ServerError failure, so no local
	/// attempt is made and the server's first error is returned; server down gives a local check
	/// against accounts stored for the current endpoint.
	/// </summary>
	private async Task<AuthenticationResult> AuthenticateInternalAsync(
		UserSession session,
		string usernameOrEmailAddress,
		string password,
		string signature,
		AuthenticationSourceType authenticationSource)
	{
		var isValid = false;
		string? errorMessage = null;
		var userId = Guid.Empty;

		var doLocalLogin = false;
		// If the server cannot be reached, no remote call is made at all and the local path
		// decides the result.
		if (!await ServerLogicConnector.IsServerAvailableAsync())
		{
			doLocalLogin = true;
		}
		else
		{
			var authenticationResponse = await ServerLogicConnector.AuthenticateAsync(usernameOrEmailAddress, password);
			// The user ID is captured even when authentication fails, but it only matters once
			// isValid is true.
			if (authenticationResponse.AccountInfo != null)
			{
				userId = authenticationResponse.AccountInfo.UserId;
			}

			// Processing runs before the account lookup further down, so that the account exists
			// in _clientLogic.Accounts when it is looked up.
			if (authenticationResponse.IsSuccess())
			{
				isValid = true;
				await ProcessAuthenticationResponseAsync(authenticationResponse, authenticationResponse.AccountInfo, _endpoint.Id, password, true, true);
			}
			else
			{
				var failureReason = authenticationResponse.FailureReason;

				errorMessage = authenticationResponse.Errors[0];

				// Only a server-side error triggers the local fallback; any other failure reason
				// keeps isValid false and returns the server's message.
				if (failureReason == LoginFailureReason.ServerError)
				{
					logger.Warn(LogMessage.Create($"Error on server during login. Will attempt local login. {errorMessage}"));
					doLocalLogin = true;
				}
			}
		}

		if (doLocalLogin)
		{
			(isValid, errorMessage, userId) = await _clientLogic.AuthenticateLocallyAsync(usernameOrEmailAddress, password, _endpoint.Id);
		}

		if (isValid)
		{
			// Set last user ID
			AppStateSettings.LastUserId = userId;
			// The stored signature is passed into the login response here, while the other two
			// string arguments stay empty.
			var account = _clientLogic.Accounts.SingleOrDefault(a => a.UserId == userId);
			var loginResponse = _userManagementUtils.CreateLoginResponse(
				ConvertToCommonUser(account!), account!.GroupIds, "", signature);
			return new AuthenticationResult(AuthenticationResultStatus.Success, loginResponse);
		}

		// Every failure, including bad credentials, is reported with the ServerError status; only
		// the message tells the cases apart.
		errorMessage ??= "Unexpected login error";
		return new AuthenticationResult(AuthenticationResultStatus.ServerError, Response<LoginResponse>.CreateError(errorMessage));
	}

	/// <summary>
	/// Verifies a two-factor authentication code for the specified user
	/// </summary>
	public async Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code)
	{
		// When the server is unreachable this returns an error response instead of throwing, and
		// no local check exists for 2FA codes.
		if (!await ServerLogicConnector.IsServerAvailableAsync())
		{
			return Response<BasicResponse>.CreateError("Server is not available");
		}

		return await ServerLogicConnector.VerifyTwoFactorAuthCodeAsync(userId, code);
	}

	/// <summary>
	/// Null input gives null. Most flags are fixed values; HasPerpetualLicense and AccountType come
	/// from the app-wide settings, so they describe the last user rather than the given account.
	/// ServicesExpiry is looked up by account.Id, not account.UserId.
	/// </summary>
	private CommonUser? ConvertToCommonUser(Account account)
	{
		if (account == null)
			return null;

		return new()
		{
			Id = account.UserId,
			EmailAddress = account.EmailAddress,
			Username = account.Username,
			UserType = UserType.Normal,
			FirstName = account.FirstName,
			LastName = account.LastName,
			IsVerified = true,
			IsTwoFactorAuthEnabled = account.UseTwoFactorAuthentication,
			OrganizationId = null,
			HasPerpetualLicense = HasPerpetualLicense,
			ServicesExpiry = _allowProProvider.GetServicesExpiry(account.Id),
			TrialExpiryDateTime = DateTime.MinValue,
			AccountType = AppStateSettings.AccountType,
			IsNamed = true,
			IsEnabled = true,
		};
	}

	/// <summary>
	/// Sync is also allowed when the last user has no pro licence, or when the account type is
	/// Pro (the version licence).
	/// </summary>
	public bool AllowSync => AllowProServices || AppStateSettings.AccountType == AccountType.Pro ||
	                         !_allowProProvider.GetAllowPro(AppStateSettings.LastUserId);

	/// <summary>
	/// True only while the stored services end date lies after the current UTC time.
	/// </summary>
	public bool AllowProServices => AppStateSettings.ServicesUntil > DateTime.UtcNow;
	/// <summary>
	/// Exact match with DateTime.MaxValue; any finite end date counts as not perpetual.
	/// </summary>
	public bool HasPerpetualLicense => AppStateSettings.LVUntil == DateTime.MaxValue;

	/// <summary>
	/// Nothing happens unless the license data passes the validity check: no settings are written
	/// and the client logic is not called. The notifyOfLicenseChange argument is not read here.
	/// </summary>
	public async Task ProcessAuthenticationResponseAsync(
		AuthenticationResponse? authenticationResponse,
		FullAccountInfo accountInfo,
		Guid endpointId,
		string? password,
		bool isLastUser,
		bool notifyOfLicenseChange)
	{
		if (_dekuStateManager.LicenseUtilities.IsValid(accountInfo.LVUntil, accountInfo.LVer, accountInfo.AccountType, accountInfo.LHCheck))
		{
			// Only the last user's license data goes into the app-wide settings, so refreshing
			// other accounts leaves the values that the sync and pro checks read unchanged.
			if (isLastUser)
			{
				AppStateSettings.LVer = accountInfo.LVer;
				AppStateSettings.LVUntil = accountInfo.LVUntil;
				AppStateSettings.LHCheck = accountInfo.LHCheck;
				AppStateSettings.ServicesUntil = accountInfo.ServicesExpiration;
				AppStateSettings.AccountType = accountInfo.AccountType;
				AppStateSettings.LicenseMessage = accountInfo.Message;
			}

			// A full authentication response is handed on together with the password; without one,
			// as in the background refresh, only the account info is processed.
			if (authenticationResponse != null)
			{
				await _clientLogic.ProcessAuthenticationResponseAsync(authenticationResponse, endpointId, password);
			}
			else
			{
				await _clientLogic.ProcessAccountInfoResponseAsync(accountInfo, endpointId);
			}
		}
	}

	/// <summary>
	/// Runs on the thread pool and goes through the stored accounts one by one; each account's
	/// errors are logged and the loop carries on with the next account.
	/// </summary>
	private async Task StartBackgroundRefreshOfAccountInfosAsync()
	{
		await Task.Run(async () =>
		{
			foreach (var account in _clientLogic.Accounts)
			{
				// The last-user flag is worked out for each account, so only that user's refresh
				// updates the app-wide license settings.
				var isLastUser = account.UserId == AppStateSettings.LastUserId;

				try
				{
					await RefreshAccountInfoFromServerAsync(account, isLastUser, false);
				}
				catch (Exception ex)
				{
					logger.Error(LogMessage.Create($"Exception caught while trying to update account info for user ID {account.UserId}: {ex}"));
				}
			}
		});
	}

	/// <summary>
	/// An unknown user ID is a silent no-op.
	/// </summary>
	public async Task RefreshAccountInfoFromServerAsync(Guid userId, bool notifyOfLicenseChange)
	{
		var account = _clientLogic.Accounts.SingleOrDefault(a => a.UserId == userId);
		if (account != null)
		{
			var isLastUser = account.UserId == AppStateSettings.LastUserId;
			await RefreshAccountInfoFromServerAsync(account, isLastUser, notifyOfLicenseChange);
		}
	}

	/// <summary>
	/// Uses the per-user connector from the client logic and the account's own endpoint ID, not the
	/// active _endpoint. Unsuccessful responses are ignored and exceptions are logged and
	/// swallowed, so callers never see a refresh failure.
	/// </summary>
	private async Task RefreshAccountInfoFromServerAsync(Account account, bool isLastUser, bool notifyOfLicenseChange)
	{
		try
		{
			var serverLogicConnector = await _clientLogic.GetServerLogicConnectorAsync(account.UserId);
			var resultResponse = await serverLogicConnector.GetFullAccountInfoAsync(_backendPlatformInfo.MachineSignature);
			if (resultResponse.IsSuccess())
			{
				await ProcessAuthenticationResponseAsync(null, resultResponse.Item, account.EndpointId, null, isLastUser, notifyOfLicenseChange);
			}
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Exception caught while trying to update account info for user ID {account.UserId}: {ex}"));
		}
	}

	public async Task<StringResponse> CreateAccountAsync(
		string source, IPAddress ipAddress, IHeaderDictionary headers,
		string email, string password, string firstName, string lastName,
		string username, bool? newsletter, bool? teamBrainInterest,
		Invitation? invitation, string? startingGroup, Guid? machineSignature)
	{
		// Only the name, credential and newsletter fields are forwarded; the request context,
		// invitation, starting group and machine signature are dropped, and null flags become
		// false.
		return await ServerLogicConnector.CreateAccountAsync(email, password, firstName, lastName, username, newsletter ?? false, teamBrainInterest ?? false, null);
	}

	public Task<StringResponse> CreateExternalAccountAsync(string email, string firstName, string lastName, bool emailVerified = true)
	{
		throw new NotImplementedException();
	}

	public void HandleSuccessfulLogin(Guid userId)
	{
		// No-op in WASM client
	}

	public async Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId)
	{
		// Single throws if the user has no stored account or more than one. The connector is tied
		// to that account and user ID, unlike the shared anonymous one.
		var account = _clientLogic.Accounts.Single(a => a.UserId == userId);
		var remoteClient = _remoteClientFactory.CreateRemoteClient(_endpoint, account);
		var connector = _serverLogicConnectorFactory.GetConnector(remoteClient, userId);
		return await connector.DeleteAccountAsync(userId);
	}

	public async Task<GenericResponse<bool>> DeleteUserRecordAsync(Guid userId)
	{
		throw new NotImplementedException();
	}

	public List<CommonUser> GetAllUsers()
	{
		throw new NotImplementedException();
	}

	public string GenerateLicenseString(Guid userId, string machineSignature)
	{
		throw new NotImplementedException();
	}

	public async Task<BasicResponse> ResendActivationEmailByUserIdAsync(Guid userId, bool useSmtpAlt)
	{
		// useSmtpAlt is not used; the request goes through the shared connector.
		return await ServerLogicConnector.SendVerificationLinkAsync(userId);
	}

	public Task<BasicResponse> ResendActivationEmailByUsernameOrEmailAddressAsync(string usernameOrEmailAddress)
	{
		throw new NotImplementedException();
	}

	public Task<BasicResponse> SendVerificationLinkForEmailAddressChangeAsync(Guid userId, string newEmailAddress)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Returns null for an unknown user ID, because ConvertToCommonUser maps a missing account to
	/// null.
	/// </summary>
	CommonUser? GetUserByIdInternal(Guid userId)
	{
		var account = _clientLogic.Accounts.SingleOrDefault(a => a.UserId == userId);
		return ConvertToCommonUser(account!);
	}

	public CommonUser GetUserById(Guid userId)
	{
		// Can return null despite the non-nullable return type.
		var result = GetUserByIdInternal(userId);

		return result;
	}

	public Task<CommonUser> GetUserByIdAsync(Guid userId)
	{
		var result = GetUserByIdInternal(userId);

		// The null-forgiving operator only silences the nullability warning; a null user still
		// comes back as the task result.
		return Task.FromResult(result)!;
	}

	public CommonUser GetUserByEmailAddress(string emailAddress)
	{
		throw new NotImplementedException();
	}

	public CommonUser GetUserByEmailOrUsername(string emailOrUsername)
	{
		throw new NotImplementedException();
	}

	public Task<bool> VerifyUserAsync(VerificationCode verificationCode)
	{
		throw new NotImplementedException();
	}

	public Task<AccountInfoResponse> GetAccountInfoAsync(Guid userId)
	{
		throw new NotImplementedException();
	}

	public GenericResponse<FullAccountInfo> GetFullAccountInfo(Guid userId, string machineSignature)
	{
		throw new NotImplementedException();
	}

	public void UpdateUser(Guid userId, string firstName, string lastName, string username)
	{
		throw new NotImplementedException();
	}

	public Task SetUserNotesAsync(Guid userId, string notes)
	{
		throw new NotImplementedException();
	}

	public Task<BasicResponse> AdminUpdateUserAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled)
	{
		throw new NotImplementedException();
	}

	public void SetUserOrganizationId(Guid userId, Guid? organizationId, OrganizationRole? organizationRole = null)
	{
		throw new NotImplementedException();
	}

	public void SetUserOrganizationRole(Guid userId, OrganizationRole organizationRole)
	{
		throw new NotImplementedException();
	}

	public void SetUserOrganizationId(Guid userId, Guid? organizationId)
	{
		throw new NotImplementedException();
	}

	public Task<BasicResponse> ProcessNewAccessGrantedAsync(Guid brainId, string brainName, string invitorName, string inviteeEmailAddress)
	{
		throw new NotImplementedException();
	}

	public Task<BasicResponse> SendPasswordResetEmailAsync(string usernameOrEmailAddress, bool useSmtpAlt)
	{
		// useSmtpAlt is ignored and the connector's task is returned without awaiting.
		return ServerLogicConnector.SendPasswordResetEmailAsync(usernameOrEmailAddress);
	}

	public BasicResponse SendTwoFactorAuthEnabledEmail(string emailAddress)
	{
		throw new NotImplementedException();
	}

	public BasicResponse SendTwoFactorAuthDisabledEmail(string emailAddress)
	{
		throw new NotImplementedException();
	}

	public BasicResponse SendTwoFactorAuthUpdatedEmail(string emailAddress)
	{
		throw new NotImplementedException();
	}

	public List<CommonUser> GetUsersByOrganizationId(Guid? organizationId)
	{
		throw new NotImplementedException();
	}

	public void SetUserPassword(Guid userId, string clearTextPassword)
	{
		throw new NotImplementedException();
	}

	public void SetUserTwoFactorAuthSecret(Guid userId, string clearTextSecret)
	{
		throw new NotImplementedException();
	}

	public Task SetUserAuthenticatedAsync(Guid userId, bool isAuthenticated)
	{
		// Delegates directly to the client logic, which holds the authenticated flag for each
		// account.
		return _clientLogic.SetAccountAuthenticatedAsync(userId, isAuthenticated);
	}

	public Task<GenericResponse<CommonUser>> AdminCreateAccountAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled, Guid fromUserId)
	{
		throw new NotImplementedException();
	}

	public Task<(int, List<string>)> ImportUsersAsync(Guid clientId, Guid userId, Guid jobId, string csvPath, Action<string> updateNotification, Action<string, int> updateNotification2)
	{
		throw new NotImplementedException();
	}

	public List<CommonUser> FindUsers(IQueryCollection query)
	{
		throw new NotImplementedException();
	}

	public Task<GenericResponse<AccountStatus>> UpdateAccountStatusAsync(UserSession session)
	{
		throw new NotImplementedException();
	}

	public List<UserGroup> GetGroupsByOrganizationId(Guid? organizationId)
	{
		throw new NotImplementedException();
	}

	public UserGroup? GetGroupById(Guid groupId)
	{
		throw new NotImplementedException();
	}

	public List<Guid> GetGroupIdsByUserId(Guid userId)
	{
		throw new NotImplementedException();
	}

	public bool ShouldSendAccessGrantedEmail(string emailAddress)
	{
		throw new NotImplementedException();
	}

	public bool UpdateLicenseInfo(Guid userId)
	{
		throw new NotImplementedException();
	}
}
