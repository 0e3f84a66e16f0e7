using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WelreLio.SkiaCommon;
using SkiaSharp;

namespace WelreLio.Drawing.SkiaSharp
{
    /// <summary>
    /// Typeface lookup over installed system fonts, with an optional downloader for missing
    /// families, emoji handling and per-character fallback.
    /// </summary>
    public sealed class SkiaSystemTypefaceManager
        : ISkiaTypefaceManager
    {
        /// <summary>
        /// Cache key; weight, width and slant are always Normal/Upright here, so keys differ only
        /// by family and emoji flag.
        /// </summary>
        struct TypefaceInfo
        {
            public bool IsEmoji;
            public string FontFamily;
            public SKFontStyleWeight Weight;
            public SKFontStyleWidth Width;
            public SKFontStyleSlant FontStyleSlant;
        }

        ConcurrentDictionary<TypefaceInfo, SKTypeface> typefaceCache
            = new ConcurrentDictionary<TypefaceInfo, SKTypeface>();

        SKTypeface defaultTypeface;

        string DefaultFontFamily;

        /// <summary>
        /// Ordered preference list; the first installed family becomes the default typeface.
        /// </summary>
        String[] defaultFontFamilies =
        [
            "Myriad Pro",
            
            // Korean Seoul default font:
            "Apple SD Gothic Neo",

            // Common system fonts
            ".SF NS Display", // macOS San Francisco Display
            "Helvetica Neue", // macOS/iOS
            "Lucida Grande", // macOS
            "Helvetica", // macOS/iOS
            "Tahoma", // Windows
            "Segoe UI", // Windows
            "Ubuntu", // Linux
            "Cantarell", // GNOME Linux
            "Noto Sans", // Android/Linux (fallback)
            "Liberation Sans", // Linux open-source alternative
            "DejaVu Sans", // Linux fallback
        ];

        public SkiaSystemTypefaceManager()
            : this((GoogleFontFetcher)null)
        {
        }

        readonly GoogleFontFetcher fontFetcher;
        /// <summary>
        /// Lower-cased installed family names so membership checks ignore case.
        /// </summary>
        readonly HashSet<string> installedFamiliesLower;

        public SkiaSystemTypefaceManager(
            GoogleFontFetcher fontFetcher)
        {
            this.fontFetcher = fontFetcher;
            if (fontFetcher != null)
            {
                fontFetcher.FontDownloaded += OnFontDownloaded;
            }

            var availableFonts = SKFontManager.Default.GetFontFamilies();
            installedFamiliesLower =
                new HashSet<string>(availableFonts.Select(f => f.ToLowerInvariant()));

            DefaultFontFamily = null;
            foreach (var defaultFontFamily in defaultFontFamilies)
            {
                if (installedFamiliesLower.Contains(defaultFontFamily.ToLowerInvariant()))
                {
                    DefaultFontFamily = defaultFontFamily;
                    break;
                }
            }

            // Construction fails outright when none of the preferred families is installed.
            if (DefaultFontFamily == null)
            {
                throw new Exception("No suitable default font is available.");
            }

            defaultTypeface = SKTypeface.FromFamilyName(DefaultFontFamily);
         }

        public SKTypeface GetTypeface(string fontFamily)
        {
            // A '\0' first character marks a plain lookup that may use and fill the cache.
            return GetTypeface(fontFamily, isEmoji: false, firstChar: '\0');
        }

        public SKTypeface GetTypefaceForUnusualCharacter(
            string fontFamily, bool isEmoji, char firstChar)
        {
            return GetTypeface(fontFamily, isEmoji, firstChar);
        }

        /// <summary>
        /// Order matters: emoji first, then per-character fallback, then named family; only emoji
        /// and named results are cached.
        /// </summary>
        SKTypeface GetTypeface(
            string fontFamily, bool isEmoji, char firstChar)
        {
            TypefaceInfo typefaceInfo = new TypefaceInfo()
            {
                IsEmoji = isEmoji,
                FontFamily = fontFamily,
                Weight = SKFontStyleWeight.Normal,
                Width = SKFontStyleWidth.Normal,
                FontStyleSlant = SKFontStyleSlant.Upright
            };

            // If there's no char we're dealing with not a first char scenario
            // we can go to cache
            if (firstChar == 0 && typefaceCache.ContainsKey(typefaceInfo))
            {
                return typefaceCache[typefaceInfo];
            }

            SKTypeface typeface;

            if (typefaceInfo.IsEmoji)
            {
                // Only use emoji font
                typeface =
                     SkiaTextHelper.Instance.GetEmojiTypeface();
            }
            else
            {
                if (firstChar != 0)
                {
                    // A lone high surrogate cannot be matched as a character, so the default
                    // typeface is returned without caching.
                    if (Char.IsHighSurrogate(firstChar))
                    {
                        // Happens on Mac but it shoud return default font
                        return this.defaultTypeface;
                    }

                    // First char fallback char range
                    typeface = SkiaTextHelper.Instance.DefaultFontManager
                        .MatchCharacter(typefaceInfo.FontFamily,
                        typefaceInfo.Weight,
                        typefaceInfo.Width,
                        typefaceInfo.FontStyleSlant,
                        null,
                        firstChar);

                    // Don't cache these
                    return typeface;
                }
                else
                {
                    typeface = ResolveNamedTypeface(typefaceInfo);
                }

            }

            // A null result is replaced by the shared default, and that default is cached under
            // this key too.
            if (typeface == null)
            {
                typeface = SkiaTextHelper.DefaultTypeface;
            }

            // Concurrent callers may both resolve and store; the last write wins, and the returned
            // value is read back from the cache.
            typefaceCache[typefaceInfo] = typeface;

            return typefaceCache[typefaceInfo];
        }

    /// <summary>
    /// A late-arriving GoogleFontFetcher download invalidates cached typefaces for that family,
    /// so the next lookup re-resolves through ResolveNamedTypeface once its file is on disk.
    /// </summary>
    void OnFontDownloaded(string fontFamily)
    {
        if (string.IsNullOrEmpty(fontFamily)) { return; }

        // Keys are copied first so entries can be removed while iterating; both emoji and plain
        // entries for the family are dropped.
        foreach (var key in typefaceCache.Keys.ToList())
        {
            if (string.Equals(key.FontFamily, fontFamily, StringComparison.OrdinalIgnoreCase))
            {
                typefaceCache.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Resolves a named (non-emoji) typeface. The installed family list wins
    /// whenever the family is natively available, so a GoogleFontFetcher-downloaded copy
    /// of an installed family can never displace the native one. Only genuinely
    /// missing families are looked up in the on-disk cache, and then only by exact file.
    /// </summary>
    SKTypeface ResolveNamedTypeface(TypefaceInfo info)
    {
        // Downloaded files are consulted only for families not installed, so a download never
        // displaces an installed family.
        if (!string.IsNullOrEmpty(info.FontFamily)
            && fontFetcher != null
            && !installedFamiliesLower.Contains(info.FontFamily.ToLowerInvariant()))
        {
            var path = fontFetcher.TryGetCachedFontPath(
                info.FontFamily, info.Weight, info.FontStyleSlant);
            if (path != null)
            {
                try
                {
                    // Any failure loading the downloaded file falls back to lookup by family name.
                    var typeface = SKTypeface.FromFile(path);
                    if (typeface != null) { return typeface; }
                }
                catch { /* fall through to family lookup */ }
            }
        }

        return SKTypeface.FromFamilyName(
            info.FontFamily, info.Weight, info.Width, info.FontStyleSlant);
    }
}
}
