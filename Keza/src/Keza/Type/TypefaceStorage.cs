/*
 * Keeps one process-wide registry of loaded typefaces, from embedded resources and from a local
 * font folder. It downloads missing families and sample fonts, and picks the closest loaded face
 * for a family, weight, width and slant request. Loading adds faces, under loadingFontsLock, to
 * loadedTypefaces, the family-name set and a face-to-location map. Matching scores every face in a
 * snapshot of that list and caches the winner by a string key. A family download unzips into a
 * folder named by the family's safe name and rescans; a sample download writes a single file into
 * the samples folder. Both then clear this class's match cache and TypefaceManager's cache and
 * raise NewTypefaceLoaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SkiaSharp;
using System.Reflection;
using System.IO;
using WelreLio.Sys;
using System.Diagnostics;
using WelreLio.Sys.Logging;

namespace Keza.Type
{
    public class TypefaceLoadedEventArgs : EventArgs
    {
        /// <summary>
        /// Tells handlers whether a sample file or a full family finished loading.
        /// </summary>
        public readonly bool IsSample;
        public TypefaceLoadedEventArgs(bool isSample) {
            IsSample = isSample;
        }
    }

    public class TypefaceStorage
    {
        #region "Static members"
        private static readonly ILogger logger = LogManager.GetLogger("Keza.Type.TypefaceStorage");
        /// <summary>
        /// Created by the static initializer, so the first use of this class runs the constructor
        /// and its scan of the font folder.
        /// </summary>
        internal static readonly TypefaceStorage Instance = new TypefaceStorage();
        #endregion

        /// <summary>
        /// Raised only from the download completion callbacks, after both caches are cleared.
        /// </summary>
        public EventHandler <TypefaceLoadedEventArgs> NewTypefaceLoaded;
        
        List<SKTypeface> loadedTypefaces = new List<SKTypeface>();
        /// <summary>
        /// Resource faces are listed under their own FamilyName, and folder faces under the name
        /// rebuilt from the folder's safe name.
        /// </summary>
        HashSet<string> loadedTypefaceFamilyNames = new HashSet<string>();
        /// <summary>
        /// Only families loaded from assembly resources.
        /// </summary>
        HashSet<string> builtInTypefaceFamilyNames = new HashSet<string>();
        /// <summary>
        /// Keyed by the requested family name; entries are never removed.
        /// </summary>
        Dictionary<string, SKTypeface> sampleTypefaces = new Dictionary<string, SKTypeface>();
        /// <summary>
        /// Holds real family names, while the sample set below holds safe names.
        /// </summary>
        HashSet<string> downloadingFontFamilies = new HashSet<string>();
        HashSet<string> downloadingSampleFontFamilySafeNames = new HashSet<string>();
        /// <summary>
        /// The value is "res:" plus the resource name for embedded fonts, or the full file path for
        /// folder fonts.
        /// </summary>
        Dictionary<SKTypeface, string> typefaceToFontLocation = new Dictionary<SKTypeface, string>();
        SKTypeface defaultTypeface;
        const string FontLocationResourcePrefix = "res:";

        object loadingFontsLock = new object();
        object sampleFontLoadingLock = new object();
        /// <summary>
        /// Maps the string key built in GetSKTypefaceInternal to the chosen face; every access
        /// locks the dictionary itself.
        /// </summary>
        Dictionary<string, SKTypeface> typefaceMatchCache = new Dictionary<string, SKTypeface>();

        TypefaceStorage()
        {
            // The default face is created before any loading, so it is available as the fallback
            // for empty families and empty face lists.
            defaultTypeface = SKTypeface.CreateDefault();

            var sw = new Stopwatch();
            sw.Start();
            LoadDownloadedFonts();
            logger.Info(LogMessage.Create($"Loaded {loadedTypefaces.Count} fonts in {sw.ElapsedMilliseconds}"));
        }

        /// <summary>
        /// Load typefaces from an assembly
        /// </summary>
        public static void LoadFonts(Assembly assembly)
        {
            // Resource fonts are not loaded by the constructor; they appear only after this is
            // called for an assembly.
            Instance.LoadFontsFromAssembly(assembly);
        }

        void LoadFontsFromAssembly(Assembly assembly)
        {
            string[] names = assembly.GetManifestResourceNames();
            lock (loadingFontsLock)
            {
                foreach (var name in names)
                {
                    // Only resource names ending in .ttf or .otf (case-insensitive) are loaded.
                    if (name.EndsWith(".ttf", StringComparison.InvariantCultureIgnoreCase) || name.EndsWith(".otf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var stream = assembly.GetManifestResourceStream(name);
                        var typeface = SKTypeface.FromStream(stream);
                        loadedTypefaces.Add(typeface);
                        loadedTypefaceFamilyNames.Add(typeface.FamilyName);
                        builtInTypefaceFamilyNames.Add(typeface.FamilyName);
                        typefaceToFontLocation.Add(typeface, FontLocationResourcePrefix + name);
                        logger.Info(LogMessage.Create($"Loaded {name} - \"{typeface.FamilyName}\" Weight:{typeface.FontWeight} Slant:{typeface.FontSlant} Width:{typeface.FontWidth}"));
                    }
                }
            }
        }

        public static Assembly GetAssembly()
        {
            // Returns the assembly that contains this class.
            return Assembly.GetExecutingAssembly();
        }
        
        /// <summary>
        /// Load typefaces from the fonts downloaded into the local machine.
        /// </summary>
        void LoadDownloadedFonts()
        {
            // With no font folder, nothing is loaded and the constructor logs a count of 0.
            if (!Directory.Exists(KezaPreferences.FontFolderPath))
            {
                return;
            }
        
            lock (loadingFontsLock)
            {
                foreach (string familyFolder in Directory.EnumerateDirectories(KezaPreferences.FontFolderPath))
                {
                    string safeName = Path.GetFileName(familyFolder);
                    // The samples folder holds single sample files and is loaded on demand by
                    // GetSKTypefaceInternal, not here.
                    if (safeName == "samples")
                    {
                        continue;
                    }
                    // Skips folders whose safe name matches any family already loaded. A rescan
                    // after a download therefore loads only the new folder and does not add its
                    // faces twice.
                    if (FontFamilies.Any(f => GetFontFamilySafeName(f) == safeName))
                    {
                        // already loaded from builtin
                        continue;
                    }
        
                    foreach (string fontFile in Directory.EnumerateFiles(familyFolder))
                    {
                        if (fontFile.EndsWith(".ttf", StringComparison.InvariantCultureIgnoreCase) || fontFile.EndsWith(".otf", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The family name comes from the folder name, with underscores turned
                            // back into spaces, not from the font file itself.
                            string familyName = GetRealFontFamilyNameFromSafeName(safeName);
                            var stream = File.Open(fontFile, FileMode.Open, FileAccess.Read);
                            var typeface = SKTypeface.FromStream(stream);
                            if (typeface == null)
                            {
                                logger.Warn(LogMessage.Create("Failed to load typeface from file " + fontFile + "."));
                                stream.Dispose();
                            }
                            else
                            {
                                loadedTypefaces.Add(typeface);
                                loadedTypefaceFamilyNames.Add(familyName);
                                typefaceToFontLocation.Add(typeface, Path.GetFullPath(fontFile));
                                logger.Info(LogMessage.Create($"Loaded {Path.GetFullPath(fontFile)} - \"{familyName}\" Weight:{typeface.FontWeight} Slant:{typeface.FontSlant} Width:{typeface.FontWidth}"));

                                // Folder names with characters other than letters, digits and '_'
                                // cannot round-trip. For example, folder "Foo-Bar" gives family
                                // "Foo-Bar", whose safe name is "Foo_Bar", so the mismatch is
                                // logged.
                                if (GetFontFamilySafeName(familyName) != safeName)
                                {
                                    logger.Error(LogMessage.Create($"Font family name mismatch with safeName for {familyName} - {Path.GetFullPath(fontFile)}."));
                                    
                                }
        
                                logger.Info(LogMessage.Create("Continuing with remaining font files."));
                                // Continues with the remaining files and families, so every face
                                // on disk is added in one call.
                                continue;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Replaces every char outside ASCII letters and digits with '_', including non-ASCII
        /// letters. For example, "Roboto Mono" becomes "Roboto_Mono". Different names can map to
        /// the same safe name.
        /// </summary>
        public static string GetFontFamilySafeName(string name)
        {
            StringBuilder safeName = new StringBuilder();
        
            foreach (char c in name)
            {
                if (c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
                {
                    safeName.Append(c);
                }
                else
                {
                    safeName.Append('_');
                }
            }
        
            return safeName.ToString();
        }
        
        public static string GetRealFontFamilyNameFromSafeName(string safename)
        {
            // Only restores spaces; any other character replaced by '_' comes back as a space.
            return safename.Replace('_', ' ');
        }
        
        void InitiateDownload(string fontFamily)
        {

            // Marked as downloading before the request starts, so RequestPrimaryFontFamily ignores
            // repeat requests until loading ends.
            downloadingFontFamilies.Add(fontFamily);
            
            string safeName = GetFontFamilySafeName(fontFamily);
            string filename = safeName + ".zip";
            // The remote name is the safe name plus .zip, appended to the configured download
            // base.
            string URL = KezaPreferences.FontDownloadBase + filename;
            
            logger.Info(LogMessage.Create("Downloading " + fontFamily + " from " + URL));

            string parentFolder = Path.Combine(KezaPreferences.FontFolderPath, safeName);
            string zipFilePath = Path.Combine(parentFolder, filename);

            KezaUtilities.DownloadFileAsync(URL, false, zipFilePath, async () =>
            {
                logger.Info(LogMessage.Create("Download of " + fontFamily + " complete"));

                await FileUtility.UnzipAsync(zipFilePath, parentFolder);

                logger.Info(LogMessage.Create("Extracted " + fontFamily + " to " + Path.GetFullPath(parentFolder)));

                File.Delete(zipFilePath);

                // The folder is rescanned before the family leaves the downloading set, so
                // IsFontInstalledOrDownloading stays true the whole time.
                LoadDownloadedFonts();
                downloadingFontFamilies.Remove(fontFamily);
                lock (typefaceMatchCache)
                {
                    typefaceMatchCache.Clear();
                }
                // Both caches are cleared because entries stored while the family was missing
                // point at substitutes.
                TypefaceManager.Instance.ClearCache();

                NewTypefaceLoaded?.Invoke(this, new TypefaceLoadedEventArgs(isSample: false));
            }).EnableExceptionLogging("TypefaceStorage.InitiateDownloadAsync");
        }

        static string GetSampleFontFilePath(string fontFamily)
        {
            string safeName = GetFontFamilySafeName(fontFamily);
            // Samples are stored flat as samples/<safe name>.ttf, apart from the per-family
            // folders.
            return Path.Combine(Path.Combine(KezaPreferences.FontFolderPath, "samples"), safeName + ".ttf");
        }
        
        void InitiateSampleDownload(string fontFamily)
        {
            string safeName = GetFontFamilySafeName(fontFamily);
            downloadingSampleFontFamilySafeNames.Add(safeName);
            // The remote sample sits inside the family's folder on the server, while the local
            // copy goes to the flat samples path.
            string filename = safeName + "/sample.ttf";
            string URL = KezaPreferences.FontDownloadBase + filename;
            
            logger.Info(LogMessage.Create("Downloading sample of " + fontFamily + " from " + URL));

            string sampleFilePath = GetSampleFontFilePath(fontFamily);

            KezaUtilities.DownloadFileAsync(URL, false, sampleFilePath, () =>
            {
                logger.Info(LogMessage.Create("Download sample of " + fontFamily + " complete"));

                // The completed sample is not loaded here. Clearing the caches makes the next
                // sample request read it from disk.
                downloadingSampleFontFamilySafeNames.Remove(safeName);
                lock (typefaceMatchCache)
                {
                    typefaceMatchCache.Clear();
                }
                TypefaceManager.Instance.ClearCache();
                
                NewTypefaceLoaded?.Invoke(this, new TypefaceLoadedEventArgs(isSample: true));
            });
        }

        public static bool IsFontInstalledOrDownloading(string fontFamily)
        {
            // A null family counts as present, so RequestPrimaryFontFamily does nothing for null.
            return fontFamily == null || Instance.loadedTypefaceFamilyNames.Contains(fontFamily) || Instance.downloadingFontFamilies.Contains(fontFamily);
        }
        
        public static string[] GetBuiltInFontNames()
        {
            // Returns a sorted copy, so callers cannot change the internal set.
            var families = Instance.builtInTypefaceFamilyNames.ToList();
            families.Sort();
            return families.ToArray();
        }

        public static string[] GetLocalFontNames()
        {
            var families = Instance.loadedTypefaceFamilyNames.ToList();
            families.Sort();
            return families.ToArray();
        }
        
        static bool IsSampleFontDownloading(string fontFamily)
        {
            string safeName = GetFontFamilySafeName(fontFamily);
            return Instance.downloadingSampleFontFamilySafeNames.Contains(safeName);
        }
        
        static bool IsSampleFontAvailable(string fontFamily)
        {
            string fontFile = GetSampleFontFilePath(fontFamily);
            // A zero-length file counts as unavailable, so an empty file left at the path is not
            // opened.
            return File.Exists(fontFile) && new FileInfo(fontFile).Length > 0;
        }

        internal static void RequestPrimaryFontFamily(string fontFamily)
        {
            if (IsFontInstalledOrDownloading(fontFamily))
            {
                // already loading or all loaded
                return;
            }

            Instance.InitiateDownload(fontFamily);
        }

        /// <summary>
        /// Returns the closest loaded typeface for the request, defaulting when the family is
        /// empty. Results are cached by a string key of all inputs; the cache is cleared whenever
        /// a downloaded family or sample finishes loading.
        /// </summary>
        SKTypeface GetSKTypefaceInternal(string fontFamily,  int weight, int width, SKFontStyleSlant fontStyleSlant, bool useSampleFont)
        {
            // An empty or null family skips matching and caching and returns the default face.
            if (string.IsNullOrEmpty(fontFamily))
            {
                return defaultTypeface;
            }
        
            // The key joins every input with '_', so requests that differ in any input are cached
            // apart.
            string matchKey = fontFamily + "_" + weight.ToString() + "_" + width.ToString() + "_" + fontStyleSlant.ToString()  + "_" + useSampleFont.ToString();
            lock (typefaceMatchCache)
            {
                if (typefaceMatchCache.ContainsKey(matchKey))
                {
                    // A cached match is returned before the sample logic runs; the cache is
                    // cleared when a sample or family finishes downloading.
                    return typefaceMatchCache[matchKey];
                }
            }

            if (useSampleFont)
            {
                lock (sampleFontLoadingLock)
                {
                    // Sample fonts are used only while the real family is neither loaded nor
                    // downloading. Once a download starts, requests fall through to scoring.
                    if (!IsFontInstalledOrDownloading(fontFamily))
                    {
                        // sample font will remain forever in cache and does not need to be loaded again - give it priority before checking if already downloaded
                        if (sampleTypefaces.ContainsKey(fontFamily))
                        {
                            // A cached sample face is returned straight from sampleTypefaces
                            // without going into the match cache.
                            return sampleTypefaces[fontFamily];
                        }
                        else if (IsSampleFontAvailable(fontFamily))
                        {
                            string sampleFontFile = GetSampleFontFilePath(fontFamily);
                            try
                            {
                                var typeface = SKTypeface.FromStream(File.Open(sampleFontFile, FileMode.Open, FileAccess.Read));
                                if (typeface == null)
                                {
                                    logger.Warn(LogMessage.Create("Failed to load typeface from file " + sampleFontFile +  "."));
                                }
                                else
                                {
                                    logger.Info(LogMessage.Create($"Loaded sample font \"{typeface.FamilyName}\" Weight:{typeface.FontWeight} Slant:{typeface.FontSlant} Width:{typeface.FontWidth}"));
                                    sampleTypefaces[fontFamily] = typeface;
                                    // A sample read from disk is kept in sampleTypefaces, so the
                                    // file is opened only once.
                                    return typeface;
                                }
                            }
                            catch (IOException)
                            {
                                // The file exists and is non-empty, but it's not a valid font file yet
                                // It could be mid-download
                                logger.Warn(LogMessage.Create("Failed to open file " + sampleFontFile + " - download may not be complete."));
                            }
                        }
                        else if (!IsSampleFontDownloading(fontFamily))
                        {
                            // Starts the sample download and falls through to scoring. That result
                            // is cached until the completion callback clears the cache.
                            InitiateSampleDownload(fontFamily);
                        }
                    }
                }
            }
            
            SKTypeface retval = defaultTypeface;
            float closest = -1;
            SKTypeface[] typefacesSnapshot;
            lock (loadingFontsLock)
            {
                // Scores a copy of the list, so loads running during the scan do not change what
                // is iterated.
                typefacesSnapshot = loadedTypefaces.ToArray();
            }
            foreach (var typeface in typefacesSnapshot)
            {
                // family is the most important match
                float typefaceFamilyMatch = typeface.FamilyName == fontFamily ? 0 : 1;
        
                // A weight difference of 800, such as 100 against 900, scores 1. For example, a
                // request for 700 scores 0.375 against a 400 face and 0.249 against a 900 face, so
                // the heavier face wins.
                float typefaceWeightMatch = (Math.Abs(typeface.FontWeight - weight) / 800.0f);
                if (typeface.FontWeight > weight)
                {
                    // Bias fonts that are more bold than lighter to present a better appearance than the lighter font replaced with a bold font
                    typefaceWeightMatch -= 0.001f;
                }

                // A width gap of 8 (the span between the narrowest and widest SKFontStyleWidth
                // values) scores 1.
                float typefaceWidthMatch = (Math.Abs(typeface.FontWidth - width) / 8.0f);
                
                // slant is unlikely different - normal and italic should resolve to different typefaces, but bold italic
                // could potentially match another weight that happens to have .italic as fontstyleslant
                float typefaceSlantMatch = 0;
                if (typeface.FontSlant != fontStyleSlant)
                {
                    // Upright against italic or oblique costs 1, while italic against oblique
                    // costs only 0.01.
                    if (fontStyleSlant == SKFontStyleSlant.Upright || typeface.FontSlant == SKFontStyleSlant.Upright)
                    {
                        typefaceSlantMatch = 1;
                    }
                    else
                    {
                        typefaceSlantMatch = 0.01f;
                    }
                }

                // With weights between 100 and 900 and widths between 1 and 9, the non-family
                // terms add up to at most 10 + 20 + 20 = 50. So any face of the requested family
                // beats every face of another family, which adds 100.
                float total = typefaceFamilyMatch * 100 + typefaceWeightMatch * 10 + typefaceWidthMatch * 20 + typefaceSlantMatch * 20;
                // The -1 sentinel makes the first face the initial choice, and the strict
                // comparison keeps the earliest-loaded face on ties. An empty list leaves the
                // default face, which is still cached.
                if (closest == -1 || closest > total)
                {
                    closest = total;
                    retval = typeface;
                }
            }
            
            lock (typefaceMatchCache)
            {
                typefaceMatchCache[matchKey] = retval;
            }
            
            return retval;
        }
        
        internal string[] FontFamilies
        {
            get
            {
                // Returns a snapshot array, so it is safe to enumerate while the set is later
                // changed.
                return loadedTypefaceFamilyNames.ToArray();
            }
        }

        public static bool HasFontFamily(string fontFamily)
        {
            // Checks only faces this class has loaded, not system fonts.
            return Instance.loadedTypefaceFamilyNames.Contains(fontFamily);
        }

        internal static SKTypeface GetSKTypeface(string fontFamily,  int weight, int width, SKFontStyleSlant fontStyleSlant, bool useSampleFont)
        {
            return Instance.GetSKTypefaceInternal(fontFamily, weight, width, fontStyleSlant, useSampleFont);
        }

        public static string GetSKTypefaceLocation(string fontFamily,  int weight, int width, SKFontStyleSlant fontStyleSlant, bool useSampleFont, out bool isResource)
        {
            var typeface = Instance.GetSKTypefaceInternal(fontFamily, weight, width, fontStyleSlant, useSampleFont);
            // Default and sample faces are never added to the location map, so they give null with
            // isResource false.
            if (Instance.typefaceToFontLocation.ContainsKey(typeface))
            {
                string location = Instance.typefaceToFontLocation[typeface];
                if (location.StartsWith(FontLocationResourcePrefix))
                {
                    isResource = true;
                    // Strips the "res:" prefix so the caller gets the plain manifest resource
                    // name.
                    return location.Substring(FontLocationResourcePrefix.Length);
                }
                else
                {
                    isResource = false;
                    return location;
                }
            }
            else
            {
                isResource = false;
                return null;
            }
        }
    }
}
