using System;
using System.Linq;
using System.IO.Compression;
using SkiaSharp;
using WelreLio.Core.OffscreenStage;
using WelreLio.Sys.Logging;

namespace WelreLio.Drawing.SkiaSharp
{
    /// <summary>
    /// Resolves Google Font files from a local cache directory and optionally fetches missing
    /// fonts asynchronously from a remote font archive endpoint.
    /// Font names typically are the same as the Google fonts repository but with underscores instead of spaces
    /// e.g."Roboto_Mono" instead of "Roboto Mono".
    /// A cached file path follows the convention
    ///     {cacheRootDirectory}/{FontFamily (spaces → underscores)}/*.ttf
    /// The first call for an unknown font returns null and kicks off a background download.
    /// Once the download has made the file available, subsequent calls return the cached path;
    /// families recorded in <see cref="knownMissing"/> are not downloaded again.
    /// </summary>
    public sealed class GoogleFontFetcher : IFontDownloadStatus
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Drawing.SkiaSharp.GoogleFontFetcher");

        /// <summary>
        /// Address the family zips are fetched from, given by the caller from configuration
        /// (CoreConfiguration.FontDownloadBaseUrl); without one every download fails and the
        /// family is recorded as missing.
        /// </summary>
        private readonly string? downloadBaseUrl;

        private readonly string cacheRootDirectory;
        private readonly bool enableDownload;
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Tasks.Task> inFlightDownloads
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> knownMissing
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Fires after a font family has been successfully downloaded to the
        /// on-disk cache. Subscribers can invoke <see cref="TryGetCachedFontPath"/> to
        /// pick up the newly-available file path.</summary>
        public event System.Action<string>? FontDownloaded;

        public GoogleFontFetcher(string cacheRootDirectory, bool enableNetworkDownload, System.Net.Http.HttpClient? httpClient = null, string? downloadBaseUrl = null)
        {
            this.cacheRootDirectory = cacheRootDirectory;
            this.enableDownload = enableNetworkDownload;
            this.downloadBaseUrl = downloadBaseUrl;
            this.httpClient = httpClient ?? new System.Net.Http.HttpClient();
        }

        /// <summary>
        /// Returns a file path of the closest-matching cached font, or null if the family
        /// isn't cached. When the family is not cached, initiates an async download (once)
        /// so subsequent calls will find it. The <paramref name="weight"/> and
        /// <paramref name="slant"/> hints disambiguate when multiple variants are in the
        /// cache; otherwise the first file is returned.
        /// </summary>
        public string? TryGetCachedFontPath(string fontFamily, SKFontStyleWeight weight, SKFontStyleSlant slant)
        {
            if (string.IsNullOrWhiteSpace(fontFamily) || string.IsNullOrEmpty(cacheRootDirectory))
                return null;

            string safeName = SafeName(fontFamily);
            string dir = System.IO.Path.Combine(cacheRootDirectory, safeName);
            // Rejects family names that resolve outside the cache root, such as ones containing
            // relative path segments.
            if (!IsWithinDirectory(cacheRootDirectory, dir))
                return null;

            string[] candidates = Array.Empty<string>();
            if (System.IO.Directory.Exists(dir))
            {
                // Only .ttf and .otf files count as candidates; other extracted files are ignored.
                candidates = System.IO.Directory.EnumerateFiles(dir)
                    .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }

            if (candidates.Length == 0)
            {
                // Failed or rejected families are remembered in knownMissing so a missing font
                // does not trigger a download on every lookup.
                if (enableDownload && !knownMissing.ContainsKey(safeName))
                {
                    // GetOrAdd keys by safe name, so concurrent callers for the same family share
                    // one download task; the entry is never removed, so a finished or failed task
                    // stays cached here.
                    inFlightDownloads.GetOrAdd(safeName, _ => System.Threading.Tasks.Task.Run(
                        () => DownloadAsync(fontFamily, safeName)));
                }
                // Returns null even when a download was just started; the caller must call again
                // after FontDownloaded fires or the pending task completes.
                return null;
            }

            return PickBestMatch(candidates, weight, slant);
        }

        /// <summary>
        /// Returns the download task for a font family, or null if no download has been
        /// started. Lets callers wait on the async fetch before re-rendering.
        /// </summary>
        public System.Threading.Tasks.Task? GetPendingDownloadAsync(string fontFamily)
        {
            if (string.IsNullOrWhiteSpace(fontFamily)) return null;
            var safeName = SafeName(fontFamily);
            return inFlightDownloads.TryGetValue(safeName, out var task) ? task : null;
        }

        private async System.Threading.Tasks.Task DownloadAsync(string fontFamily, string safeName)
        {
            try
            {
                string url = $"{downloadBaseUrl}{safeName}.zip";
                string familyDir = System.IO.Path.Combine(cacheRootDirectory, safeName);
                if (!IsWithinDirectory(cacheRootDirectory, familyDir))
                {
                    logger.Warn($"Google font '{fontFamily}' has an invalid family name");
                    knownMissing[safeName] = true;
                    return;
                }
                System.IO.Directory.CreateDirectory(cacheRootDirectory);

                using (var response = await httpClient.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Warn($"Google font '{fontFamily}' download failed: HTTP {(int)response.StatusCode} from {url}");
                        // A non-success status marks the family missing for the lifetime of this
                        // instance, so later lookups will not retry.
                        knownMissing[safeName] = true;
                        return;
                    }

                    System.IO.Directory.CreateDirectory(familyDir);

                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries in the archive have an empty Name and are skipped;
                        // only the file name is used, so nested folders are flattened into the
                        // family directory.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;
                        var dest = System.IO.Path.Combine(familyDir, entry.Name);
                        // Entries whose combined path would resolve outside the family directory
                        // are skipped rather than extracted.
                        if (!IsWithinDirectory(familyDir, dest))
                            continue;
                        entry.ExtractToFile(dest, overwrite: true);
                    }
                }
                logger.Info($"Google font '{fontFamily}' downloaded to {familyDir}");
                // A throwing subscriber is logged instead of falling into the outer catch, which
                // would wrongly mark an already extracted family as missing.
                try { FontDownloaded?.Invoke(fontFamily); }
                catch (Exception e) { logger.Warn($"FontDownloaded handler threw for '{fontFamily}': {e.Message}"); }
            }
            catch (Exception ex)
            {
                logger.Warn($"Google font '{fontFamily}' download error: {ex.Message}");
                knownMissing[safeName] = true;
            }
        }

        private static string SafeName(string fontFamily) => fontFamily.Replace(" ", "_");

        private static bool IsWithinDirectory(string baseDir, string path)
        {
            string root = System.IO.Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling such as "fonts2" from passing as inside
            // "fonts".
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar))
                root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            // Ordinal comparison is case-sensitive, so a path differing only in letter case from
            // the root is treated as outside it.
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks the file whose weight+slant metadata is closest to the requested style. The
        /// Google Fonts repo names files e.g. Inter-Italic-VariableFont_opsz,wght.ttf and
        /// ExpandedSemiBold.ttf. A slant match scores highest; then weight proximity; a
        /// "regular" file gets a small bonus at normal weight.
        /// </summary>
        private static string PickBestMatch(string[] files, SKFontStyleWeight weight, SKFontStyleSlant slant)
        {
            // Starts below any reachable score so the first file always replaces the default; on
            // equal scores the earlier file wins.
            int best = int.MinValue;
            string chosen = files[0];
            foreach (var f in files)
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(f);
                int score = ScoreFile(name, weight, slant);
                if (score > best)
                {
                    best = score;
                    chosen = f;
                }
            }
            return chosen;
        }

        private static int ScoreFile(string name, SKFontStyleWeight weight, SKFontStyleSlant slant)
        {
            var lower = name.ToLowerInvariant();
            bool fileIsItalic = lower.Contains("italic") || lower.Contains("oblique");
            int fileWeightGuess = GuessWeight(lower);

            int score = 0;
            // The slant match is worth 100, outweighing most weight gaps: an italic file at the
            // wrong weight usually beats an upright one at the exact weight.
            if ((slant != SKFontStyleSlant.Upright) == fileIsItalic) score += 100;
            // Weight distance subtracts directly, e.g. requesting 700 against a "Light" file (300)
            // costs 400.
            score -= Math.Abs((int)weight - fileWeightGuess);
            // At weight 400 a "Regular" file outranks one that merely lacks a weight keyword,
            // since both guess 400.
            if ((int)weight == (int)SKFontStyleWeight.Normal && lower.Contains("regular")) score += 20;
            return score;
        }

        private static int GuessWeight(string lowerName)
        {
            // Order matters: the compound names must be tested before "light" and "bold",
            // otherwise "ExtraLight" would score 300 and "SemiBold" 700.
            if (lowerName.Contains("thin")) return 100;
            if (lowerName.Contains("extralight") || lowerName.Contains("ultralight")) return 200;
            if (lowerName.Contains("light")) return 300;
            if (lowerName.Contains("medium")) return 500;
            if (lowerName.Contains("semibold") || lowerName.Contains("demibold")) return 600;
            if (lowerName.Contains("extrabold") || lowerName.Contains("ultrabold")) return 800;
            if (lowerName.Contains("black") || lowerName.Contains("heavy")) return 900;
            if (lowerName.Contains("bold")) return 700;
            return 400;
        }
    }
}
