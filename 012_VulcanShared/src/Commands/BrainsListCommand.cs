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
/// Navigates to the brains list. When logged out it is visible only if offline access is allowed.
/// </summary>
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
        // The services may be absent, because the provider or the service can be null. Every use
        // below checks for null first.
        _deviceSettings = interactionManager.ServiceProvider?.GetService<IDeviceSettings>();
        _circuitMessageBus = interactionManager.ServiceProvider?.GetService<ICircuitMessageBus>();
        _circuitContext = interactionManager.ServiceProvider?.GetService<ICircuitContext>();
    }

    public override bool IsVisible()
    {
        if (!InteractionManager.ClientInfo.IsLoggedIn)
        {
            // A missing device settings service means offline access is off.
            return _deviceSettings?.AllowOfflineAccess ?? false;
        }

        return true;
    }

    public override bool CanExecute()
    {
        Uri uri = new Uri(InteractionManager.NavigationManager.Uri);

        // Disabled when the path is already "/brains".
        return uri.AbsolutePath != "/brains";
    }

    protected override async Task ExecuteAsync()
    {
        // In multi-circuit mode the navigation is published to the main window, tagged with this
        // window's id. A missing context uses id 0.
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
