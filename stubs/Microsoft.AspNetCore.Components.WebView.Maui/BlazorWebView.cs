// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (BlazorWebView, RootComponent), which no
// registry serves. The view itself draws nothing: once it is in a window (or Start() is called) it
// serves its host page on a loopback address (LoopbackWebViewManager) and a browser shows it.
// Services: Handler.MauiContext.Services when a handler is attached, else
// IPlatformApplication.Current.Services, which the host sets as MAUI's platform start does.
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        private LoopbackWebViewManager? _manager;

        public string? HostPage { get; set; }
        public string StartPath { get; set; } = "/";
        public RootComponentsCollection RootComponents { get; } = new();
        public event EventHandler<UrlLoadingEventArgs>? UrlLoading;

        /// <summary>The loopback address the view serves on, once started.</summary>
        public Uri? ServingAddress => _manager?.Address;

        public BlazorWebView()
        {
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Window) && Window != null)
                    Start();
            };
        }

        /// <summary>Starts serving (once); called when the view gets its window.</summary>
        public void Start(IServiceProvider? services = null)
        {
            if (_manager != null) return;
            services ??= Handler?.MauiContext?.Services ?? IPlatformApplication.Current?.Services
                ?? throw new InvalidOperationException("BlazorWebView has no service provider: attach a handler or set IPlatformApplication.Current.");
            _manager = new LoopbackWebViewManager(services, HostPage ?? "wwwroot/index.html", StartPath, this);
            foreach (var root in RootComponents)
                _ = _manager.Dispatcher.InvokeAsync(() => _manager.AddRootComponentAsync(root.ComponentType!, root.Selector!,
                    root.Parameters == null ? ParameterView.Empty : ParameterView.FromDictionary(root.Parameters)));
            _manager.Start();
        }

        internal UrlLoadingStrategy OnUrlLoading(Uri url, Uri appOrigin)
        {
            var args = new UrlLoadingEventArgs(url, appOrigin.IsBaseOf(url) ? UrlLoadingStrategy.OpenInWebView : UrlLoadingStrategy.OpenExternally);
            UrlLoading?.Invoke(this, args);
            return args.UrlLoadingStrategy;
        }
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent>
    {
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }
}

namespace Microsoft.AspNetCore.Components.WebView
{
    public enum UrlLoadingStrategy { OpenExternally, OpenInWebView, CancelLoad }

    public class UrlLoadingEventArgs : EventArgs
    {
        public UrlLoadingEventArgs(Uri url, UrlLoadingStrategy strategy)
        {
            Url = url;
            UrlLoadingStrategy = strategy;
        }

        public Uri Url { get; }
        public UrlLoadingStrategy UrlLoadingStrategy { get; set; }
    }
}
