/*
 * Sends administrators on the Vulcan backend to the /server-health page. The command cannot be
 * bound to keys or reconfigured, and it has no enablement rule of its own beyond what its base
 * class provides.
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

public class ServerHealthCommand : VulcanCommandBase
{
    static ServerHealthCommand()
    {
        CommandBase.Ids[typeof(ServerHealthCommand)] = "Account.ServerHealth";
    }

    public override bool IsKeyboardBindable => false;

    public override bool IsReconfigurable => false;

    public override bool IsVisible()
    {
        // The backend check and AllowAdmin must both hold, so other users do not see the entry.
        return InteractionManager.BackendPlatformInfo.IsVulcan && AllowAdmin;
    }

    public ServerHealthCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
    }

    protected override void Execute()
    {
        InteractionManager.NavigationManager.NavigateTo("/server-health");
    }
}
