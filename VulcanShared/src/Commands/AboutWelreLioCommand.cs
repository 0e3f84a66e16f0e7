/*
 * Registers the About command under a fixed id and, when run, asks the page container to open the
 * About dialog. It sets no visibility or enablement rules of its own, so those come from
 * VulcanCommandBase.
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

public class AboutWelreLioCommand : VulcanCommandBase
{
    static AboutWelreLioCommand()
    {
        // The static constructor runs once before the type is first used. It fills the shared
        // type-to-id map so that other code can look up the command by id.
        CommandBase.Ids[typeof(AboutWelreLioCommand)] = "Account.AboutWelreLio";
    }

    public AboutWelreLioCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    protected override void Execute()
    {
        InteractionManager.PageContainer.ShowAboutDialog();
    }
}
