/*
 * Lets sheets that show the same document with the same layout settings share one ViewInfoCache,
 * keyed by the document id, width, zoom, two flags and the JSON form of the typeface info. Init
 * builds the cache on first request and registers the sheet with it. Release unregisters the sheet
 * and disposes and drops the cache once it is no longer in use. Both hold the same lock, so
 * lookup, creation or removal and registration happen together.
 */
using System.Collections.Concurrent;
using Keza.Model;

namespace Keza.View {
    public class ViewInfoCacheManager {
        private static ViewInfoCacheManager instance;
        public static ViewInfoCacheManager Instance {
            get {
                if (instance == null) {
                    instance = new ViewInfoCacheManager();
                }
                return instance;
            }
        }
        private ConcurrentDictionary<string, ViewInfoCache> viCaches = new ConcurrentDictionary<string, ViewInfoCache>();
        private object initLock = new object(); 
        private ViewInfoCacheManager() {
        }
        public void Release(KezaSheet kezaSheet, ViewInfoCache viewInfoCache) {
            if (viewInfoCache == null) {
                return;
            }
            // The key is rebuilt from the cache's own properties, so it matches Init's key as long
            // as they still return the values the cache was built with.
            string key = GetKey(viewInfoCache);
            lock (initLock) {
                ViewInfoCache existing = null;
                if (!viCaches.TryGetValue(key, out existing)) {
                    return;
                }
                existing.Release(kezaSheet);
                // The cache is removed only after its last sheet releases it.
                if (!existing.IsInUse) {
                    existing.Dispose();
                    viCaches.TryRemove(key, out _);
                }
            }
        }
        public ViewInfoCache Init(KezaSheet kezaSheet, Model.Document document, int width, int zoomLevel, bool useFixedWidthFont, bool hideSystemText, ViewTypefaceInfo viewTypefaceInfo) {
            lock (initLock) {
                string key = GetKey(document, width, zoomLevel, useFixedWidthFont, hideSystemText, viewTypefaceInfo);
                // Later requests with the same key reuse the existing cache.
                if (!viCaches.ContainsKey(key)) {
                    viCaches[key] = new ViewInfoCache(document, width, zoomLevel, useFixedWidthFont, hideSystemText, viewTypefaceInfo);;
                }
                viCaches[key].Init(kezaSheet);
                return viCaches[key];
            }
        }
        private string GetKey(Model.Document document, int width, int zoomLevel, bool useFixedWidthFont, bool hideSystemText, ViewTypefaceInfo viewTypefaceInfo) {
            // With document Id 5, width 800, zoom 100, true and false, the key starts
            // "5:800:100:True:False:" and ends with the typeface JSON, so typeface infos with
            // equal content share a cache.
            return document.Id + ":" + width + ":" + zoomLevel + ":" + useFixedWidthFont + ":" + hideSystemText + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(viewTypefaceInfo);
        }
        private string GetKey(ViewInfoCache viewInfoCache) {
            return GetKey(viewInfoCache.Document, viewInfoCache.Width, viewInfoCache.ZoomLevel, viewInfoCache.UseFixedWidthFont, viewInfoCache.HideSystemText, viewInfoCache.ViewTypefaceInfo);
        }
    }
}
