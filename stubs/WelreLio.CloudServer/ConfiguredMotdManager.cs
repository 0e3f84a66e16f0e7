// Part of the cloud server stand-in (see Program.cs): the messages of the day, as listed in the
// setting CloudServer:MotdMessages (none unless set).
using WelreLio.Cloud.Core;
using WelreLio.Core.AI;
using WelreLio.Core.Model.Api;

namespace WelreLio.CloudServer;

public sealed class ConfiguredMotdManager(IConfiguration configuration) : IMotdManager
{
    public List<MotdMessageInfo> GetActiveMessages(AiPlatform platform, Version applicationVersion)
    {
        return configuration.GetSection("CloudServer:MotdMessages").Get<List<MotdMessageInfo>>() ?? [];
    }
}
