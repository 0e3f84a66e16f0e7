// Stand-in for the phone's device services, which MAUI leaves unimplemented on plain net10.0
// (they throw NotImplementedInReferenceAssemblyException). Install() hands MAUI's own seams
// (DispatcherProvider.SetCurrent, MainThread.SetCustomImplementation, FileSystem.SetCurrent,
// Preferences.SetDefault, ...; most are internal in MAUI 10, so they are called by reflection)
// plain implementations for this machine. Permissions has no seam and is left as it is.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Deku.DeviceStandIn;

public static class DeviceStandIn
{
    private static bool _installed;

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        var main = new MainLoop();
        DispatcherProvider.SetCurrent(new LoopDispatcherProvider(main));
        Seam(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => main.IsCurrent), (Action<Action>)main.Post);
        var fileSystem = new StandInFileSystem();
        Seam(typeof(FileSystem), "SetCurrent", fileSystem);
        // As on Android, the user's home folder (where the app keeps its sync working folder and its
        // client id) is the app's own data folder, so each data folder is a device of its own.
        Environment.SetEnvironmentVariable("HOME", fileSystem.AppDataDirectory);
        Seam(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(fileSystem.AppDataDirectory, "preferences.json")));
        Seam(typeof(AppInfo), "SetCurrent", new StandInAppInfo());
        Seam(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
        Seam(typeof(DeviceDisplay), "SetCurrent", new StandInDeviceDisplay());
        Seam(typeof(Launcher), "SetDefault", new NoAppLauncher());
        Seam(typeof(Browser), "SetDefault", new NoAppLauncher());
        Seam(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        Seam(typeof(Share), "SetDefault", new NoShare());
        Seam(typeof(Email), "SetDefault", new DraftsFolderEmail());
        Seam(typeof(HapticFeedback), "SetDefault", new NoHaptics());
        Seam(typeof(FilePicker), "SetDefault", new NoFilePicker());
        Seam(typeof(Microsoft.Maui.Media.MediaPicker), "SetDefault", new NoFilePicker());
    }

    private static void Seam(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, args);

    /// <summary>The app's main (UI) thread: one thread running posted work in order.</summary>
    private sealed class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;

        public MainLoop()
        {
            _thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception ex) { Console.Error.WriteLine($"Main thread: {ex}"); }
                }
            }) { IsBackground = true, Name = "Main thread" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;
        public void Post(Action action) => _queue.Add(action);
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsCurrent) { d(state); return; }
            using var done = new ManualResetEventSlim();
            _queue.Add(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }
    }

    private sealed class LoopDispatcherProvider(MainLoop main) : IDispatcherProvider
    {
        private readonly LoopDispatcher _dispatcher = new(main);
        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    private sealed class LoopDispatcher(MainLoop main) : IDispatcher
    {
        public bool IsDispatchRequired => !main.IsCurrent;
        public bool Dispatch(Action action) { main.Post(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => main.Post(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => new LoopTimer(main);
    }

    private sealed class LoopTimer(MainLoop main) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => main.Post(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
