/*
 * Opens the notifications dialog and marks new notifications as seen. It is shown and enabled only
 * while the client has notifications, and its title includes their count. On layouts without the
 * desktop UI, the drawers are hidden before the dialog opens.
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
        // Visibility and enablement use the same test, and both are false when ClientInfo is null.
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
        // The count is formatted into the localized title. For example, with 3 notifications the
        // format string receives 3.
        return Localizer.Format(
            "Commands.Account.ShowNotifications",
            InteractionManager.ClientInfo.NotificationsCount
        );
    }

    protected override void Execute()
    {
        if (!InteractionManager.PageContainer.ShouldRenderDesktopUI)
        {
            // Only non-desktop layouts close their drawers. Desktop layouts leave them as they
            // are.
            InteractionManager.PageContainer.HideDrawers();
        }

        // Mark all new notifications as seen
        InteractionManager.ClientInfo.HideAllNotifications();

        InteractionManager.PageContainer.ShowNotificationsDialog();
    }
}
