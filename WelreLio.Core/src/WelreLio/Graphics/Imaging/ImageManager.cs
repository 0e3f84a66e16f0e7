/*
 * Loads images on background workers, scales them to the size each request needs and caches the
 * results in an ImageManagerDataStore that every call on the same manager shares. EnqueueImage
 * records a key and hands it to the worker pool, which runs LoadImage. LoadImage gets the largest
 * usable cached copy through GetScalableImageEntry, which loads and downscales the source when
 * nothing large enough is cached. It then stores a copy at the requested size and raises
 * ImageLoaded, after which callers read the result with HasImage, GetImageOrDefault and GetSize.
 * Subclasses supply the image type T and the load, resize, background and color routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreFx.System.Drawing;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Graphics.Imaging
{
    /// <summary>
    /// One cached image at a single size: Size is the size this copy was stored at, and FullSize is
    /// the size of the source it came from.
    /// </summary>
    public class ImageCacheEntry<T>
    {
        public T Image { get; private set; }
        public SizeF Size { get; private set; }
        public SizeF FullSize { get; private set; }
        public int BitsPerPixel { get; private set; }
        public int EstimatedBytes { get; private set; }
        /// <summary>
        /// Null until the data store's GetImageOrDefault first returns this copy; the purge removes
        /// never-used copies before older used ones.
        /// </summary>
        public DateTime? LastTimeUsed { get; set; }

        public ImageCacheEntry(T image, SizeF size, SizeF fullSize, int bitsPerPixel)
        {
            Image = image;
            Size = size;
            FullSize = fullSize;
            BitsPerPixel = bitsPerPixel;
            // The integer division of bits per pixel happens first, so 32 bpp gives 4 bytes per
            // pixel and 24 bpp gives 3. A 32 bpp copy of 100 x 50 estimates 4 * 100 * 50 = 20000
            // bytes, and the data store sums these to decide when to purge.
            EstimatedBytes = (int)(bitsPerPixel / 8 * size.Width * size.Height);
        }
    }

    /// <summary>
    /// Identifies one request: what to load, the box to fit it in, how to scale it and which source
    /// asked. As a struct with default equality, two keys match only when all four properties
    /// match, and EnqueueImage relies on this when it checks which keys are in process.
    /// </summary>
    public struct ImageKey
    {
        public static readonly ImageKey Empty;

        public bool IsEmpty
        {
            get
            {
                return ImageRequest.IsEmpty;
            }
        }

        public ImageRequest ImageRequest { get; set; }
        public SizeF MaxSize { get; set; }
        public Guid SourceId { get; set; }
        public ImageScaleStyle ScaleStyle { get; set; }
    }

    public class ImageLoadedEventArgs : EventArgs
    {
        public Guid SourceId { get; set; }
    }

    public class ImageLoadResult<T>
    {
        public T Image { get; set; }
        public bool Success { get; set; }
        public SizeF FullSize { get; set; }
        public int BitsPerPixel { get; set; }
    }

    public abstract class ImageManager<T> : IImageManager
    {
        private readonly ImageManagerDataStore<T> dataStore = new ImageManagerDataStore<T>();
        /// <summary>
        /// Keys that are queued but not yet finished by LoadImage. The list is guarded by locking
        /// the list itself.
        /// </summary>
        private readonly List<ImageKey> itemsInProcess = new List<ImageKey>();

        readonly MultiThreadedWorkerPool<ImageKey> workerPool;
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Graphics.Imaging.ImageManager");

        protected abstract ImageLoadResult<T> LoadImageFromStream(System.IO.Stream stream);
        protected abstract ImageLoadResult<T> LoadImageFile(string filePath);
        protected abstract ImageLoadResult<T> LoadFileTypeIconForFile(string filePath);
        protected abstract T ResizeImage(T image, SizeF newSize);
        protected abstract T AddBackgroundToImage(T image, Color backgroundColor);

        public ImageManager()
        {
            workerPool = new MultiThreadedWorkerPool<ImageKey>(2, LoadImage, int.MaxValue);
        }

        public abstract Color GetImageColor(ImageKey key);
        public abstract Color GetImageColor(T image);
        public event EventHandler<ImageLoadedEventArgs> ImageLoaded;

        private void OnImageLoaded(Guid sourceId)
        {
            ImageLoaded?.Invoke(this, new ImageLoadedEventArgs() { SourceId = sourceId });
        }

        public bool HasImage(ImageKey key)
        {
            return dataStore.HasImage(key);
        }

        public T GetImageOrDefault(ImageKey key)
        {
            return dataStore.GetImageOrDefault(key);
        }

        public SizeF GetSize(ImageKey key)
        {
            return dataStore.GetSize(key);
        }

        public void RemoveImage(string filePath)
        {
            dataStore.Remove(filePath);
        }

        /// <summary>
        /// Calls with an equal key are ignored while that key is still in process. Once LoadImage
        /// finishes, whether it succeeded or failed, the key can be queued again.
        /// </summary>
        public void EnqueueImage(ImageKey key)
        {
            lock (itemsInProcess)
            {
                if (!itemsInProcess.Contains(key))
                {
                    itemsInProcess.Add(key);
                    workerPool.AddWork(key);
                }
            }
        }

        /// <summary>
        /// The cached entry may be larger than this key needs. When the key's scaled size differs,
        /// a resized copy is added under the same path at the new size, so one path can hold
        /// several sizes. ImageLoaded carries the key's SourceId, is raised on the thread that runs
        /// this method, and is not raised when loading fails.
        /// </summary>
        public void LoadImage(ImageKey imageKey)
        {
            try
            {
                var imageEntry = GetScalableImageEntry(imageKey);
                if (imageEntry == null)
                {
                    // On a failed load, returning here still removes the key from itemsInProcess,
                    // so later EnqueueImage calls for that key are queued again.
                    return;
                }

                var newSize = ImageUtility.GetScaledSize(imageEntry.FullSize, imageKey.MaxSize, imageKey.ScaleStyle);
                if (imageEntry.Size != newSize)
                {
                    logger.Info(LogMessage.Create("Resizing image from {0} to {1} ({2})", imageEntry.Size, newSize, imageKey.ImageRequest.Path));
                    var newEntry = new ImageCacheEntry<T>(ResizeImage(imageEntry.Image, newSize), newSize, imageEntry.FullSize, imageEntry.BitsPerPixel);
                    dataStore.Add(imageKey.ImageRequest.Path, newEntry);
                }

                OnImageLoaded(imageKey.SourceId);
            }
            finally
            {
                lock (itemsInProcess)
                {
                    itemsInProcess.Remove(imageKey);
                }
            }
        }

        /// <summary>
        /// Returns the largest cached copy for the path. It reloads the source when nothing is
        /// cached or when the cached copy is narrower than the width this key scales to. It returns
        /// null only when the load reports failure, and an unknown request type throws.
        /// </summary>
        private ImageCacheEntry<T> GetScalableImageEntry(ImageKey imageKey)
        {
            var needsToAddImage = false;
            var dataStoreEntry = dataStore.GetScalableImageOrNull(imageKey);

            if (dataStoreEntry == null)
            {
                needsToAddImage = true;
            }
            else
            {
                var scaledSize = ImageUtility.GetScaledSize(dataStoreEntry.FullSize, imageKey.MaxSize, imageKey.ScaleStyle);
                if (scaledSize.Width > dataStoreEntry.Size.Width)
                {
                    needsToAddImage = true;
                }
            }

            if (needsToAddImage)
            {
                ImageLoadResult<T> loadResult;

                if (imageKey.ImageRequest.RequestType == ImageRequestType.FileTypeIcon)
                {
                    loadResult = LoadFileTypeIconForFile(imageKey.ImageRequest.Path);
                }
                else if (imageKey.ImageRequest.RequestType == ImageRequestType.EmbededResource)
                {
                    // Embedded resources are looked up by path in the assembly that defines
                    // IImageManager, and the stream is disposed after the load.
                    using (var stream = typeof(IImageManager).Assembly.GetManifestResourceStream(imageKey.ImageRequest.Path))
                    {
                        loadResult = LoadImageFromStream(stream);
                    }
                }
                else if (imageKey.ImageRequest.RequestType == ImageRequestType.File)
                {
                    loadResult = LoadImageFile(imageKey.ImageRequest.Path);
                }
                else
                {
                    throw new Exception("Unhandled RequestType on ImageRequest");
                }

                if (!loadResult.Success)
                {
                    logger.Info(LogMessage.Create("Failed to load image {0}", imageKey.ImageRequest.Path));
                    return null;
                }

                var image = loadResult.Image;
                // fullSize starts as the source size and changes only in the block below. That
                // block runs only when both the scaled size and the pixel-cap size differ from the
                // source size; otherwise the image is cached at full size.
                var fullSize = loadResult.FullSize;

                // Can't resize the image to be bigger than the max size (unless the 
                // source image is actually smaller - then will will use that size)
                var scaledSize = ImageUtility.GetScaledSize(loadResult.FullSize, imageKey.MaxSize, imageKey.ScaleStyle);
                // Make sure we stay below this max allowed size, as a safeguard against using too much memory
                var doubleCheckMaxSize = ImageUtility.CalculateNewSizeByMaxPixels(loadResult.FullSize, ImageManagerDataStore<T>.MAX_CACHED_PIXELS);

                // The scaled size is different so go ahead and resize
                if (scaledSize != loadResult.FullSize && doubleCheckMaxSize != loadResult.FullSize)
                {
                    // If for some reason we can get a bigger image this way, then use it
                    if (doubleCheckMaxSize.Width > scaledSize.Width)
                    {
                        // For example, a scaled width of 800 and a cap width of 1600 keep 1600.
                        fullSize = doubleCheckMaxSize;
                    }
                    else
                    {
                        fullSize = scaledSize;
                    }

                    // Only the resized copy is kept, so the loaded original is disposed when T is
                    // IDisposable.
                    image = ResizeImage(loadResult.Image, fullSize);
                    (loadResult.Image as IDisposable)?.Dispose();
                }

                if (imageKey.ImageRequest.NeedsWhiteBackgroundIfDark)
                {
                    var color = GetImageColor(image);
                    // The brightness is measured on the image as it will be cached, which may
                    // already be resized.
                    if (color.Brightness < 64)
                    {
                        image = AddBackgroundToImage(image, Color.White);
                    }
                }

                // The entry is keyed by the size actually cached. FullSize keeps the source size,
                // so later scaling is still computed from the original dimensions.
                dataStoreEntry = new ImageCacheEntry<T>(image, fullSize, loadResult.FullSize, loadResult.BitsPerPixel);
                dataStore.Add(imageKey.ImageRequest.Path, dataStoreEntry);
            }

            return dataStoreEntry;
        }
    }
}
