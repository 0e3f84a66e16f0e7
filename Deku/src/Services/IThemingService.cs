/*
 * Declares theming setup for a BlazorWebView handler and asynchronous system-bar styling for a
 * MainPage.
 */
using Ixlerio.View;
using Keza.View;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Deku.Services;

public interface IThemingService
{
    void SetupAppThemeOptions(BlazorWebViewHandler handler);
    void SetupOverscrollBehavior(BlazorWebViewHandler handler);
    /// <summary>
    /// Callers may omit the theme, so implementations then receive null.
    /// </summary>
    Task SetSystemBarsAsync(MainPage mainPage, Theme theme = null);
}
