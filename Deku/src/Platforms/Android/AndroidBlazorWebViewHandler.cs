/*
 * Extends the Android Blazor WebView handler to scale web text with the system font scale and to
 * tell the page how tall the on-screen keyboard is. When the handler connects, it stores the
 * WebView, publishes itself as the static Instance, applies text zoom and attaches an insets
 * listener to the activity's decor view. Each insets dispatch is converted to CSS pixels and
 * pushed to the page as the --keyboard-height custom property plus a keyboardheightchange event.
 * The last value sent is remembered, so an unchanged height sends no script.
 */
using Android.App;
using Android.Content;
using Android.Webkit;
using AndroidX.Core.View;
using Microsoft.AspNetCore.Components.WebView.Maui;
using WebView = Android.Webkit.WebView;

namespace Deku.Platforms.Android;

public class AndroidBlazorWebViewHandler : BlazorWebViewHandler
{
    private WebView _webView;
    /// <summary>
    /// -1 means nothing has been sent yet, so the first call always runs the script, even for 0;
    /// the page sees that first call's previousHeight as 0.
    /// </summary>
    private int _lastCssKbHeight = -1;

    public static AndroidBlazorWebViewHandler Instance { get; private set; }

    protected override void ConnectHandler(WebView platformView)
    {
        base.ConnectHandler(platformView);
        _webView = platformView;
        Instance = this;

        UpdateTextZoom();

        var context = platformView.Context as Activity;
        var decorView = context?.Window?.DecorView;
        if (decorView != null)
        {
            ViewCompat.SetOnApplyWindowInsetsListener(decorView, new KeyboardInsetsListener(this));
            // Asks for a fresh insets dispatch, so the listener reports the current keyboard state
            // instead of waiting for the next change.
            ViewCompat.RequestApplyInsets(decorView);
        }

        // Defines the variable as 0px before any keyboard appears; a later dispatch that also
        // yields 0 is then skipped.
        SetKeyboardHeightCss(0);
    }

    public void UpdateTextZoom()
    {
        if (_webView?.Context?.Resources?.Configuration is { } config)
        {
            var fontScale = _webView.Context.Resources.Configuration.FontScale;
            // TextZoom is a percentage, so a font scale of 1.3 gives 130.
            _webView.Settings.TextZoom = (int)(100 * fontScale);
        }
    }

    private void SetKeyboardHeightCss(int cssPx)
    {
        if (_webView is null) return;

        // Skip if value hasn't changed to avoid redundant JS evaluations
        if (cssPx == _lastCssKbHeight) return;
        var previousCssKbHeight = _lastCssKbHeight;
        _lastCssKbHeight = cssPx;

        // Maps the -1 "never sent" value to 0 for the event's previousHeight.
        var previous = previousCssKbHeight < 0 ? 0 : previousCssKbHeight;

        var script =
            $"(function(){{" +
            $"document.documentElement.style.setProperty('--keyboard-height','{cssPx}px');" +
            $"window.dispatchEvent(new CustomEvent('keyboardheightchange',{{detail:{{height:{cssPx},previousHeight:{previous}}}}}));" +
            $"}})()";
        _webView.EvaluateJavascript(script, null);
    }

    private sealed class KeyboardInsetsListener : Java.Lang.Object, IOnApplyWindowInsetsListener
    {
        private readonly AndroidBlazorWebViewHandler _handler;

        public KeyboardInsetsListener(AndroidBlazorWebViewHandler handler)
        {
            _handler = handler;
        }

        public WindowInsetsCompat OnApplyWindowInsets(global::Android.Views.View v, WindowInsetsCompat insets)
        {
            var imeInsets = insets.GetInsets(WindowInsetsCompat.Type.Ime());
            var navBarInsets = insets.GetInsets(WindowInsetsCompat.Type.NavigationBars());

            var imeBottom = imeInsets.Bottom;
            var navBarBottom = navBarInsets.Bottom;

            // The IME bottom inset includes the navigation bar under the keyboard, so the bar is
            // subtracted; with the keyboard hidden the difference is negative and clamps to 0.
            // Example: IME 900 px, bar 126 px and density 2.625 give 774 / 2.625 = 294.86, which
            // rounds to 295 CSS px.
            var kbPx = Math.Max(0, imeBottom - navBarBottom);
            var density = v.Resources?.DisplayMetrics?.Density ?? 1;
            var cssPx = (int)Math.Round(kbPx / (double)density);
            _handler.SetKeyboardHeightCss(cssPx);

            // The insets are returned unconsumed, so the decor view's normal insets handling still
            // receives them.
            return insets;
        }
    }
}
