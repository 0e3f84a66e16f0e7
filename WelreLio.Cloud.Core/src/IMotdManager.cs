using WelreLio.Core.AI;
using WelreLio.Core.Model.Api;

namespace WelreLio.Cloud.Core;

/// <summary>
/// The server's own source of messages of the day. Where it is registered, MotdService
/// (VulcanShared) reads the messages from it instead of asking the server.
/// </summary>
public interface IMotdManager
{
    /// <summary>The messages to show now on the platform and application version.</summary>
    List<MotdMessageInfo> GetActiveMessages(AiPlatform platform, Version applicationVersion);
}
