/*
 * Would tell each notification model it was removed and then clear the client's notifications with
 * ClearNotifications(true). As written, CanExecute returns false and visibility follows it, so the
 * command is both hidden and disabled.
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

public class ClearNotificationsCommand : VulcanCommandBase
{
    static ClearNotificationsCommand()
    {
        CommandBase.Ids[typeof(ClearNotificationsCommand)] = "Account.ClearNotifications";
    }

    public ClearNotificationsCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // Visibility is tied to CanExecute, so the two stay in step.
        return CanExecute();
    }

    public override bool CanExecute()
    {
        return false;
    }

    protected override void Execute()
    {
        foreach (VenusNotification notifModel in InteractionManager.ClientInfo.Notifications)
        {
            notifModel.NotificationRemoved();
        }

        InteractionManager.ClientInfo.ClearNotifications(true);
    }
}
