/*
 * Caches decoded images per normalized file path and keeps several scaled copies of each path,
 * keyed by their exact size. Every public method takes one shared lock, so calls from worker
 * threads and from readers are serialized. Each Add recomputes the estimated total. Once the total
 * reaches 100 MB, Purge drops copies until about 75 MB remain: first the copies never returned by
 * GetImageOrDefault, largest first, then the least recently returned. Lookups compute the wanted
 * size from the path's FullSize and the key, so a hit needs a copy stored at exactly that size.
 */
using CoreFx.System.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace WelreLio.Graphics.Imaging
{
    public class ImageManagerDataStore<T>
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Graphics.Imaging.ImageManagerDataStore");

        /// <summary>
        /// Pixel budget passed to ImageUtility.CalculateNewSizeByMaxPixels, both for the initial
        /// LargeCachedSize of a path and by ImageManager as a cap when loading.
        /// </summary>
        public const int MAX_CACHED_PIXELS = (1000 * 20);
        private const int MAX_CACHE_SIZE_MB = 100;
        /// <summary>
        /// 100 * 0.75 gives 75 MB, the level a purge aims to bring the estimate down to.
        /// </summary>
        private const int PURGE_TARGET_MB = (int)(MAX_CACHE_SIZE_MB * 0.75f);

        private object lockObject = new object();
        private NormalizedPathKeyDictionary data = new NormalizedPathKeyDictionary();

        /// <summary>
        /// Returns false when the path is unknown or when no copy exists at the size this key
        /// scales to, even if other sizes of the same path are cached.
        /// </summary>
        public bool HasImage(ImageKey key)
        {
            lock (lockObject)
            {
                if (!data.ContainsKey(key.ImageRequest.Path))
                {
                    return false;
                }

                var entry = data[key.ImageRequest.Path];
                var scaled = ImageUtility.GetScaledSize(entry.FullSize, key.MaxSize, key.ScaleStyle);
                return entry.ScaledImages.ContainsKey(scaled);
            }
        }

        /// <summary>
        /// The first Add for a path creates its item and fixes FullSize from this entry. A later
        /// entry of the same size replaces the earlier one. LargeCachedSize only grows, judged by
        /// width, so GetScalableImageOrNull keeps returning the widest copy.
        /// </summary>
        public void Add(string filePath, ImageCacheEntry<T> entry)
        {
            lock (lockObject)
            {
                if (!data.ContainsKey(filePath))
                {
                    data.Add(filePath, new ImageManagerDataStoreItem(entry));
                }

                var entryList = data[filePath];
                if (entry.Size.Width > entryList.LargeCachedSize.Width)
                {
                    entryList.LargeCachedSize = entry.Size;
                }

                entryList.ScaledImages[entry.Size] = entry;
                // The check runs inside the lock after every add, so the new entry counts toward
                // the total but Purge never removes it.
                if (GetEstimatedCacheSizeInMb() >= MAX_CACHE_SIZE_MB)
                {
                    Purge(entry);
                    logger.Info(LogMessage.Create("Image cache purged. Now approximately {0:0.0#} MB", GetEstimatedCacheSizeInMb()));
                }
            }
        }

        /// <summary>
        /// Sums EstimatedBytes over every copy of every path and converts to megabytes; for
        /// example, 52428800 bytes gives 50 MB. It relies on the caller holding the lock, as Add
        /// does.
        /// </summary>
        private float GetEstimatedCacheSizeInMb()
        {
            int bytes = 0;

            foreach (var dataList in data.Values)
            {
                foreach (var dataEntry in dataList.ScaledImages.Values)
                {
                    bytes += dataEntry.EstimatedBytes;
                }
            }

            return (bytes / 1024f) / 1024;
        }

        /// <summary>
        /// Removes copies until the bytes removed reach the excess over 75 MB; at 101 MB it aims
        /// for 26 MB, which is 27262976 bytes. Paths emptied this way stay in the dictionary with
        /// no copies.
        /// </summary>
        private void Purge(ImageCacheEntry<T> lastAddedEntry)
        {
            // Calculates in bytes
            var totalToRemove = (GetEstimatedCacheSizeInMb() - PURGE_TARGET_MB) * 1024 * 1024;

            int totalRemoved = 0;

            // A snapshot list is built first so copies can be removed from the ScaledImages
            // dictionaries without changing a collection that is being enumerated.
            var allItems = new List<Tuple<DateTime?, int, SizeF, ImageManagerDataStoreItem>>();
            foreach (var dataList in data.Values)
            {
                foreach (var dataEntry in dataList.ScaledImages.Values)
                {
                    // Ignore just-added item
                    if (dataEntry == lastAddedEntry)
                    {
                        continue;
                    }

                    allItems.Add(new Tuple<DateTime?, int, SizeF, ImageManagerDataStoreItem>(dataEntry.LastTimeUsed, dataEntry.EstimatedBytes, dataEntry.Size, dataList));
                }
            }

            // Purge all entries which haven't been used yet, starting with the biggest ones
            logger.Info(LogMessage.Create("Purge (Stage 1)..."));
            foreach (var item in allItems.Where(i => !i.Item1.HasValue).OrderByDescending(i => i.Item2))
            {
                totalRemoved += item.Item4.ScaledImages[item.Item3].EstimatedBytes;
                item.Item4.ScaledImages.Remove(item.Item3);
                if (totalRemoved >= totalToRemove)
                {
                    return;
                }
            }

            logger.Info(LogMessage.Create("Image cache is now approximately {0:0.0#} MB", GetEstimatedCacheSizeInMb()));

            // If we still don't have enough to purge, start removing the oldest entries (LRU)
            logger.Info(LogMessage.Create("Purge (Stage 2)..."));
            // Ordering by the nullable time puts the earliest LastTimeUsed first. If both stages
            // run out of copies, the purge ends short of its target.
            foreach (var item in allItems.Where(i => i.Item1.HasValue).OrderBy(i => i.Item1))
            {
                totalRemoved += item.Item4.ScaledImages[item.Item3].EstimatedBytes;
                item.Item4.ScaledImages.Remove(item.Item3);
                if (totalRemoved >= totalToRemove)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The path must already be cached, because the dictionary indexer otherwise throws
        /// KeyNotFoundException. The returned size is computed, so it does not prove that a copy of
        /// that size exists.
        /// </summary>
        public SizeF GetSize(ImageKey key)
        {
            lock (lockObject)
            {
                var entry = data[key.ImageRequest.Path];
                return ImageUtility.GetScaledSize(entry.FullSize, key.MaxSize, key.ScaleStyle);
            }
        }

        /// <summary>
        /// A hit stamps LastTimeUsed with the current UTC time, which the purge's second stage
        /// orders by. A miss returns default(T), which is null for reference types.
        /// </summary>
        public T GetImageOrDefault(ImageKey key)
        {
            lock (lockObject)
            {
                if (data.ContainsKey(key.ImageRequest.Path))
                {
                    var entryList = data[key.ImageRequest.Path];
                    var scaledSize = ImageUtility.GetScaledSize(entryList.FullSize, key.MaxSize, key.ScaleStyle);
                    if (entryList.ScaledImages.ContainsKey(scaledSize))
                    {
                        var entry = entryList.ScaledImages[scaledSize];
                        entry.LastTimeUsed = DateTime.UtcNow;
                        return entry.Image;
                    }
                }
                return default(T);
            }
        }

        /// <summary>
        /// Returns the copy stored at LargeCachedSize, else one stored at FullSize, else null;
        /// ImageManager uses this copy as the source for resizing.
        /// </summary>
        public ImageCacheEntry<T> GetScalableImageOrNull(ImageKey key)
        {
            lock (lockObject)
            {
                if (data.ContainsKey(key.ImageRequest.Path))
                {
                    var dataEntry = data[key.ImageRequest.Path];

                    // Want to get biggest image
                    if (dataEntry.ScaledImages.ContainsKey(dataEntry.LargeCachedSize))
                    {
                        return dataEntry.ScaledImages[dataEntry.LargeCachedSize];
                    }

                    // Try getting the FullSize image if the LargeCachedSize isn't set on some reason
                    if (dataEntry.LargeCachedSize != dataEntry.FullSize && dataEntry.ScaledImages.ContainsKey(dataEntry.FullSize))
                    {
                        return dataEntry.ScaledImages[dataEntry.FullSize];
                    }                    
                }
            }
            return null;
        }

        /// <summary>
        /// Drops every cached size of the path at once.
        /// </summary>
        public void Remove(string filePath)
        {
            lock (lockObject)
            {
                data.Remove(filePath);
            }
        }

        /// <summary>
        /// In each item there are multiple images: One for each size, making looking up a size fast.
        /// </summary>
        private class ImageManagerDataStoreItem
        {
            public SizeF FullSize { get; private set; }
            public SizeF LargeCachedSize { get; set; }
            public Dictionary<SizeF, ImageCacheEntry<T>> ScaledImages { get; private set; }

            public ImageManagerDataStoreItem(ImageCacheEntry<T> fullSizeImage)
            {
                FullSize = fullSizeImage.FullSize;
                // Until a wider copy is added, LargeCachedSize is the pixel-capped size of the
                // source, not the size of the entry that created the item.
                LargeCachedSize = ImageUtility.CalculateNewSizeByMaxPixels(fullSizeImage.FullSize, ImageManagerDataStore<T>.MAX_CACHED_PIXELS);
                ScaledImages = new Dictionary<SizeF, ImageCacheEntry<T>>();
            }
        }

        /// <summary>
        /// Since Windows and Mac both use forward and backward slashes, need to normalize paths
        /// so only use forward slashes and don't use both. Easier to convert to forward slashes
        /// since that's what Mac needs but wouldn't work on Windows
        /// </summary>
        private class NormalizedPathKeyDictionary : Dictionary<string, ImageManagerDataStoreItem>
        {
            /// <summary>
            /// Only calls made through this type normalize the key, because these members hide the
            /// base members rather than override them. Members reached through the base Dictionary,
            /// such as Values, or a call on a variable typed as Dictionary, use the keys as they
            /// are.
            /// </summary>
            public bool ContainsKey(string key)
            {
                return base.ContainsKey(NormalizePath(key));
            }

            public new ImageManagerDataStoreItem this[string key]
            {
                get
                {
                    return base[NormalizePath(key)];
                }
                set
                {
                    base[NormalizePath(key)] = value;
                }
            }

            public new void Add(string key, ImageManagerDataStoreItem value)
            {
                base.Add(NormalizePath(key), value);
            }

            public new bool Remove(string key)
            {
                return base.Remove(NormalizePath(key));
            }

            /// <summary>
            /// Replaces every backslash with a forward slash, so "C:\img\a.png" and "C:/img/a.png"
            /// map to one entry. A null path passes through, and the base dictionary then throws
            /// ArgumentNullException.
            /// </summary>
            private string NormalizePath(string path)
            {
                if (path == null)
                {
                    return null;
                }

                return path.Replace('\\', '/');
            }
        }
    }
}
