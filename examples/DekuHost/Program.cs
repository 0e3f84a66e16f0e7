// Does the phone's part and no more: the device services, the app's start
// (MauiProgram.CreateMauiApp), and the first window, whose BlazorWebView then serves the app
// on a loopback address (BLAZORWEBVIEW_ADDRESS, default http://127.0.0.1:5000/).
using Deku;
using Microsoft.AspNetCore.Components.WebView.Maui;

Deku.DeviceStandIn.DeviceStandIn.Install();

var mauiApp = MauiProgram.CreateMauiApp();
IPlatformApplication.Current = new HostApplication(mauiApp.Services);

// As MAUI's platform start does on the main thread: ask the application for its first window,
// then tell the window it was created and activated.
var window = await MainThread.InvokeOnMainThreadAsync(() =>
{
    var created = (Window)IPlatformApplication.Current.Application.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
    ((IWindow)created).Created();
    ((IWindow)created).Activated();
    return created;
});

Console.WriteLine($"Deku is running at {MainPage.GetBlazorWebView(window)?.ServingAddress} (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);

sealed class HostApplication(IServiceProvider services) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application => services.GetRequiredService<IApplication>();
}
