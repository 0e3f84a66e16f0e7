/*
 * Sends members of an organization to the team brain management page. Visibility needs a client
 * account, a user with an OrganizationId, and a deployment that is not an enterprise server, and
 * enablement reuses that test.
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

public class TeamBrainManagementCommand : VulcanCommandBase
{
    static TeamBrainManagementCommand()
    {
        CommandBase.Ids[typeof(TeamBrainManagementCommand)] = "Account.TeamBrainManagement";
    }

    public TeamBrainManagementCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        Account? account = InteractionManager.ClientInfo.Account;
        CommonUser? user = InteractionManager.User;

        // Account and user are read separately, so a user without an organization, or without an
        // account on the client, does not see the command.
        return account != null
            && user != null
            && user.OrganizationId != null
            && !IsEnterpriseServer;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    protected override void Execute()
    {
        InteractionManager.NavigationManager.NavigateTo("/account/teambrain-management");
    }
}
