/*
 * Applies the app's light or dark look on Android: the Blazor WebView background, overscroll, the
 * MAUI app theme, and the colours and icon styles of the status and navigation bars.
 * SetSystemBarsAsync picks a target theme and colours from the user's window theme setting, a page
 * theme passed in, or the theme stored in the page's local storage. It then moves to the main
 * thread, syncs Application.UserAppTheme and repaints the bars. Background colours come from the
 * DarkBgColor and LightBgColor app resources, unless a page theme supplies an explicit one.
 */
using Android.Graphics;
using Android.Views;
using AndroidX.AppCompat.App;
using Deku.Platforms.Android;
using Deku.Services;
using Ixlerio.View;
using Keza.View;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using WelreLio.Core.Model;
using Venus.Utilities;
using VulcanShared.Control;
using VulcanShared.Model;
using Application = Microsoft.Maui.Controls.Application;
using View = Android.Views.View;

namespace Deku.Services
{
    public class ThemingService : IThemingService
    {
        private readonly VulcanClientInfo _clientInfo;
        private readonly PageContainerLocator _pageContainerLocator;

        public ThemingService(VulcanClientInfo clientInfo, PageContainerLocator pageContainerLocator)
        {
            _clientInfo = clientInfo;
            _pageContainerLocator = pageContainerLocator;
        }
        
        public void SetupAppThemeOptions(BlazorWebViewHandler handler)
        {
            // Takes the resource colour for the current requested theme, converts it to hex and
            // parses it as an Android colour for the native WebView.
            var color = Android.Graphics.Color.ParseColor((GetCurrentRequestedAppTheme() == AppTheme.Dark
                ? Application.Current.Resources["DarkBgColor"] as Microsoft.Maui.Graphics.Color
                : Application.Current.Resources["LightBgColor"] as Microsoft.Maui.Graphics.Color)?.ToHex());
            handler.PlatformView.SetBackgroundColor(color);
        }
        
        public void SetupOverscrollBehavior(BlazorWebViewHandler handler)
        {
            // Turns off the WebView's native overscroll effect at its edges.
            handler.PlatformView.OverScrollMode = OverScrollMode.Never;
        }

        /// <summary>
        /// With a System window theme, a given page theme wins over the stored web theme. A Light
        /// setting forces Light, and Dark forces Dark.
        /// </summary>
        public async Task SetSystemBarsAsync(Deku.MainPage mainPage, Theme? contentAreaTheme = null)
        {
            // Local storage is read only when following the OS with no page theme, and its value
            // is used only when it is exactly "Dark" or "Light".
            var latestTheme = "";
            if (_clientInfo.UserSettings.DekuWindowTheme == WindowTheme.FollowOS && contentAreaTheme == null)
            {
                latestTheme = await _pageContainerLocator.Current.LocalStorage.GetAsync<string>("theme");
            }

            string? bgHexColorRgba = null;
            string? fgHexColorRgba = null;
            bool? isDark = null;
            AppTheme targetAppTheme = AppTheme.Unspecified;

            // For FollowOS, a page theme supplies the colours and its background decides dark or
            // light; failing that, a stored "Dark" or "Light" decides. Otherwise isDark stays null
            // and the target stays Unspecified, so the system theme decides later.
            if (_clientInfo.UserSettings.DekuWindowTheme == WindowTheme.FollowOS)
            {
                if (contentAreaTheme != null)
                {
                    bgHexColorRgba = contentAreaTheme.BackgroundColor.ToRGBAString();
                    fgHexColorRgba = contentAreaTheme.TextColor.ToRGBAString();
                    isDark = ColorUtils.IsDark(contentAreaTheme.BackgroundColor);
                    targetAppTheme = isDark == true ? AppTheme.Dark : AppTheme.Light;
                }
                else if (latestTheme == "Dark" || latestTheme == "Light")
                {
                    isDark = latestTheme == "Dark";
                    targetAppTheme = isDark == true ? AppTheme.Dark : AppTheme.Light;
                }
            }
            else if (_clientInfo.UserSettings.DekuWindowTheme == WindowTheme.Light)
            {
                // Light forces the Light app theme and light bar colours, whatever the system theme.
                isDark = false;
                targetAppTheme = AppTheme.Light;
            }
            else
            {
                // Every setting other than FollowOS and Light ends here; only Dark gives isDark
                // true, and any other value is treated as Light.
                isDark = _clientInfo.UserSettings.DekuWindowTheme == WindowTheme.Dark;
                targetAppTheme = isDark == true ? AppTheme.Dark : AppTheme.Light;
            }

            // The theme is synced before the bars are painted. With an Unspecified target,
            // clearing UserAppTheme makes RequestedTheme follow the system again before the bar
            // colours are resolved from it.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                SyncAppTheme(targetAppTheme);
                SetSystemBarsInternal(mainPage,
                    bgHexColorRgba,
                    fgHexColorRgba,
                    isDark,
                    targetAppTheme);
            });
        }

        private void SetSystemBarsInternal(Deku.MainPage mainPage, string? bgHexColorRgba = null,
            string? fgHexColorRgba = null, bool? isDark = null, AppTheme targetAppTheme = AppTheme.Unspecified)
        {
            SetAndroidSystemBars(mainPage, bgHexColorRgba, isDark, targetAppTheme);
        }

        private void SetAndroidSystemBars(Deku.MainPage mainPage, string? bgHexColorRgba, bool? isDark, AppTheme targetAppTheme)
        {
            var effectiveAppTheme = ResolveEffectiveAppTheme(targetAppTheme);
            Microsoft.Maui.Graphics.Color bgMauiColor;
            // Background precedence is an explicit page colour, then the resource matching isDark,
            // then the resource for the effective theme. A page colour without a leading # gets
            // one, so "FFFFFFFF" becomes "#FFFFFFFF".
            if (!string.IsNullOrWhiteSpace(bgHexColorRgba))
            {
                bgMauiColor = Microsoft.Maui.Graphics.Color.FromRgba(bgHexColorRgba.StartsWith("#", StringComparison.Ordinal)
                    ? bgHexColorRgba
                    : $"#{bgHexColorRgba}");
            }
            else if (isDark == true)
            {
                bgMauiColor = Application.Current.Resources["DarkBgColor"] as Microsoft.Maui.Graphics.Color;
            }
            else if (isDark == false)
            {
                bgMauiColor = Application.Current.Resources["LightBgColor"] as Microsoft.Maui.Graphics.Color;
            }
            else
            {
                bgMauiColor = effectiveAppTheme == AppTheme.Dark
                    ? Application.Current.Resources["DarkBgColor"] as Microsoft.Maui.Graphics.Color
                    : Application.Current.Resources["LightBgColor"] as Microsoft.Maui.Graphics.Color;
            }

            // Dark backgrounds get light status and navigation bar icons, and light backgrounds
            // get dark icons.
            var resolvedDark = isDark ?? effectiveAppTheme == AppTheme.Dark;
            var statusStyle = resolvedDark ? CommunityToolkit.Maui.Core.StatusBarStyle.LightContent : CommunityToolkit.Maui.Core.StatusBarStyle.DarkContent;
            var navStyle = resolvedDark ? CommunityToolkit.Maui.Core.NavigationBarStyle.LightContent : CommunityToolkit.Maui.Core.NavigationBarStyle.DarkContent;

            mainPage.BackgroundColor = bgMauiColor;

            // The first existing status bar behaviour is removed before the new one is added, so
            // repeated calls through this method keep a single behaviour carrying the latest
            // colour.
            var doneBehaviour = mainPage.Behaviors.OfType<CommunityToolkit.Maui.Behaviors.StatusBarBehavior>().FirstOrDefault();
            if (doneBehaviour != null)
            {
                mainPage.Behaviors.Remove(doneBehaviour);
            }

            mainPage.Behaviors.Add(new CommunityToolkit.Maui.Behaviors.StatusBarBehavior
            {
                StatusBarColor = bgMauiColor,
                StatusBarStyle = statusStyle,
                ApplyOn = CommunityToolkit.Maui.Behaviors.StatusBarApplyOn.OnPageNavigatedTo
            });

            CommunityToolkit.Maui.PlatformConfiguration.AndroidSpecific.NavigationBar.SetColor(mainPage, bgMauiColor);
            CommunityToolkit.Maui.PlatformConfiguration.AndroidSpecific.NavigationBar.SetStyle(mainPage, navStyle);

            // Also paints the current activity's window straight away instead of waiting for the
            // behaviour's navigation trigger; the window draws its own bar backgrounds only with
            // DrawsSystemBarBackgrounds set.
            if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity?.Window is { } window)
            {
                window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                var nativeBar = bgMauiColor.ToPlatform();
                window.DecorView?.SetBackgroundColor(nativeBar);
                window.SetStatusBarColor(nativeBar);
                window.SetNavigationBarColor(nativeBar);
            }
        }

        private static void SyncAppTheme(AppTheme targetAppTheme)
        {
            if (Application.Current is null)
            {
                return;
            }

            // Writes only when the value differs, so a theme that is already in sync is left as it
            // is.
            if (Application.Current.UserAppTheme != targetAppTheme)
            {
                Application.Current.UserAppTheme = targetAppTheme;
            }
        }

        private static AppTheme ResolveEffectiveAppTheme(AppTheme targetAppTheme)
        {
            // Unspecified means the target defers to the theme currently reported for the app.
            return targetAppTheme != AppTheme.Unspecified
                ? targetAppTheme
                : GetCurrentRequestedAppTheme();
        }

        private static AppTheme GetCurrentRequestedAppTheme()
        {
            // When no Application exists yet, this falls back to the device-level theme from
            // AppInfo.
            return Application.Current?.RequestedTheme
                ?? AppInfo.Current.RequestedTheme;
        }
    }
}
