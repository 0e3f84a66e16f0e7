/*
 * Opens the video tutorials web page for the current platform and application version.
 */
using System.IO.Compression;
using CommunityToolkit.Maui.Core;
using DotNet.Globbing;
using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;
using WelreLio.Client.Model;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Core;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Venus;
using Venus.Model;
using Plugin.StoreReview;
using VulcanShared.Pages;
using ICircuitMessageBus = VulcanShared.Services.ICircuitMessageBus;
using CircuitMessageSource = VulcanShared.Services.CircuitMessageSource;
using ICircuitContext = VulcanShared.Services.ICircuitContext;

namespace VulcanShared.Commands;

public class TutorialsCommand : VulcanCommandBase
{
    static TutorialsCommand()
    {
        CommandBase.Ids[typeof(TutorialsCommand)] = "Account.VideoTutorials";
    }

    public TutorialsCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    protected override void Execute()
    {
        // The platform name starts as the OS type's enum name and is replaced by Vulcan on that
        // backend, so every Vulcan client sends the same value regardless of its OS.
        string platform = BackendPlatformInfo.OsType.ToString();

        if (BackendPlatformInfo.IsVulcan)
        {
            platform = "Vulcan";
        }

        // The URL carries platform and version as query parameters, and neither value is escaped.
        string platformtutorialUrl =
            "https://vendor.example/app/tutorials?platform="
            + platform
            + "&version="
            + BackendPlatformInfo.ApplicationVersion;

        // The open request is not awaited, so Execute returns at once.
        UrlOpener.OpenUrlAsync(platformtutorialUrl);
    }
}
