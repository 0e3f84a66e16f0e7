using VulcanShared.Model;

namespace Deku;

/// <summary>
/// The MAUI application: opens the first window on MainPage (its web view starts at the loading
/// page) and keeps track of the app's windows, which was last active and their front-to-back order.
/// </summary>
public partial class App : Application
{
    private static readonly List<Window> _windowsByZOrder = [];
    private readonly IServiceProvider _services;

    /// <summary>The window that was activated or received input last.</summary>
    public static Window? LastActiveWindow { get; private set; }

    /// <summary>The window that is active now; null while none is.</summary>
    public static Window? ActiveWindow { get; private set; }

    /// <summary>Front-most first.</summary>
    public static IReadOnlyList<Window> WindowsByApproximateZOrder => _windowsByZOrder.ToList();

    public App(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // No target route: the loading page then runs the startup checks (EULA first) before it
        // opens the brains list.
        var window = new Window(ActivatorUtilities.CreateInstance<MainPage>(_services, ""));
        window.Title = AppInfo.Current.Name;
        SetMainPageForWindow(window);
        window.Activated += WindowActivatedHandler;
        window.Stopped += WindowStoppedHandler;
        return window;
    }

    /// <summary>Registers a new MainPage window; it opens in front of the others.</summary>
    public static void SetMainPageForWindow(Window window) => PutWindowAtFrontOfZOrder(window);

    public static void PutWindowAtFrontOfZOrder(Window window)
    {
        _windowsByZOrder.Remove(window);
        _windowsByZOrder.Insert(0, window);
    }

    public static void CleanupWindowMetadata(Window window)
    {
        _windowsByZOrder.Remove(window);
        if (LastActiveWindow == window) LastActiveWindow = null;
        if (ActiveWindow == window) ActiveWindow = null;
    }

    public static void WindowActivatedHandler(object? sender, EventArgs e)
    {
        if (sender is not Window window) return;
        ActiveWindow = LastActiveWindow = window;
        PutWindowAtFrontOfZOrder(window);
        (window.Page as MainPage)?.HandleWindowActivated();
    }

    public static void WindowStoppedHandler(object? sender, EventArgs e)
    {
        if (ActiveWindow == sender) ActiveWindow = null;
    }

    public static void SetLastWindowToReceiveInput(MainPage mainPage, string inputType)
    {
        if (mainPage.Window != null) LastActiveWindow = mainPage.Window;
    }

    /// <summary>Android windows have no title bar, so there is nothing to lay out.</summary>
    public static void TitleBarWidgetRectsChanged(Guid brainTabId, WidgetRectsData[] elements, double zoomFactor)
    {
    }
}
