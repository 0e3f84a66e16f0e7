/*
 * Loads interface text from embedded resource files into one dictionary per language code, keyed
 * "Section.id" with an array of text variants, and answers lookups with a fallback to the en-US
 * dictionary. InitializeAsync runs once: it lists the embedded languages for the current platform,
 * loads en-US, and then loads the requested language. The GetText overloads load further languages
 * on demand through EnsureLanguageLoaded. Lookups that use the fallback need en-US to be loaded
 * first. The static constructor builds the reverse language map that GetLocalizationCode, GetDict
 * and GetText rely on, and the class also provides culture-formatted date strings and language
 * display names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WelreLio.Core.FileSystem;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Core;

public static class Localization
    {
        /// <summary>
        /// Placeholder entry that stays first in SupportedInterfaceLanguages; system-language
        /// matching skips it.
        /// </summary>
        public static readonly string AUTOMATIC_LANGUAGE = "Auto-detected";
        /// <summary>
        /// Holds only the placeholder until discovery appends codes sorted by display name.
        /// InitializeAsync treats a count below 2 as "not yet discovered".
        /// </summary>
        public static List<string> SupportedInterfaceLanguages = new List<string> { AUTOMATIC_LANGUAGE };
        
        private const string USER_CUSTOM_LOCALIZATION_FILE = "Localization.txt";
        public const string FALLBACK_LOCALIZATION_LANGUAGE = "en-US";
        /// <summary>
        /// Prefix for a key that is found in neither dictionary, giving results like "Localization
        /// ? Menu.Save : 1".
        /// </summary>
        private const string MissingPrompt = "Localization ? ";
        
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Localization");
        
        /// <summary>
        /// Maps a language code such as "fr-FR" to its parsed text. A concurrent dictionary is used
        /// so that EnsureLanguageLoaded can call TryAdd without a lock.
        /// </summary>
        private static ConcurrentDictionary<string, Dictionary<string, string[]>> _langToLocalizedText = new();
        /// <summary>
        /// Set during discovery; it stays "" if no embedded language matches the current culture.
        /// </summary>
        private static string _systemLanguageCode = "";
        private static bool _initialized = false;
        /// <summary>
        /// When true, text served from the en-US fallback is prefixed with "*".
        /// </summary>
        private static bool _isLocalizationDevelopmentMode = false;
        /// <summary>
        /// Filled on the first dictionary build and reused afterwards for file-existence checks.
        /// </summary>
        private static string[]? _resourceNames = null;// stores a list of resource names which can be parsed for distinct languages
        /// <summary>
        /// The indexer throws KeyNotFoundException if en-US has not been loaded yet, so every
        /// fallback path depends on InitializeAsync having run.
        /// </summary>
        private static Dictionary<string, string[]> LocalizedTextFallback => _langToLocalizedText[FALLBACK_LOCALIZATION_LANGUAGE];
        /// <summary>
        /// Stored by InitializeAsync. Until then it is null, so lazy loading in GetText(textId,
        /// index, LanguageSelection) does nothing.
        /// </summary>
        private static BackendPlatformInfo _backendPlatformInfo;

        private const string LocalizationPrefix = "Localization_";
        private const string LocalizationMobilePrefix = "Localization_Mobile_";
        /// <summary>
        /// This prefix starts with LocalizationPrefix, so discovery's prefix test also matches
        /// Vulcan files and must test for them separately.
        /// </summary>
        private const string LocalizationVulcanPrefix = "Localization_Vulcan_";

        public static async Task InitializeAsync(
            BackendPlatformInfo backendPlatformInfo,
            LanguageSelection interfaceLanguage)
        {
            // Later calls return at once, even if they pass a different language or platform.
            if (_initialized)
                return;

            _initialized = true;
            _backendPlatformInfo = backendPlatformInfo;
            
            // Discovery runs only while the list holds nothing but the placeholder, so it does not
            // append the same codes twice.
            if (SupportedInterfaceLanguages.Count < 2)
            {
                await DiscoverSupportedInterfaceLanguagesAsync(_backendPlatformInfo);
            }
            
            // en-US is loaded before the selected language because every lookup reads
            // LocalizedTextFallback.
            EnsureLanguageLoaded(_backendPlatformInfo, FALLBACK_LOCALIZATION_LANGUAGE);
            
            // GetLocalizationCode returns null for a selection that has no code, and
            // EnsureLanguageLoaded then returns without loading anything.
            var languageCode = GetLocalizationCode(interfaceLanguage);
            EnsureLanguageLoaded(_backendPlatformInfo, languageCode);
        }

        /// <summary>
        /// A code is parsed only once. If another call adds the same code between the check and
        /// TryAdd, TryAdd keeps the first entry and the second dictionary is dropped.
        /// </summary>
        public static void EnsureLanguageLoaded(BackendPlatformInfo backendPlatformInfo, string languageCode)
        {
            if (backendPlatformInfo == null || string.IsNullOrEmpty(languageCode))
                return;
            
            if (!_langToLocalizedText.ContainsKey(languageCode))
                _langToLocalizedText.TryAdd(
                    languageCode, 
                    GetLocalizationDictionary(backendPlatformInfo, languageCode));
        }

        /// <summary>
        /// Merges the platform-specific Vulcan file and the general file into one dictionary.
        /// Because the line parser skips keys that are already present, entries read from the
        /// Vulcan file win over the same keys in the general file.
        /// </summary>
        private static Dictionary<string, string[]> GetLocalizationDictionary(BackendPlatformInfo backendPlatformInfo, string language)
        {
            Assembly assembly = Assembly.GetAssembly(typeof(Localization));
            if (_resourceNames == null)
                _resourceNames = assembly.GetManifestResourceNames();
            
            string localizationFileName = $"{LocalizationPrefix}{language}.txt";
            
            // A language with no general file falls back to the en-US file, so "xx-YY" loads
            // "Localization_en-US.txt". The Vulcan file name is not replaced, so a missing Vulcan
            // file only produces a warning.
            if (!_resourceNames.Any(n => n.EndsWith(localizationFileName)))
                localizationFileName = "Localization_en-US.txt";

            string localizationVulcanFile = $"{LocalizationVulcanPrefix}{language}.txt";
            
            Dictionary<string, string[]> dict = new ();
            
            // The same three platform flags select Vulcan files during discovery.
            if (backendPlatformInfo.IsVulcan || backendPlatformInfo.IsDeku || backendPlatformInfo.IsCerebro)
            using (Stream? stream =
                   assembly.GetManifestResourceStream($"WelreLio.Core.Resources.{localizationVulcanFile}"))
            {
                if (stream != null)
                    AddStreamToDictionary(stream, dict, backendPlatformInfo);
                else
                    logger.Warn(LogMessage.Create($"Vulcan localization file not found: {localizationVulcanFile}"));
            }
            
            // Resource names carry the namespace prefix, so the file name alone would not be
            // found.
            using (Stream? stream = assembly.GetManifestResourceStream($"WelreLio.Core.Resources.{localizationFileName}"))
            {
                if (stream != null)
                    AddStreamToDictionary(stream, dict, backendPlatformInfo);
                else
                    logger.Warn(LogMessage.Create($"Localization file not found: {localizationFileName}"));
            }
            
            return dict;
        }
       
        /// <summary>
        /// Returns "" until discovery has found a match for the current culture.
        /// </summary>
        public static string GetSupportedSystemLanguageCode()
        {
            return _systemLanguageCode;
        }
        
        private static void AddStreamToDictionary(Stream stream, Dictionary<string, string[]> dict, BackendPlatformInfo backendPlatformInfo)
        {
            // Every line is read into memory first, because the parser trims the array in place
            // before it parses.
            List<string> lines = new List<string>();
            using (StreamReader resStream = new StreamReader(stream, Encoding.UTF8))
            {
                string? line;
                while ((line = resStream.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            AddLocalizationLinesToDictionary(backendPlatformInfo, lines.ToArray(), dict);
        }

        // Discover what languages we have an embedded localization file 
        private static async Task DiscoverSupportedInterfaceLanguagesAsync(BackendPlatformInfo backendPlatformInfo)
        {
            Assembly assembly = Assembly.GetAssembly(typeof(Localization));
            string[] names = assembly.GetManifestResourceNames();

            // Each pair holds a code and its CultureInfo display name. The display name is used
            // only as the sort key.
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

            foreach (string name in names)
            {
                // Resource names look like "WelreLio.Core.Resources.Localization_fr-FR.txt", so the
                // part before the extension is the file name. The language is the text after the
                // last underscore, for example "fr-FR" from "Localization_Vulcan_fr-FR".
                var parts = name.Split('.');
                if (parts.Length >= 2)
                {
                    string fileName = parts[parts.Length - 2];
                    if (fileName.StartsWith(LocalizationPrefix))
                    {
                        int loc = fileName.LastIndexOf("_");
                        string shortLang = fileName.Substring(loc + 1);
                        // Constructing CultureInfo from a resource-derived code throws
                        // CultureNotFoundException if .NET does not recognise the code.
                        string longLang = new CultureInfo(shortLang).DisplayName;
                        bool isVulcanTarget = fileName.StartsWith(LocalizationVulcanPrefix);
                        
                        // Vulcan, Deku and Cerebro builds list only Vulcan files; all other
                        // platforms list only general files.
                        if (backendPlatformInfo.IsVulcan || backendPlatformInfo.IsDeku || backendPlatformInfo.IsCerebro)
                        {
                            if (isVulcanTarget)
                                pairs.Add(new KeyValuePair<string, string>(shortLang, longLang));
                        }
                        else
                        {
                            // only add normal localization files for non Vulcan targets
                            if (!isVulcanTarget)
                                pairs.Add(new KeyValuePair<string, string>(shortLang, longLang));
                        }
                    }
                }
            }

            // string.CompareTo compares culture-sensitively under the current culture, so the
            // order follows the display names as that culture sorts them.
            pairs.Sort(new Comparison<KeyValuePair<string, string>>(delegate(KeyValuePair<string, string> pair1, KeyValuePair<string, string> pair2)
            {
                return pair1.Value.CompareTo(pair2.Value);
            }));
            
            List<string> languages = pairs.Select(pair => pair.Key).ToList();
            // The codes are appended after the placeholder, so the placeholder stays at index 0.
            SupportedInterfaceLanguages.AddRange(languages);

            // A full culture name such as "fr-CA" is compared with each discovered code below.
            var curLang = CultureInfo.CurrentCulture.Name;
            // The loop does not stop at the first match. An exact match with the system culture
            // wins; otherwise the last language in sorted order that shares the first two letters
            // wins. If nothing matches, the code stays "".
            foreach (var language in SupportedInterfaceLanguages)
            {
                if (language != AUTOMATIC_LANGUAGE)
                {
                    // Example: with a culture of "fr-CA" and "fr-FR" present, the prefix rule
                    // picks "fr-FR". With "en-US" present, an exact match on "en-US" sticks,
                    // because later prefix matches are blocked once the code equals curLang.
                    if (language == curLang)
                        _systemLanguageCode = language;
                    else if (_systemLanguageCode != curLang && language.Length >= 2 && curLang.Length >= 2 &&
                             language.Substring(0, 2) == curLang.Substring(0, 2))
                        _systemLanguageCode = language;
                }
            }
        }

        // This is meant for our own use. Call this from the desktop Localization editor to create a new localization file based on
        // what's embedded in the resources. Saves to the standard Localization folder.
        private static void SaveResourceToFile(BackendPlatformInfo backendPlatformInfo, CoreFilePathResolver coreFilePathResolver, string selectedLanguageName)
        {
            string localizationFile = $"{LocalizationPrefix}{selectedLanguageName}.txt";
            string localizationVulcanFile = $"{LocalizationVulcanPrefix}{selectedLanguageName}.txt";
            
            Assembly assembly = Assembly.GetAssembly(typeof(Localization));
            
            // The output is written under the resolver's localization folder, and the folder is
            // created if it does not exist.
            var outputFilePath = coreFilePathResolver.ResolveLocalizationFilePath(localizationFile);
            Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath));
        
            using (Stream outputStream = File.Create(outputFilePath) )
            {
                // Only Vulcan and Deku combine both files here; Cerebro takes the else branch and
                // gets the general file only.
                if (backendPlatformInfo.IsVulcan || backendPlatformInfo.IsDeku)
                {
                    using (Stream stream = assembly.GetManifestResourceStream("WelreLio.Core.Resources." + localizationVulcanFile))
                    {
                        stream.CopyTo(outputStream);
                    }

                    // The newline keeps the last line of the Vulcan file separate from the first
                    // line of the general file. The Vulcan text comes first, so its keys win if
                    // the combined file is parsed with the same first-wins rule.
                    outputStream.Write(new byte[] { (byte)'\n' }, 0, 1);

                    using (Stream stream = assembly.GetManifestResourceStream("WelreLio.Core.Resources." + localizationFile))
                    {
                        stream.CopyTo(outputStream);
                    }
                }
                else
                {
                    using (Stream stream = assembly.GetManifestResourceStream("WelreLio.Core.Resources." + localizationFile))
                    {
                        stream.CopyTo(outputStream);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the line format: "## Section" sets the current section, and "id|text0|text1"
        /// stores "Section.id" -&gt; ["text0","text1"]. Lines that come before any header get keys
        /// that start with ".". Blank lines are ignored.
        /// </summary>
        private static void AddLocalizationLinesToDictionary(BackendPlatformInfo backendPlatformInfo, string[] lines,
            Dictionary<string, string[]> dictionary)
        {
            // trim the lines
            for (int i = 0; i < lines.Length; i++)
            {
                // This trims the caller's array in place, so leading spaces before "##" or an id
                // do not matter.
                lines[i] = lines[i].Trim();
            }
            
            string curSection = "";
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    if (line.StartsWith("##"))
                    {
                        // category line found
                        curSection = line.Substring(2).Trim();
                    }
                    else
                    {
                        // The two-character sequence backslash-n in a file becomes a real line
                        // break.
                        string newLineVal = line.Replace("\\n", "\n");
                        
                        // An escaped "\|" is swapped for a control character before the split and
                        // restored afterwards. For example, "Msg|a\|b|c" gives ["Msg","a|b","c"].
                        string escapedHashtagReplacement = "\u0001";
                        // RemoveEmptyEntries drops empty fields, so "id||x" stores ["x"] and the
                        // later variants move down one index.
                        string[] parts = newLineVal
                            .Replace("\\|", escapedHashtagReplacement)
                            .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        for (int j = 0; j < parts.Length; j++)
                        {
                            parts[j] = parts[j].Replace(escapedHashtagReplacement, "|");
                        }

                        // A line that holds only an id stores an empty array.
                        string key = curSection + "." + parts[0];
                        // The first occurrence of a key wins. This is what lets earlier-merged
                        // Vulcan entries override general ones.
                        if (!dictionary.ContainsKey(key))
                        {
                            // add main line
                            dictionary.Add(key, parts.Skip(1).ToArray());
                        }
                    }
                }
            }
        }

        // Return the localization dictionary specified by the language selection. If not found, return the default localization dictionary (English).
        public static Dictionary<string,string[]> GetDict(LanguageSelection languageSelection)
        {
            // Selections with no code map to English. The indexer still requires that the chosen
            // code has already been loaded.
            if (!_languageToCodeMap.ContainsKey(languageSelection))
                languageSelection = LanguageSelection.English;

            return _langToLocalizedText[_languageToCodeMap[languageSelection]];
        }

        //always use this form
        public static string GetText(string textId, int index, LanguageSelection languageSelection)
        {
            var langCode = GetLocalizationCode(languageSelection);
            // Loads the language lazily. While _backendPlatformInfo is null (before
            // InitializeAsync), nothing is loaded and the check below switches to English.
            EnsureLanguageLoaded(_backendPlatformInfo, langCode);
            // if the lang code is invalid, fallback to english
            if (!_languageToCodeMap.ContainsKey(languageSelection) || !_langToLocalizedText.ContainsKey(langCode))
                langCode = GetLocalizationCode(LanguageSelection.English);
            // Passes useFallback false, so keys missing from this language still fall through to
            // en-US inside the private GetText.
            return GetText(_langToLocalizedText[langCode], textId, index, false);
        }
        
        //always use this form
        public static string GetText(string textId, int index = 0, bool useFallback = false)
        {
            // Reads the en-US dictionary directly. With useFallback true, the development "*"
            // marker can be added.
            return GetText(LocalizedTextFallback, textId, index, useFallback);
        }
        

        /// <summary>
        /// Resolution order: a key missing from both dictionaries returns the missing prompt; a key
        /// present in curLocalizedText without forced fallback returns that variant; otherwise the
        /// en-US variant is returned. An index past the end of the array returns variant 0.
        /// </summary>
        private static string GetText(Dictionary<string, string[]> curLocalizedText, string textId, int index, bool useFallback)
        {
            bool exists = curLocalizedText.ContainsKey(textId);
            if (!exists && !LocalizedTextFallback.ContainsKey(textId))
            {
                return MissingPrompt + textId + " : " + index.ToString();
            }

            if (exists && !useFallback)
            {
                // Example: for ["Open","Opened"], index 1 gives "Opened" and index 5 gives "Open".
                if (index >= curLocalizedText[textId].Length)
                    //requested not-present language so just return index=0
                    return curLocalizedText[textId][0];
                else
                    return curLocalizedText[textId][index];
            }
            else	//use fallback because this is the fallback language, or the current language translation is missing
            {
                //in development or debug we can mark up fallback string
                string fallbackPrompt = _isLocalizationDevelopmentMode ? "*" : "";
                
                // The same out-of-range rule applies to the en-US array: variant 0 is returned.
                if (index >= LocalizedTextFallback[textId].Length)
                    //something gone wrong!
                    return fallbackPrompt + LocalizedTextFallback[textId][0];
                else
                    return fallbackPrompt + LocalizedTextFallback[textId][index];	//use fallback

            }
        }

        public static string GetText(string textId, params string[] args)
        {
            // Variant 0 is formatted with the given arguments.
            return GetText(textId, 0, args);
        }

        public static string GetText(string textId, int index, params string[] args)
        {
            try
            {
                // With (string, int, bool) arguments this resolves to the overload that reads the
                // en-US dictionary. The args then fill the {0}, {1} placeholders and the result is
                // trimmed.
                string sFormat = GetText(textId, index, false);
                return string.Format(sFormat, args).Trim();
            }
            catch(Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception getting {textId} index {index}: {ex}"));
                // The retry takes the fallback branch of the private GetText over the same en-US
                // dictionary. An exception thrown by this second Format call is not caught here.
                string sFormat = GetText(textId, index, true); // fallback to en-US
                return string.Format(sFormat, args).Trim();
            }
        }

        /// <summary>
        /// Formats with the current culture. "dddd" is the weekday name, "M" is the month-day
        /// pattern and "yyyy" is the year; the chosen parts are joined with ", ", and the time, if
        /// asked for, is appended after SeparatorBetweenDateAndTime. If no flags are set, the
        /// result is "".
        /// </summary>
        public static string ToLongString(this DateTime dateTime, bool dayOfWeek, bool date, bool year, bool time = false, bool seconds = false)
        {
            List<string> strings = new List<string>();

            if (dayOfWeek)
                strings.Add(dateTime.ToString("dddd"));
            if (date)
                strings.Add(dateTime.ToString("M"));
            if (year)
                strings.Add(dateTime.ToString("yyyy"));
            string result = string.Join(", ", strings.ToArray());

            string timeString = "";
            // "t" is the culture's short time pattern and "T" is the long pattern, which includes
            // seconds.
            if (time)
            {
                if (!seconds)
                    timeString = dateTime.ToString("t");
                else
                    timeString = dateTime.ToString("T");
            }   

            // The separator is used only when both a date part and a time part exist; otherwise
            // whichever part is non-empty is returned on its own.
            if (!string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(timeString))
                return string.Join(SeparatorBetweenDateAndTime, [result, timeString]);
            
            if (!string.IsNullOrEmpty(result))
                return result;
            return timeString;            
        }

        /// <summary>
        /// Like ToLongString, but with no weekday and with "MMM d" (abbreviated month and day)
        /// instead of the month-day pattern.
        /// </summary>
        public static string ToShortString(this DateTime dateTime, bool date, bool year, bool time = false, bool seconds = false)
        {
            List<string> strings = new List<string>();

            if (date)
                strings.Add(dateTime.ToString("MMM d"));
            if (year)
                strings.Add(dateTime.ToString("yyyy"));
            string result = string.Join(", ", strings.ToArray());

            string timeString = "";
            if (time)
            {
                if (!seconds)
                    timeString = dateTime.ToString("t");
                else
                    timeString = dateTime.ToString("T");
            }

            if (!string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(timeString))
                return string.Join(SeparatorBetweenDateAndTime, [result, timeString]);
            if (!string.IsNullOrEmpty(result))
                return result;
            return timeString;
        }

        /// <summary>
        /// "d" is the current culture's numeric short-date pattern. If neither flag is set, the
        /// result is "".
        /// </summary>
        public static string ToNumericString(this DateTime dateTime, bool date, bool time, bool seconds)
        {
            string result = "";
            string timeString = "";
            
            if (date)
                result = dateTime.ToString("d");
            if (time)
            {
                if (!seconds)
                    timeString = dateTime.ToString("t");
                else
                    timeString = dateTime.ToString("T");
            }

            if (!string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(timeString))
                return string.Join(SeparatorBetweenDateAndTime, [result, timeString]);
            if (!string.IsNullOrEmpty(result))
                return result;
            return timeString;
        }

        /// <summary>
        /// The separator used by all three date methods when they join a date part to a time part.
        /// </summary>
        public static readonly string SeparatorBetweenDateAndTime = ", ";

        public static DateTime GetLocalTime(DateTime UTCtime)
        {
            // SpecifyKind relabels the value as UTC without shifting its ticks, so any input is
            // treated as UTC before ToLocalTime converts it.
            DateTime utcTime = DateTime.SpecifyKind(UTCtime, DateTimeKind.Utc);
            DateTime localTime = utcTime.ToLocalTime();
            return localTime;
        }
        
        /// <summary>
        /// Maps codes to selections. Most codes are language-region pairs, while a few are bare
        /// three-letter codes with no region. GetLanguageFromCode's prefix search considers only
        /// the five-character codes.
        /// </summary>
        private static Dictionary<string, LanguageSelection> _codeToLanguageMap = new Dictionary<string, LanguageSelection>()
        { { "af-ZA", LanguageSelection.Afrikaans }, { "sq-AL", LanguageSelection.Albanian },
            { "ar-SA", LanguageSelection.Arabic }, { "hy-AM", LanguageSelection.Armenian },
            { "awa", LanguageSelection.Awadhi}, { "az-AZ", LanguageSelection.Azerbaijani},
            { "eu-ES", LanguageSelection.Basque}, { "be-BY", LanguageSelection.Belarusian},
            { "bn-BD", LanguageSelection.Bengali}, { "bho", LanguageSelection.Bhojpuri},
            { "bs-BA", LanguageSelection.Bosnian}, { "bg-BG", LanguageSelection.Bulgarian},
            { "zh-CN", LanguageSelection.Mandarin}, { "zh-HK", LanguageSelection.Cantonese},
            { "ca-ES", LanguageSelection.Catalan}, { "hr-HR", LanguageSelection.Croatian},
            { "cs-CZ", LanguageSelection.Czech }, { "da-DK", LanguageSelection.Danish }, //5
            { "nl-NL", LanguageSelection.Dutch }, { "en-US", LanguageSelection.English },
            { "et-EE", LanguageSelection.Estonian }, { "fi-FI", LanguageSelection.Finnish }, //9
            { "fr-FR", LanguageSelection.French }, { "gl-ES", LanguageSelection.Galician },
            { "ka-GE", LanguageSelection.Georgian }, { "de-DE", LanguageSelection.German }, //13
            { "el-GR", LanguageSelection.Greek }, { "gu-IN", LanguageSelection.Gujarati },
            { "he-IL", LanguageSelection.Hebrew}, { "hi-IN", LanguageSelection.Hindi }, //17
            { "hu-HU", LanguageSelection.Hungarian }, { "is-IS", LanguageSelection.Icelandic },
            { "id-ID", LanguageSelection.Indonesian }, { "ga-IE", LanguageSelection.Irish }, //21
            { "it-IT", LanguageSelection.Italian }, { "ja-JP", LanguageSelection.Japanese }, 
            { "jv-ID", LanguageSelection.Javanese }, { "kn-IN", LanguageSelection.Kannada }, //25
            { "kk-KZ", LanguageSelection.Kazakh }, { "kok", LanguageSelection.Konkani },
            { "ko-KR", LanguageSelection.Korean }, { "ky-KG", LanguageSelection.Kyrgyz }, //29
            { "lv-LV", LanguageSelection.Latvian }, { "lt-LT", LanguageSelection.Lithuanian },
            { "mk-MK", LanguageSelection.Macedonian }, { "mai", LanguageSelection.Maithili }, //33
            { "ms-MY", LanguageSelection.Malay }, { "mt-MT", LanguageSelection.Maltese },
            { "mr-IN", LanguageSelection.Marathi }, { "mn-MN", LanguageSelection.Mongolian }, //37
            { "ne-NP", LanguageSelection.Nepali }, { "no-NO", LanguageSelection.Norwegian },
            { "or-IN", LanguageSelection.Oriya }, { "ps-AF", LanguageSelection.Pashto }, //41
            { "fa-IR", LanguageSelection.Farsi }, { "pl-PL", LanguageSelection.Polish },
            { "pt-BR", LanguageSelection.Portuguese }, { "pa-IN", LanguageSelection.Punjabi }, //45
            { "ro-RO", LanguageSelection.Romanian }, { "ru-RU", LanguageSelection.Russian },
            { "sa-IN", LanguageSelection.Sanskrit }, { "sr-RS", LanguageSelection.Serbian }, //49
            { "sd-IN", LanguageSelection.Sindhi }, { "si-LK", LanguageSelection.Sinhala },
            { "sk-SK", LanguageSelection.Slovak }, { "sl-SI", LanguageSelection.Slovenian }, //53
            { "es-ES", LanguageSelection.Spanish }, { "sv-SE", LanguageSelection.Swedish },
            { "ta-IN", LanguageSelection.Tamil }, { "th-TH", LanguageSelection.Thai }, //57
            { "tr-TR", LanguageSelection.Turkish }, { "uk-UA", LanguageSelection.Ukrainian },
            { "ur-PK", LanguageSelection.Urdu }, { "uz-UZ", LanguageSelection.Uzbek }, //61
            { "vi-VN", LanguageSelection.Vietnamese }, { "cy-GB", LanguageSelection.Welsh },
            { "yo-NG", LanguageSelection.Yoruba }, { "zu-ZA", LanguageSelection.Zulu } //65
        };

        /// <summary>
        /// Filled by the static constructor with display name -&gt; code, starting with an
        /// "Auto-Detect" entry.
        /// </summary>
        public static Dictionary<string, string> vulcanLangNameAndCodeDict = new Dictionary<string, string>();
        
        /// <summary>
        /// The reverse of _codeToLanguageMap, built in the static constructor. Selections that do
        /// not appear in the code map, such as Undefined, have no entry.
        /// </summary>
        private static Dictionary<LanguageSelection, string> _languageToCodeMap = new Dictionary<LanguageSelection, string>();
        
        static Localization()
        {
            // build language dictionary
            foreach(var key in _codeToLanguageMap.Keys)
            {
                // Add throws on a duplicate key, so each selection may appear only once in
                // _codeToLanguageMap, or type initialisation fails.
                _languageToCodeMap.Add(_codeToLanguageMap[key], key);
            }
            
            // build dictionary for Vulcan language names
            BuildVulcanLangNameAndCodeDict();
        }
        
        public static string GetLocalizationCode(LanguageSelection language)
        {
            // Callers get null for selections with no code and must handle it.
            if (!_languageToCodeMap.ContainsKey(language))
                return null;
            else
                return _languageToCodeMap[language];
        }

        /// <summary>
        /// Tries an exact code match first, then the first five-character code with the same
        /// two-letter prefix, and otherwise returns English. For example, "pt-PT" has no exact
        /// entry, and its "pt" prefix finds "pt-BR", giving Portuguese.
        /// </summary>
        public static LanguageSelection GetLanguageFromCode(string languageCode)
        {
            // Try exact match first
            if (_codeToLanguageMap.TryGetValue(languageCode, out var language))
                return language;
                
            // If no exact match, try to find a matching language base (e.g., "zh" should match "zh-CN")
            if (languageCode.Length >= 2)
            {
                string langCode = languageCode.Substring(0, 2);
                foreach (var code in _codeToLanguageMap.Keys)
                {
                    if (code.Length == 5 && code.StartsWith(langCode))
                    {
                        // Special handling for Chinese
                        if (code.StartsWith("zh"))
                        {
                            // Any "zh" prefix yields Mandarin: "zh-TW" gives Mandarin, while an
                            // exact "zh-HK" has already returned Cantonese above.
                            return _codeToLanguageMap["zh-CN"]; // Default to Simplified Chinese
                        }
                        return _codeToLanguageMap[code];
                    }
                }
            }
            
            return LanguageSelection.English;
        }

        public static string GetLanguageDisplayName(LanguageSelection language)
        {
            // A selection with no code passes null on to the string overload.
            return GetLanguageDisplayName(GetLocalizationCode(language), language);
        }
        
        /// <summary>
        /// The name is built from the base code that DictionaryLanguageCodeParser returns, and any
        /// variant adds a suffix at the end.
        /// </summary>
        public static string GetLanguageDisplayName(string languageCode, LanguageSelection language = LanguageSelection.Undefined)
        {
            // Parse the language code to handle variants correctly
            var parsed = DictionaryLanguageCodeParser.Parse(languageCode);
            string cultureCode = DictionaryLanguageCodeParser.ConvertToApiFormat(parsed.BaseCode);
    
            string result = "Unknown";
            // The lookup ignores case, so "LO-la" also takes the override.
            var ignoredCultures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["lo-LA"] = "Lao (Laos)", // Otherwise, "lo-LA" comes up as "Lao (PDR)"
                ["lo"] = "Lao"
            };
            if (ignoredCultures.TryGetValue(cultureCode, out string ignoredDisplayName))
            {
                result = ignoredDisplayName;
            }
            else
            {
                try
                {
                    // GetCultureInfo throws CultureNotFoundException for a name that .NET does not
                    // know, which leads into the two-letter search below.
                    result = CultureInfo.GetCultureInfo(cultureCode).DisplayName;
                }
                catch (CultureNotFoundException) // Culture is not found
                {
                    if (cultureCode.Length == 2)
                    {
                        try
                        {
                            // Takes the first culture whose ISO code or name prefix matches, and
                            // keeps only the first word of its English name, so a name of the form
                            // "X (Y)" gives "X".
                            CultureInfo matchingCulture = CultureInfo.GetCultures(CultureTypes.AllCultures)
                                .FirstOrDefault(c =>
                                    c.TwoLetterISOLanguageName == cultureCode || c.Name.StartsWith(cultureCode + "-"));
                
                            if (matchingCulture != null)
                            {
                                // Extract only the language part, not the country info
                                result = matchingCulture.EnglishName.Split(' ')[0];
                            }
                        }
                        catch
                        {
                            // Ignore errors
                        }
                    }
                    
                    if (result == "Unknown")
                        logger.Warn(LogMessage.Create("Culture not found: " + cultureCode));
                }
            }

            // Treats a short parenthesised name of at most 10 characters, such as "Foo (Bar)", as
            // unusable unless it came from the override table.
            bool incorrectResult = result.Contains("(") && result.Contains(")") && result.Length <= 10 &&
                                   !ignoredCultures.ContainsValue(result);
            if (result.StartsWith("Unknown") | incorrectResult)
            {
                // With a known selection, the name becomes the enum name followed by the culture
                // code in parentheses; otherwise it becomes "Unknown (code)".
                if (language != LanguageSelection.Undefined)
                    result = $"{language} ({cultureCode})";
                else
                    result = ("Unknown (" + cultureCode + ")");
            }
            
            // For variant languages, append a short descriptor
            if (parsed.HasVariant)
            {
                // The suffix is appended even after the fallback naming above.
                result += DictionaryLanguageCodeParser.GetDisplayNameSuffix(parsed.Variant);
            }

            return result;
        }
        
        /// <summary>
        /// Runs during type initialisation, so every GetLanguageDisplayName call made here happens
        /// before any other member of the class has been used.
        /// </summary>
        private static void BuildVulcanLangNameAndCodeDict()
        {
            vulcanLangNameAndCodeDict.Add("Auto-Detect", "Auto-Detect");
            foreach (var language in (LanguageSelection[]) Enum.GetValues(typeof(LanguageSelection)))
            {
                // Selections with no code are skipped. Add throws if two selections produce the
                // same display name.
                if (GetLocalizationCode(language) != null)
                    vulcanLangNameAndCodeDict.Add(GetLanguageDisplayName(language), GetLocalizationCode(language));
            }
        }
    }
