// Stand-in for the Android SDK bindings (Mono.Android): Android.OS, Android.Content.Res,
// Android.Util, Android.Graphics. A device: plain stand-in, no behaviour beyond letting the code run.
// The stand-in device reports Android 12L (API 32).
namespace Android.OS
{
    public enum BuildVersionCodes { M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33 }

    public static class Build
    {
        public static string? Manufacturer => "Stand-in";
        public static string? Model => "Stand-in";

        public static class VERSION
        {
            public static string? Release => "12";
            public static BuildVersionCodes SdkInt => BuildVersionCodes.SV2;
        }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1 }

    public class PowerManager : Java.Lang.Object
    {
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string? tag) => new();

        public class WakeLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }
            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
        }
    }

    public class StatFs : Java.Lang.Object
    {
        private readonly DriveInfo _drive;
        public StatFs(string path) { _drive = new DriveInfo(path); }
        public long FreeBytes => _drive.AvailableFreeSpace;
        public long BlockSizeLong => 1;
        public long AvailableBlocksLong => _drive.AvailableFreeSpace;
    }

    public class Bundle : Java.Lang.Object { }

    public class CancellationSignal : Java.Lang.Object { }

    [Flags]
    public enum ParcelFileMode { ReadOnly = 268435456, WriteOnly = 536870912, ReadWrite = 805306368, Create = 134217728, Truncate = 67108864 }

    public class ParcelFileDescriptor : Java.Lang.Object
    {
        /// <summary>The file opened; the stand-in's print adapter writes to it.</summary>
        internal string? Path { get; private init; }
        public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode) => new() { Path = file.AbsolutePath };
    }
}

namespace Android.Util
{
    public enum DisplayMetricsDensity { Default = 160, Xxhigh = 480 }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; init; } = 1080;
        public int HeightPixels { get; init; } = 2400;
        public float Density { get; init; } = 2.625f;
        public DisplayMetricsDensity DensityDpi { get; init; } = (DisplayMetricsDensity)420;
    }
}

namespace Android.Content.Res
{
    public enum KeyboardType { Undefined = 0, Nokeys = 1, Qwerty = 2, Twelvekey = 3 }
    public enum HardKeyboardHidden { Undefined = 0, No = 1, Yes = 2 }

    public class Configuration : Java.Lang.Object
    {
        public float FontScale { get; set; } = 1f;
        public KeyboardType Keyboard { get; set; } = KeyboardType.Nokeys;
        public HardKeyboardHidden HardKeyboardHidden { get; set; } = HardKeyboardHidden.Yes;
    }

    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new();
        public Android.Util.DisplayMetrics? DisplayMetrics { get; } = new();
        public Configuration? Configuration { get; } = new();
    }
}

namespace Android.Graphics
{
    public readonly struct Color(int argb)
    {
        public int ToArgb() => argb;

        /// <summary>#RRGGBB or #AARRGGBB.</summary>
        public static Color ParseColor(string? colorString)
        {
            var hex = (colorString ?? throw new ArgumentNullException(nameof(colorString))).TrimStart('#');
            var value = Convert.ToUInt32(hex, 16);
            return new Color((int)(hex.Length == 6 ? value | 0xFF000000 : value));
        }
    }
}
