// Stand-in for the Android SDK bindings (Mono.Android): Android.App, Android.Content, Android.Net,
// Android.Provider. A device: plain stand-in, no behaviour beyond letting the code run, but for the
// system's "create document" picker, which makes the named file in the picked folder.
using Android.Content;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : ContextWrapper
    {
        public Application() { }
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        /// <summary>The application context: the running Application once one is created.</summary>
        public static Context Context { get; protected set; } = new ContextWrapper();
        public virtual void OnCreate() => Context = this;
    }

    public class Activity : ContextWrapper
    {
        /// <summary>The activity in the foreground: on this machine, the one started last.</summary>
        internal static Activity? Current { get; private set; }

        public Activity() => Current = this;

        public Android.Views.Window? Window { get; } = new Android.Views.Window();

        /// <summary>
        /// Answers a "create document" request as the system's document picker does when its
        /// suggested name is taken: a new empty file of that name (numbered when one exists) in the
        /// folder the toolkit's folder picker stand-in answers with (FOLDERPICKER_FOLDER, else the
        /// setting FolderPicker:Folder, else "Picked folder" under the app's data directory), handed
        /// to OnActivityResult as a file URI. Other requests start nothing.
        /// </summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action != Intent.ActionCreateDocument)
                return;
            var configuration = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration));
            var folder = Directory.CreateDirectory(Environment.GetEnvironmentVariable("FOLDERPICKER_FOLDER")
                ?? (configuration as Microsoft.Extensions.Configuration.IConfiguration)?["FolderPicker:Folder"]
                ?? System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.Current.AppDataDirectory, "Picked folder")).FullName;
            var name = intent.GetStringExtra(Intent.ExtraTitle) ?? "Untitled";
            var path = System.IO.Path.Combine(folder, name);
            for (var number = 2; File.Exists(path); number++)
                path = System.IO.Path.Combine(folder, $"{System.IO.Path.GetFileNameWithoutExtension(name)} ({number}){System.IO.Path.GetExtension(name)}");
            File.Create(path).Dispose();
            OnActivityResult(requestCode, Result.Ok, new Intent { Data = Android.Net.Uri.Parse(new System.Uri(path).AbsoluteUri) });
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
    }

    public class Notification : Java.Lang.Object { }

    public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    [Flags]
    public enum NotificationDefaults { Sound = 1, Vibrate = 2, Lights = 4, All = -1 }

    public class NotificationChannel(string id, string? name, NotificationImportance importance) : Java.Lang.Object
    {
        public string Id { get; } = id;
        public string? Description { get; set; }
        public void EnableVibration(bool vibration) { }
        public void EnableLights(bool lights) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public bool AreNotificationsEnabled() => false;
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public enum AlarmType { RtcWakeup = 0, Rtc = 1, ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }

    public class AlarmManager : Java.Lang.Object
    {
        public bool CanScheduleExactAlarms() => false;
        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent? operation) { }
        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent? operation) { }
        public void SetExactAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent? operation) { }
        public void Cancel(PendingIntent? operation) { }
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728, Immutable = 67108864 }

    public class PendingIntent : Java.Lang.Object
    {
        public static PendingIntent GetBroadcast(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new();
        public static PendingIntent GetActivity(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new();
        public void Cancel() { }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ClipboardService = "clipboard";
        public const string NotificationService = "notification";
        public const string AlarmService = "alarm";
        public const string PowerService = "power";
        public const string PrintService = "print";

        public abstract Java.Lang.Object? GetSystemService(string name);
        public virtual string? PackageName => "com.deku.app";
        public virtual Android.Content.PM.PackageManager? PackageManager { get; } = new();
        public virtual ContentResolver? ContentResolver { get; } = new();
        public virtual Java.IO.File? FilesDir => new(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        public virtual Android.Content.Res.Resources? Resources => Android.Content.Res.Resources.System;
        public virtual void StartActivity(Intent intent) { }
    }

    public class ContextWrapper : Context
    {
        private static readonly Dictionary<string, Java.Lang.Object> Services = new()
        {
            [ClipboardService] = new ClipboardManager(),
            [NotificationService] = new Android.App.NotificationManager(),
            [AlarmService] = new Android.App.AlarmManager(),
            [PowerService] = new Android.OS.PowerManager(),
            [PrintService] = new Android.Print.PrintManager(),
        };

        public override Java.Lang.Object? GetSystemService(string name) => Services.GetValueOrDefault(name);
    }

    [Flags]
    public enum ActivityFlags { NewTask = 268435456, ClearTask = 32768, ClearTop = 67108864, SingleTop = 536870912, ReorderToFront = 131072 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly Dictionary<string, string?> _extras = new();

        public Intent() { }
        public Intent(string? action) { Action = action; }
        public Intent(Context? packageContext, Type? type) { }

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; set; }
        public Intent PutExtra(string name, string? value) { _extras[name] = value; return this; }
        public bool HasExtra(string? name) => name != null && _extras.ContainsKey(name);
        public string? GetStringExtra(string? name) => name != null ? _extras.GetValueOrDefault(name) : null;
        public Intent AddFlags(ActivityFlags flags) => this;
        public Intent SetFlags(ActivityFlags flags) => this;
        public Intent AddCategory(string? category) => this;
        public Intent SetType(string? type) => this;
    }

    public class ClipDescription : Java.Lang.Object
    {
        public string? Label { get; init; }
    }

    public class ClipData : Java.Lang.Object
    {
        private readonly List<Item> _items = new();

        private ClipData(string? label, Item item)
        {
            Description = new ClipDescription { Label = label };
            _items.Add(item);
        }

        public ClipDescription? Description { get; }
        public int ItemCount => _items.Count;
        public Item? GetItemAt(int index) => _items[index];
        public void AddItem(Item item) => _items.Add(item);

        public static ClipData NewPlainText(string? label, string? text) => new(label, new Item(text));
        public static ClipData NewHtmlText(string? label, string? text, string? htmlText) => new(label, new Item(text));
        public static ClipData NewIntent(string? label, Intent? intent) => new(label, new Item(intent));

        public class Item : Java.Lang.Object
        {
            public Item(string? text) { Text = text; }
            public Item(Intent? intent) { Intent = intent; }
            public string? Text { get; }
            public Intent? Intent { get; }
            public Android.Net.Uri? Uri { get; }
        }
    }

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData? PrimaryClip { get; set; }
        public bool HasPrimaryClip => PrimaryClip != null;
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>A file URI (as the document picker stand-in answers) opens its file for writing.</summary>
        public Stream? OpenOutputStream(Android.Net.Uri uri) => uri.Scheme == "file" ? File.Create(uri.Path!) : null;
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context? context, Intent? intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }
}

namespace Android.Content.PM
{
    public class PackageInfo : Java.Lang.Object
    {
        public string? VersionName { get; init; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, int flags) =>
            new() { VersionName = (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0)).ToString(3) };
    }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, Keyboard = 16, KeyboardHidden = 32, ScreenLayout = 256, ScreenSize = 1024, SmallestScreenSize = 2048, UiMode = 512, Density = 4096 }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly System.Uri _uri;
        private Uri(string text) { _uri = new System.Uri(text); }
        public static Uri Parse(string uriString) => new(uriString);
        public string? Scheme => _uri.Scheme;
        public string? Path => _uri.LocalPath;
        public override string ToString() => _uri.ToString();
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";
            /// <summary>The stand-in device's id: derived from the machine name, stable across runs.</summary>
            public static string? GetString(ContentResolver? resolver, string? name) =>
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)))[..16].ToLowerInvariant();
        }
    }
}
