/*
 * Connects the external-login flow and external-identity management to the server logic
 * connectors. ExchangeAsync builds a fresh connector for the user manager's current endpoint, with
 * Guid.Empty as its user id, and trades the external ID token for an exchange result. The link,
 * list and delete methods instead use the connector that client logic keeps for the user id in the
 * client info.
 */
using WelreLio.Client;
using WelreLio.Cloud.Core;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using VulcanShared.Model;
using VulcanShared.Services.ExternalAuth;

namespace Deku.Services;

public class DekuExternalAuthExchangeService
	:IExternalAuthExchangeService
{
	private readonly IClientLogic _clientLogic;
	private readonly RemoteClientFactory _remoteClientFactory;
	private readonly global::WelreLio.Client.Connectors.IServerLogicConnectorFactory _serverLogicConnectorFactory;
	private readonly IUserManager _userManager;
	private readonly VulcanClientInfo _clientInfo;

	public DekuExternalAuthExchangeService(
		IClientLogic clientLogic,
		RemoteClientFactory remoteClientFactory,
		global::WelreLio.Client.Connectors.IServerLogicConnectorFactory serverLogicConnectorFactory,
		IUserManager userManager,
		VulcanClientInfo clientInfo)
	{
		_clientLogic = clientLogic;
		_remoteClientFactory = remoteClientFactory;
		_serverLogicConnectorFactory = serverLogicConnectorFactory;
		_userManager = userManager;
		_clientInfo = clientInfo;
	}

	public async Task<ExternalLoginExchangeResult> ExchangeAsync(
		ExternalLoginResult loginResult)
	{
		var serverEndpoint = await _clientLogic.GetEndpointByIdAsync(_userManager.EndpointId);
		// Unlike the other methods, this connector is not taken from client logic but built
		// directly from the endpoint, with no user id attached.
		var remoteClient = _remoteClientFactory.CreateRemoteClient(serverEndpoint, null);
		var connector = _serverLogicConnectorFactory.GetConnector(remoteClient, Guid.Empty);

		var exchangeResponse = await connector.ExchangeExternalAuth0TokenAsync(loginResult.IdToken);

		// The raw connector response, success or error, is converted here rather than checked
		// first.
		return ExternalLoginExchangeResult.FromResponse(exchangeResponse);
	}

	public async Task<BasicResponse> LinkExternalIdentityAsync(Guid pendingLinkStateId)
	{
		var connector = await this.GetAuthenticatedConnectorAsync();
		return await connector.LinkExternalIdentityAsync(pendingLinkStateId);
	}

	public async Task<GenericResponse<List<ExternalIdentityInfo>>> GetExternalIdentitiesAsync()
	{
		var connector = await this.GetAuthenticatedConnectorAsync();
		return await connector.GetExternalIdentitiesAsync();
	}

	public async Task<BasicResponse> DeleteExternalIdentityAsync(Guid identityId)
	{
		var connector = await this.GetAuthenticatedConnectorAsync();
		return await connector.DeleteExternalIdentityAsync(identityId);
	}

	/// <summary>
	/// Every call depends on _clientInfo.UserId, fixed at construction, so these methods always act
	/// for that one user.
	/// </summary>
	private async Task<global::WelreLio.Client.Connectors.ServerLogicConnectorBase> GetAuthenticatedConnectorAsync()
	{
		return await _clientLogic.GetServerLogicConnectorAsync(_clientInfo.UserId);
	}
}
