// Stand-in for the Android-only parts of .NET MAUI (Microsoft.Maui on net-android):
// MauiApplication, MauiAppCompatActivity, Platform.CurrentActivity/AppContext, the Android
// lifecycle events and Color.ToPlatform. Plain: what the Android code calls, no device behaviour.
using Android.App;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        public static MauiApplication? Current { get; private set; }
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            IPlatformApplication.Current = this;
            base.OnCreate();
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity { }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatform
    {
        extension(Platform)
        {
            public static Activity? CurrentActivity => Activity.Current;
            public static Android.Content.Context AppContext => Android.App.Application.Context;
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public static class AndroidColorExtensions
    {
        public static Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color) =>
            new(color.ToInt());
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class AndroidLifecycle
    {
        public delegate void OnPause(Activity activity);
        public delegate void OnResume(Activity activity);
        public delegate void OnDestroy(Activity activity);
    }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder { }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnPause(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnPause del)
        {
            lifecycle.AddEvent(nameof(AndroidLifecycle.OnPause), del);
            return lifecycle;
        }

        public static IAndroidLifecycleBuilder OnResume(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnResume del)
        {
            lifecycle.AddEvent(nameof(AndroidLifecycle.OnResume), del);
            return lifecycle;
        }

        public static IAndroidLifecycleBuilder OnDestroy(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnDestroy del)
        {
            lifecycle.AddEvent(nameof(AndroidLifecycle.OnDestroy), del);
            return lifecycle;
        }


        private sealed class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}
