using DekuCommon;
using Deku.Services;
using Deku.Services.Services;
using Vulcan.Model;
using VulcanShared.Model;
using WelreLio.Core;
using WelreLio.Core.FileSystem;
using WelreLio.Sys.Logging;

namespace Deku;

/// <summary>
/// Takes the items other apps shared with Deku (the share data set the platform leaves for the
/// app) into the user's BrainBox once a user is logged in. Initialize registers it with the native
/// handlers, which read the shared data and hand it here when the app comes to the foreground and
/// when a user logs in.
/// </summary>
public class ShareExtensionProcessor
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.ShareExtensionProcessor");
    private readonly INativeHandlers _nativeHandlers;
    private readonly VulcanClientInfo _clientInfo;
    private readonly EventBus _eventBus;
    private readonly MetaBrainManager _metaBrainManager;
    private readonly BrainBoxFileImporter _brainBoxFileImporter;
    private readonly CoreFilePathResolver _filePathResolver;

    public ShareExtensionProcessor(INativeHandlers nativeHandlers, VulcanClientInfo clientInfo, EventBus eventBus, MetaBrainManager metaBrainManager,
        BrainBoxFileImporter brainBoxFileImporter, CoreFilePathResolver filePathResolver)
    {
        _nativeHandlers = nativeHandlers;
        _clientInfo = clientInfo;
        _eventBus = eventBus;
        _metaBrainManager = metaBrainManager;
        _brainBoxFileImporter = brainBoxFileImporter;
        _filePathResolver = filePathResolver;
    }

    public void Initialize()
    {
        _nativeHandlers.SetupShareExtensionProcessor(this);
        _eventBus.SubscribeToGlobalStatus((_, e) => e.Type == GlobalStatusEventArgs.EventType.WillEnterForeground
            ? _nativeHandlers.CheckForPendingShareDataAsync() : Task.CompletedTask);
        _eventBus.SubscribeToAccountChanged(_clientInfo.ClientId, (_, e) => e.NewUserId == Guid.Empty
            ? Task.CompletedTask : _nativeHandlers.CheckForPendingShareDataAsync());
    }

    /// <summary>
    /// True when the shared items were taken; false leaves them for a later call (for example
    /// after login). A web address is filed in the BrainBox as a link named by the share; a shared
    /// file is copied in, as "send to BrainBox" copies files, and shared text that is no address
    /// is copied in as a text file.
    /// </summary>
    public async Task<bool> ProcessAsync(SharedDataSet sharedDataSet)
    {
        if (sharedDataSet.SharedDataList == null || sharedDataSet.SharedDataList.Count == 0)
            return true;

        sharedDataSet.RemoveDuplicates();
        if (!_clientInfo.IsLoggedIn)
            return false;

        var files = new List<string>();
        foreach (var sharedData in sharedDataSet.SharedDataList)
        {
            if (Uri.TryCreate(sharedData.Url, UriKind.Absolute, out var uri) && uri.IsFile)
                files.Add(uri.LocalPath);
            else if (uri == null || uri.Host.Length == 0)
            {
                var textFile = _filePathResolver.ResolveTempFilePath(Guid.NewGuid().ToString("N"), "Shared text.txt");
                await File.WriteAllTextAsync(textFile, sharedData.Url);
                files.Add(textFile);
            }
            else
            {
                var response = await _metaBrainManager.AttachUrlToInboxAsync(_clientInfo.UserId, sharedData.Name, sharedData.Url);
                if (!response.IsSuccess())
                    logger.Error(LogMessage.Create($"Shared web address {sharedData.Url} was not filed: {string.Join("; ", response.Errors)}"));
            }
        }
        if (files.Count > 0)
            await _brainBoxFileImporter.AddFilesToBrainBoxAsync(files);
        return true;
    }
}
