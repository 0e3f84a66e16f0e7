/*
 * Sends the user to the brains list at /brains. Three optional services are looked up once in the
 * constructor. Visibility admits logged-out users only when device settings allow offline access,
 * and the command is disabled while /brains is already shown. Execution picks one of three
 * navigation routes.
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

public class BrainsListCommand : VulcanCommandBaseAsync
{
    private readonly IDeviceSettings _deviceSettings;
    private readonly ICircuitMessageBus _circuitMessageBus;
    private readonly ICircuitContext _circuitContext;

    static BrainsListCommand()
    {
        CommandBase.Ids[typeof(BrainsListCommand)] = "Account.BrainsList";
    }

    public BrainsListCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        // GetService returns null for an unregistered service, and ?. yields null when there is no
        // provider, so any of these fields may be null.
        _deviceSettings = interactionManager.ServiceProvider?.GetService<IDeviceSettings>();
        _circuitMessageBus = interactionManager.ServiceProvider?.GetService<ICircuitMessageBus>();
        _circuitContext = interactionManager.ServiceProvider?.GetService<ICircuitContext>();
    }

    public override bool IsVisible()
    {
        if (!InteractionManager.ClientInfo.IsLoggedIn)
        {
            // Logged-out users see the command only when offline access is enabled. Without device
            // settings, the answer is false.
            return _deviceSettings?.AllowOfflineAccess ?? false;
        }

        return true;
    }

    public override bool CanExecute()
    {
        Uri uri = new Uri(InteractionManager.NavigationManager.Uri);

        return uri.AbsolutePath != "/brains";
    }

    protected override async Task ExecuteAsync()
    {
        // Routes are tried in priority order. On a multi-circuit backend, the path is published on
        // the circuit message bus for the main window, using window id 0 when there is no circuit
        // context. Otherwise the page context handler navigates. If neither is available,
        // NavigationManager navigates directly.
        if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
        {
            _circuitMessageBus.Publish("toolbar-click:navigate", "/brains", _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
        }
        else if (InteractionManager.PageContext != null)
        {
            await InteractionManager.HandleNavigateToBrainAsync(
                new NavigateToBrainEventArgs("/brains", BackendPlatformInfo.IsVulcan));
        }
        else
        {
            InteractionManager.NavigationManager.NavigateTo("/brains");
        }
    }
}
