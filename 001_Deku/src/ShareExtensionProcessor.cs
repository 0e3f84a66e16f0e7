using DekuCommon;
using Deku.Services;
using VulcanShared.Model;
using WelreLio.Sys.Logging;

namespace Deku;

/// <summary>
/// Takes the items other apps shared with Deku (the share data set the platform leaves for the
/// app) once a user is logged in. Initialize registers it with the native handlers, which read the
/// shared data and hand it here.
/// </summary>
public class ShareExtensionProcessor
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.ShareExtensionProcessor");
    private readonly INativeHandlers _nativeHandlers;
    private readonly VulcanClientInfo _clientInfo;

    public ShareExtensionProcessor(INativeHandlers nativeHandlers, VulcanClientInfo clientInfo)
    {
        _nativeHandlers = nativeHandlers;
        _clientInfo = clientInfo;
    }

    public void Initialize()
    {
        _nativeHandlers.SetupShareExtensionProcessor(this);
    }

    /// <summary>
    /// True when the shared items were taken; false leaves them for a later call (for example
    /// after login).
    /// </summary>
    public Task<bool> ProcessAsync(SharedDataSet sharedDataSet)
    {
        if (sharedDataSet.SharedDataList == null || sharedDataSet.SharedDataList.Count == 0)
            return Task.FromResult(true);

        sharedDataSet.RemoveDuplicates();
        if (!_clientInfo.IsLoggedIn)
            return Task.FromResult(false);

        // Where shared items go in the user's brains is not written yet: they stay for later.
        foreach (var sharedData in sharedDataSet.SharedDataList)
            logger.Info(LogMessage.Create($"Shared item waiting: {sharedData.Name} {sharedData.Url}"));
        return Task.FromResult(false);
    }
}
