
namespace WelreLio.Client.Connectors;

/// <summary>
/// GetConnector returns synchronously, but the no-user variant is async and must be awaited before
/// the connector can be used.
/// </summary>
public interface IServerLogicConnectorFactory {
	/// <summary>
	/// If the server is not on this machine, the userId param will be ignored and the userId from the DAL will be used instead.
	/// It needs to be "global" because desktop and browsers may both be used with the same server.
	/// </summary>
	ServerLogicConnectorBase GetConnector(RemoteClient remoteClient, Guid userId);

	// This is for the OpenThoughtServiceImpl. There's no good way to know the user ID in advance, but not a problem because
	// at that point we aren't doing anything "real" other than opening the thought (which uses the local data anyway).
	Task<ServerLogicConnectorBase> GetConnectorWithNoUserAsync();
}
