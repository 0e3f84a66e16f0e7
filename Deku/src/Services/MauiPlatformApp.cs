/*
 * Exposes app-level state through IPlatformApp, using the main page locator and the static App
 * helpers.
 */
using Deku.Services.Platform;

namespace Deku.Services;

/// <summary>
/// MAUI implementation of IPlatformApp.
/// Wraps MAUI's App.Current and Window APIs.
/// </summary>
public class MauiPlatformApp : IPlatformApp
{
    private readonly MainPageLocator _mainPageLocator;

    public MauiPlatformApp(MainPageLocator mainPageLocator)
    {
        _mainPageLocator = mainPageLocator;
    }

    public bool IsPackaged => Deku.Utilities.IsPackaged();

    /// <summary>
    /// Null when the locator has no current main page.
    /// </summary>
    public IPlatformWindow? LastActiveWindow => _mainPageLocator.Current?.PlatformWindow;

    public void SetLastWindowToReceiveInput(IMainPage mainPage, string inputType)
    {
        // Other IMainPage implementations are ignored.
        if (mainPage is MainPage mauiMainPage)
        {
            App.SetLastWindowToReceiveInput(mauiMainPage, inputType);
        }
    }
}
