// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui's BlazorWebViewHandler and
// AddMauiBlazorWebView. On Android the handler's platform view is Android.Webkit.WebView (here the
// Android stand-in's). Headless, MAUI creates no handler; the view serves without one.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using AWebView = Android.Webkit.WebView;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebViewHandler : ViewHandler<BlazorWebView, AWebView>
    {
        public static readonly PropertyMapper<BlazorWebView, BlazorWebViewHandler> BlazorWebViewMapper = new(ViewMapper);

        public BlazorWebViewHandler() : base(BlazorWebViewMapper)
        {
        }

        protected override AWebView CreatePlatformView() => new AWebView();
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
