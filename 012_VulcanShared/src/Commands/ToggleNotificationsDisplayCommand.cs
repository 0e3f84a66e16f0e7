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
/// Opens the notifications dialog, and is available only while notifications exist.
/// </summary>
public class ToggleNotificationsDisplayCommand : VulcanCommandBase
{
    static ToggleNotificationsDisplayCommand()
    {
        CommandBase.Ids[typeof(ToggleNotificationsDisplayCommand)] =
            "Account.ToggleNotificationsDisplay";
    }

    public ToggleNotificationsDisplayCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // Guards against a null ClientInfo here, though Title does not.
        return
            InteractionManager.ClientInfo != null
            && InteractionManager.ClientInfo.HasNotifications;
    }

    public override bool CanExecute()
    {
        return
            InteractionManager.ClientInfo != null
            && InteractionManager.ClientInfo.HasNotifications;
    }

    public override string Title()
    {
        // The title includes the current count, so it changes as notifications arrive.
        return Localizer.Format(
            "Commands.Account.ShowNotifications",
            InteractionManager.ClientInfo.NotificationsCount
        );
    }

    protected override void Execute()
    {
        // On mobile layouts the drawers are closed first, so the dialog is not hidden behind them.
        if (!InteractionManager.PageContainer.ShouldRenderDesktopUI)
        {
            InteractionManager.PageContainer.HideDrawers();
        }

        // Mark all new notifications as seen
        InteractionManager.ClientInfo.HideAllNotifications();

        // The notifications are hidden before the dialog opens.
        InteractionManager.PageContainer.ShowNotificationsDialog();
    }
}
