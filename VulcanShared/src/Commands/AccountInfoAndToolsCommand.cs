/*
 * Offers the account dialog only to signed-in users whose account is verified. Visibility and
 * enablement share one check, and running the command asks the page container to show that dialog.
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

public class AccountInfoAndToolsCommand : VulcanCommandBase
{
    static AccountInfoAndToolsCommand()
    {
        CommandBase.Ids[typeof(AccountInfoAndToolsCommand)] = "Account.AccountInfoAndTools";
    }

    public AccountInfoAndToolsCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // A null Account, meaning no signed-in account, falls through the ?? operator to false, so
        // the command stays hidden instead of throwing.
        return InteractionManager.ClientInfo.Account?.IsVerified ?? false;
    }

    public override bool CanExecute()
    {
        // Enablement is the same test as visibility, so the two cannot disagree.
        return IsVisible();
    }

    protected override void Execute()
    {
        InteractionManager.PageContainer.ShowAccountDialog();
    }
}
