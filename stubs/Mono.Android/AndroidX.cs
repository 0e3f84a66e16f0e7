// Stand-in for the AndroidX bindings (Xamarin.AndroidX.*): AppCompat, Core.App, Core.View,
// Core.Graphics. A device: plain stand-in, no behaviour beyond letting the code run.
using Android.App;
using Android.Content;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity { }
}

namespace AndroidX.Core.Graphics
{
    public class Insets : Java.Lang.Object
    {
        public static Insets None { get; } = new();
        public int Left { get; init; }
        public int Top { get; init; }
        public int Right { get; init; }
        public int Bottom { get; init; }
    }
}

namespace AndroidX.Core.View
{
    public class WindowInsetsCompat : Java.Lang.Object
    {
        public AndroidX.Core.Graphics.Insets GetInsets(int typeMask) => AndroidX.Core.Graphics.Insets.None;

        public static class Type
        {
            public static int NavigationBars() => 2;
            public static int Ime() => 8;
        }
    }

    public interface IOnApplyWindowInsetsListener
    {
        WindowInsetsCompat OnApplyWindowInsets(Android.Views.View v, WindowInsetsCompat insets);
    }

    public static class ViewCompat
    {
        public static void SetOnApplyWindowInsetsListener(Android.Views.View view, IOnApplyWindowInsetsListener? listener) { }
        public static void RequestApplyInsets(Android.Views.View view) { }
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const int PriorityHigh = 1;

        public class Builder(Context context, string channelId) : Java.Lang.Object
        {
            public Builder SetContentTitle(string? title) => this;
            public Builder SetContentText(string? text) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetContentIntent(PendingIntent? intent) => this;
            public Builder SetDeleteIntent(PendingIntent? intent) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder SetGroup(string? groupKey) => this;
            public Notification Build() => new();
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        public static NotificationManagerCompat From(Context context) => new();
        public bool AreNotificationsEnabled() => false;
        public void Notify(int id, Notification notification) { }
    }
}
