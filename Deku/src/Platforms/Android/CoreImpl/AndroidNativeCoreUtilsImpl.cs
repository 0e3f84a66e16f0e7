/*
 * Android implementation of the native core and client utilities. It reports free disk space,
 * holds a partial wake lock while the idle timer is disabled, and detects small screens. Marking
 * folders read-only and deleting directories are handed to DekuMauiUtilities.
 */
using Android.OS;
using Deku;
using Microsoft.Maui.ApplicationModel;
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Sys.Logging;

namespace Deku.Platforms.Android.CoreImpl
{
    public class AndroidNativeCoreUtilsImpl : INativeCoreUtilities, INativeClientUtilities
    {
        static readonly ILogger logger = LogManager.GetLogger("Deku.Platforms.Android.CoreImpl.AndroidNativeCoreUtilsImpl");

        /// <summary>
        /// Holds at most one wake lock at a time. It is null whenever no lock has been acquired
        /// through SetIdleTimerDisabled.
        /// </summary>
        global::Android.OS.PowerManager.WakeLock _wakeLock;


        public string GetByteSizeString(long numberOfBytes) => CoreUtilities.GetByteSizeString1024(numberOfBytes);

        /// <summary>
        /// Climbs to the nearest existing ancestor so that StatFs gets a real path; for a folder
        /// not yet created, this measures free space on its parent's volume.
        /// </summary>
        public long GetFreeSpace(string path)
        {
            var availableDirectory = new DirectoryInfo(path);
            while (!availableDirectory.Exists)
                availableDirectory = availableDirectory.Parent;

            var statFs = new StatFs(availableDirectory.FullName);

            // On older releases the free space is block size times available block count, for
            // example 4096 × 1000 = 4,096,000 bytes.
            var availableBytes =
            // We are running Android 8 or later.
            OperatingSystem.IsAndroidVersionAtLeast(26)
                ? statFs.FreeBytes
                // Use the deprecated members.
                : statFs.BlockSizeLong * statFs.AvailableBlocksLong;

            return availableBytes;
        }

        /// <summary>
        /// Paths on Android are always reported as local.
        /// </summary>
        public bool IsRemotePath(string path) => false;

        /// <summary>
        /// Repeated calls with true reuse the existing lock instead of acquiring another. A call
        /// with false releases the lock only if it is held, and then clears the field so the next
        /// true call creates a new lock.
        /// </summary>
        public void SetIdleTimerDisabled(bool disableIdleTimer)
        {
            if (disableIdleTimer)
            {
                if (_wakeLock == null)
                {
                    logger.Debug(LogMessage.Create("Setting new wake lock..."));

                    global::Android.OS.PowerManager powerManager = (global::Android.OS.PowerManager)Microsoft.Maui.ApplicationModel.Platform.AppContext.GetSystemService(global::Android.Content.Context.PowerService);

                    // A partial wake lock keeps the CPU running but lets the screen turn off.
                    _wakeLock = powerManager.NewWakeLock(global::Android.OS.WakeLockFlags.Partial, "WelreLio:WakeLockTag");
                    _wakeLock.Acquire();
                }
            }
            else
            {
                if (_wakeLock != null && _wakeLock.IsHeld)
                {
                    logger.Debug(LogMessage.Create("Releasing current wake lock..."));
                    _wakeLock.Release();
                    _wakeLock = null;
                }
            }
        }

        public void LockReadOnlyFolder(string folder, bool locked) => Deku.Services.DekuMauiUtilities.SetReadOnly(folder, locked);

        public bool IsNarrowDevice 
        {
            get
            {
                var metrics = global::Android.Content.Res.Resources.System.DisplayMetrics;
                // Use width/height instead of DisplayCutout API to avoid AndroidX.WindowManager dependency
                return metrics.WidthPixels < 640 || metrics.HeightPixels < 640;
            }
        }

        // The phone has no recycle bin: the directory is deleted.
        public bool RecycleDirectory(string path) => Deku.Services.DekuMauiUtilities.DeleteDirectory(path);
    }
}
