// Does the phone's part and no more: the device services, then on the main thread (as Android's
// MauiApplication.OnCreate and the activity do) the app's start (MauiProgram.CreateMauiApp), the
// application and its first window, whose BlazorWebView then serves the app on a loopback address
// (BLAZORWEBVIEW_ADDRESS, default http://127.0.0.1:5000/).
using Deku;
using Microsoft.AspNetCore.Components.WebView.Maui;

Deku.DeviceStandIn.DeviceStandIn.Install();

var window = await MainThread.InvokeOnMainThreadAsync(() =>
{
    var mauiApp = MauiProgram.CreateMauiApp();
    var application = mauiApp.Services.GetRequiredService<IApplication>();
    IPlatformApplication.Current = new HostApplication(mauiApp.Services, application);
    // The launcher activity, which Android starts and which is then the app's foreground activity.
    _ = new Deku.Platforms.Android.MainActivity();

    var created = (Window)application.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
    ((IWindow)created).Created();
    ((IWindow)created).Activated();
    return created;
});

Console.WriteLine($"Deku is running at {MainPage.GetBlazorWebView(window)?.ServingAddress} (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);

sealed class HostApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application => application;
}
