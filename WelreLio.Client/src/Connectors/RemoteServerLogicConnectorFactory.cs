/*
 * Creates server connectors that talk to a remote backend, each wrapping a RemoteClient together
 * with the platform info given at construction. GetConnector ignores userId.
 * GetConnectorWithNoUserAsync first reads the default cloud Endpoint from the local data store,
 * then builds a client for it with a null second argument. The data connection is disposed before
 * the client is created, and the resulting connector is returned with Guid.Empty as the user.
 */
using WelreLio.Client.Data;
using WelreLio.Client.Model;
using WelreLio.Core;

namespace WelreLio.Client.Connectors
{
    public class RemoteServerLogicConnectorFactory : IServerLogicConnectorFactory
    {
        private readonly IClientDataConnectionManager clientDataConnectionManager;
        private readonly RemoteClientFactory remoteClientFactory;
        
        private readonly BackendPlatformInfo _backendPlatformInfo;
        public RemoteServerLogicConnectorFactory(IClientDataConnectionManager clientDataConnectionManager,
                                                 RemoteClientFactory remoteClientFactory,
                                                 BackendPlatformInfo backendPlatformInfo)
        {
            this.clientDataConnectionManager = clientDataConnectionManager;
            this.remoteClientFactory         = remoteClientFactory;
            _backendPlatformInfo = backendPlatformInfo;
        }

        public ServerLogicConnectorBase GetConnector(RemoteClient remoteClient, Guid userId)
        {
            return new RemoteServerLogicConnector(remoteClient, _backendPlatformInfo);
        }

        public async Task<ServerLogicConnectorBase> GetConnectorWithNoUserAsync()
        {
            Endpoint endpoint;
            await using (var conn = clientDataConnectionManager.GetConnection())
            {
                endpoint = await conn.GetAsync<Endpoint>(Endpoint.ENDPOINT_DEAULT_CLOUD);
            }
            var client   = remoteClientFactory.CreateRemoteClient(endpoint, null);
            
            return GetConnector(client, Guid.Empty);
        }
    }
}
