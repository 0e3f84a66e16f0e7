/*
 * Opens the API keys dialog asynchronously. It does so only for verified accounts on the Vulcan
 * backend that are allowed pro services and are not on an enterprise server. The same test gates
 * both visibility and execution, and the command is kept off the toolbar.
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

public class ApiKeysCommand : VulcanCommandBaseAsync
{
    static ApiKeysCommand()
    {
        CommandBase.Ids[typeof(ApiKeysCommand)] = "Account.ApiKeys";
    }

    public ApiKeysCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    public override bool IsVisible()
    {
        // All four conditions must hold. A missing account counts as unverified, so anonymous
        // users never see the command.
        if (
            InteractionManager.BackendPlatformInfo.IsVulcan
            && (InteractionManager.ClientInfo.Account?.IsVerified ?? false)
            && InteractionManager.ClientInfo.AllowProServices
            && !IsEnterpriseServer
        )
        {
            return true;
        }

        return false;
    }

    public override bool CanExecute()
    {
        return IsVisible();
    }

    /// <summary>
    /// Returns false, so this command is not offered as a toolbar item.
    /// </summary>
    public override bool IsAllowedOnToolbar => false;

    protected override async Task ExecuteAsync()
    {
        await InteractionManager.PageContainer.ShowApiKeysDialogAsync();
    }
}
