/*
 * Caches KezaImage objects in one shared instance, keyed by base path plus address, so every
 * caller asking for the same address gets the same object. Each GetImageForAddress call raises
 * that image's use count. A timer started in the constructor fires every second and frees the
 * pixel data of images that are not in use and have been idle longer than the configured number of
 * seconds. All dictionary access happens under cacheLock, because the timer callback runs on a
 * thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Keza.Model
{
    public class KezaImageManager : IDisposable
    {
        static readonly ILogger logger = LogManager.GetLogger("Keza.Model.KezaImageManager");
        public static readonly KezaImageManager Instance = new KezaImageManager();
        private Timer? _releaseResourcesTimer;

        Dictionary<string, KezaImage> imageCache = new Dictionary<string, KezaImage>();
        object cacheLock = new object();
        private KezaImageManager()
        {
            _releaseResourcesTimer = new Timer(ReleaseResources, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));// Check every second
        }

        public KezaImage GetImageForAddress(string imageAddress, string? basePath)
        {
            // A null address is logged and returns null instead of an image.
            if (imageAddress == null)
            {
                logger.Error(LogMessage.Create("GetImageForAddress received a request for a null address. Ignoring."));
                return null;
            }
            lock (cacheLock)
            {
                // Parameters stay in the key, so "a.png#$width=40p$" and "a.png" are separate
                // entries with separate images.
                var key = GetKey(basePath, imageAddress);
                if (imageCache.ContainsKey(key))
                {
                    imageCache[key].IncrementUseCount();
                    return imageCache[key];
                }
                else
                {
                    var image = new KezaImage(imageAddress, basePath);
                    // Every call, including a cache hit, adds one use; only a matching Release
                    // lets the timer free the image's data.
                    image.IncrementUseCount();
                    imageCache[key] = image;
                    return image;
                }
            }
        }

        // if stripping out the parameters, this will remove everything from the first "#" on
        private string GetKey(string? basePath, string imageAddress, bool stripParameters = false)
        {
            // Backslashes become forward slashes in both parts. With stripping, base path C:\notes
            // and img\a.png#$width=40p$ give C:/notes/img/a.png.
            if (stripParameters && imageAddress.Contains("#"))
            {
                imageAddress = imageAddress.Remove(imageAddress.IndexOf("#"));
            }
            if (string.IsNullOrEmpty(basePath))
            {
                return imageAddress.Replace('\\', '/');
            }
            return basePath.Replace('\\', '/') + "/" + imageAddress.Replace('\\', '/');
        }
        
        private void ReleaseResources(object? state)
        {
            try
            {
                lock (cacheLock)
                {
                    var imagesToRemove = new List<KezaImage>();
                    foreach (var image in imageCache.Values)
                    {
                        // Idle images stay in the dictionary after their data is freed, so a later
                        // request returns the same object, which then needs loading again.
                        if (image.IsInUse || image.SecondsSinceLastUse <= KezaPreferences.SecondsUntilImageResourceRelease)
                        {
                            continue;
                        }
                        image.ReleaseResources(); // release its bitmap
                        imagesToRemove.Add(image);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Exception in KezaImageManager.StartDisposalThread: {e}"));
            }
        }
        // if you need to force a reload of the image
        public void ForceImageReload(string imageAddress, string? basePath = null)
        {
            // this will remove the # and any parameters after it (e.g. "#$width=40p$")
            var key = GetKey(basePath, imageAddress, true);
            // Prefix match on the key without parameters frees every sized or overlaid variant of
            // the same picture, even ones still in use. This loop runs under cacheLock.
            lock (cacheLock)
            {
                foreach (var entry in imageCache)
                {
                    if (entry.Key.StartsWith(key))
                    {
                        // A forced release skips the use-count check. The entries stay cached and
                        // report NeedsToBeLoaded again once no load is running.
                        entry.Value.ReleaseResources(true);
                    }
                }
            }
        }
        public void Dispose()
        {
            // Only the timer is stopped; cached images are left as they are.
            _releaseResourcesTimer?.Dispose();
        }
    }
}
