using System.IO.Compression;
using CommunityToolkit.Maui.ApplicationModel;
using CommunityToolkit.Maui.Core;
using DotNet.Globbing;
using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using SkiaSharp;
using WelreLio.Client.Model;
using WelreLio.Cloud.ApiKeys;
using WelreLio.Cloud.Core;
using WelreLio.Cloud.DataExchange;
using WelreLio.Cloud.Management;
using WelreLio.Cloud.UserManagement;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Cloud.Utils;
using WelreLio.Core;
using WelreLio.Core.Api;
using WelreLio.Core.Api.Factories;
using WelreLio.Core.CloudLogin.TfaLogin;
using WelreLio.Core.Exceptions;
using WelreLio.Core.Graph.Memory;
using WelreLio.Core.Graph.Memory.Serialization;
using WelreLio.Core.Graph.Search;
using WelreLio.Core.Optionals;
using WelreLio.Core.Thought;
using WelreLio.Core.Thought.AttachmentsLookup;
using WelreLio.Core.Thought.AttributeSafeValues;
using WelreLio.Core.Thought.ExportLookup;
using WelreLio.Core.Utils;
using WelreLio.Search;
using WelreLio.SkiaCommon;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using WelreLio.Sys.TaskHandling;
using Venus;
using Venus.Commands;
using Venus.Model;
using Venus.Search.Commands.Search;
using Venus.Search.Settings;
using Plugin.StoreReview;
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
        // Hidden when configuration disables it or nobody is logged in. Either condition alone is
        // enough to hide it.
        bool hide =
            InteractionManager.VulcanConfiguration.DisableBrainBox // Disabled via configuration
            || !InteractionManager.ClientInfo.IsLoggedIn;

        return Task.FromResult(!hide);
    }

    public override Task<bool> CanExecuteAsync()
    {
        // Parses the full current URI; only the path is compared, so a query string does not
        // affect the check.
        Uri uri = new Uri(InteractionManager.NavigationManager.Uri);

        // Disabled while already on "/brainbox", so the user cannot navigate to the same page
        // twice.
        return Task.FromResult(uri.AbsolutePath != "/brainbox");
    }

    protected override async Task ExecuteAsync()
    {
        // With a brain open, the box is shown as a dialog over it, and no navigation happens.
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
