/*
 * Acts as both login and logout, and the title follows the login state. Logging out closes other
 * windows and tabs, ends the session and goes to /login. Logging in goes to /login with the
 * current location as returnUrl. Both paths use the same three-way navigation choice: circuit
 * message bus, page context handler, or NavigationManager.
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

public class LogOutCommand : VulcanCommandBaseAsync
{
    private readonly IDeviceSettings _deviceSettings;
    private readonly ICircuitMessageBus _circuitMessageBus;
    private readonly ICircuitContext _circuitContext;
    private readonly IWindowManager _windowManager;

    static LogOutCommand()
    {
        CommandBase.Ids[typeof(LogOutCommand)] = "Account.LogOut";
    }

    public LogOutCommand(VulcanInteractionManager interactionManager)
        : base(interactionManager)
    {
        // Each service is optional and may be null, and every use below checks for that first.
        _deviceSettings = interactionManager.ServiceProvider?.GetService<IDeviceSettings>();
        _circuitMessageBus = interactionManager.ServiceProvider?.GetService<ICircuitMessageBus>();
        _circuitContext = interactionManager.ServiceProvider?.GetService<ICircuitContext>();
        _windowManager = interactionManager.ServiceProvider?.GetService<IWindowManager>();
    }

    private bool IsLoggedIn => InteractionManager.ClientInfo.IsLoggedIn;

    public override string Title()
    {
        if (IsLoggedIn)
        {
            return Localizer[LocalizationId];
        }
        else
        {
            return Localizer["Commands.Account.Login"];
        }
    }

    protected override async Task ExecuteAsync()
    {
        Uri uri = new Uri(InteractionManager.NavigationManager.Uri);

        // Lowercasing the path lets /Login and /login both count as the login page.
        string uriLower = uri.AbsolutePath.ToLower();

        if (IsLoggedIn)
        {
            // A logged-in user who is already on the login page is left alone: no logout and no
            // navigation happens.
            if (!uriLower.StartsWith("/login"))
            {
                if (_windowManager != null)
                {
                    // Other windows and tabs are closed before LogoutAsync, keeping the current
                    // window by its id, or 0 when there is no circuit context.
                    await _windowManager.CloseOtherWindowsAndTabsAsync(_circuitContext?.WindowId ?? 0);
                }

                await InteractionManager.ClientInfo.LogoutAsync();

                string loginUrl = "/login";
                // On a multi-circuit backend, the navigation is published to the main window over
                // the bus. Otherwise the page context handler opens it in the current tab, and
                // with neither, NavigationManager navigates directly.
                if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
                {
                    _circuitMessageBus.Publish("toolbar-click:navigate", loginUrl, _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
                }
                else if (InteractionManager.PageContext != null)
                {
                    await InteractionManager.HandleNavigateToBrainAsync(
                        new NavigateToBrainEventArgs(loginUrl, forceUseCurrentTab: true)
                    );
                }
                else
                {
                    InteractionManager.NavigationManager.NavigateTo(loginUrl);
                }
            }
        }
        else
        {
            // PathAndQuery is escaped as one data string. For example, /brains?x=1 becomes
            // /login?returnUrl=%2Fbrains%3Fx%3D1, so its own query cannot merge with the login
            // URL's.
            string loginUrl = "/login?returnUrl=" + Uri.EscapeDataString(uri.PathAndQuery);

            if (BackendPlatformInfo.IsMultiCircuit && _circuitMessageBus != null)
            {
                _circuitMessageBus.Publish("toolbar-click:navigate", loginUrl, _circuitContext?.WindowId ?? 0, CircuitMessageSource.MainWindow);
            }
            else if (InteractionManager.PageContext != null)
            {
                await InteractionManager.HandleNavigateToBrainAsync(
                    new NavigateToBrainEventArgs(loginUrl, forceUseCurrentTab: true)
                );
            }
            else
            {
                InteractionManager.NavigationManager.NavigateTo(loginUrl);
            }
        }
    }
}
