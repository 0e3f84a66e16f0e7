/*
 * Contract supplying server data connections, labelled with the calling member's name, and sync
 * connections.
 */
namespace WelreLio.Cloud.Core.Data
{
    public interface IServerDataConnectionManager
    {
        ServerDataConnection GetConnection([System.Runtime.CompilerServices.CallerMemberName] string callerName = "");
        SyncDataConnection GetSyncConnection();
    }
}
