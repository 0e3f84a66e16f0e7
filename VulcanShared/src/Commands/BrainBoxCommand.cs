/*
 * Hidden when configuration disables the brain box or no one is logged in. It is disabled while
 * /brainbox is already the current page. When no brain's dialogs are active, it navigates through
 * the interaction manager's brain navigation handler and passes along the IsVulcan flag.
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

/// <summary>
/// Shows welrelio box, either through the open brain's dialogs or by navigating to its page.
/// </summary>
public class BrainBoxCommand : VulcanCommandBaseFullyAsync
{
    static BrainBoxCommand()
    {
        CommandBase.Ids[typeof(BrainBoxCommand)] = "View.ShowBrainBox";
    }

    public BrainBoxCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override Task<bool> IsVisibleAsync()
    {
        // The configuration switch and the login state are both read afresh each time visibility
        // is asked for.
        bool hide =
            InteractionManager.VulcanConfiguration.DisableBrainBox // Disabled via configuration
            || !InteractionManager.ClientInfo.IsLoggedIn;

        return Task.FromResult(!hide);
    }

    public override Task<bool> CanExecuteAsync()
    {
        // NavigationManager.Uri is absolute, so comparing only AbsolutePath ignores the query. For
        // example, a current address ending in /brainbox?x=1 still disables the command. The
        // comparison is case-sensitive.
        Uri uri = new Uri(InteractionManager.NavigationManager.Uri);

        return Task.FromResult(uri.AbsolutePath != "/brainbox");
    }

    protected override async Task ExecuteAsync()
    {
        if (InteractionManager.ActiveBrainDialogs != null)
        {
            InteractionManager.ActiveBrainDialogs.ShowBrainBox();
        }
        else
        {
            await InteractionManager.HandleNavigateToBrainAsync(
                new NavigateToBrainEventArgs("/brainbox", BackendPlatformInfo.IsVulcan)
            );
        }
    }
}
