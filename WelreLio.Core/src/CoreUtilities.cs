using Humanizer;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using WelreLio.Core.Model;
using WelreLio.Sys;
using WelreLio.Sys.Logging;
using Logger = WelreLio.Sys.Logging.LogManager;


namespace WelreLio.Core
{
    public static class CoreUtilities
    {
        private static readonly ILogger logger = Logger.GetLogger(typeof(CoreUtilities).FullName);

        /// <summary>
        /// Prefix that marks an internal note link. ParseNotesLink and ClassifyBrainThoughtLink
        /// strip or test it with a plain StartsWith.
        /// </summary>
        public const string BRAIN_THOUGHT_LINK_SCHEME = "brain://";

        static Random _random = new();
        /// <summary>
        /// Loaded on first use from an embedded resource, with one entry per line. It stays empty
        /// if loading fails, so each later call tries again.
        /// </summary>
        static List<string> _words = new();

        /// <summary>
        /// Uses decimal units (1 KB = 1000 bytes). Below 1000 the raw count is shown; above that
        /// the value is divided and formatted with the current culture. For example, 1500 gives 1.5
        /// with the N format (two decimals in most cultures) followed by the localized KB text. MB
        /// uses one decimal and GB uses two. Every threshold product fits in an int.
        /// </summary>
        public static string GetByteSizeString1000(long size)
        {
            string result;

            if (size < 1000)
            {
                var bytes = Localization.GetText("Utils.String.Bytes");
                result = string.Format("{0} " + bytes, size);

            }
            else if (size < 1000 * 1000)
            {
                var kb = Localization.GetText("Utils.String.KB");
                result = string.Format("{0:N} " + kb, size / 1000.0);
            }
            else if (size < 1000 * 1000 * 1000)
            {
                var mb = Localization.GetText("Utils.String.MB");
                result = string.Format("{0:N1} " + mb, size / 1000000.0);
            }
            else
            {
                var gb = Localization.GetText("Utils.String.GB");
                result = string.Format("{0:N2} " + gb, size / 1000000000.0);
            }

            return result;
        }

        /// <summary>
        /// Binary counterpart of GetByteSizeString1000, using 1024-based KiB/MiB/GiB units. For
        /// example, 1536 gives 1.5 KiB. 1024*1024*1024 is 1073741824, which still fits in an int,
        /// so the comparisons do not overflow.
        /// </summary>
        public static string GetByteSizeString1024(long size)
        {
            string result;

            if (size < 1024)
            {
                var bytes = Localization.GetText("Utils.String.Bytes");
                result = string.Format("{0} " + bytes, size);
            }
            else if (size < 1024 * 1024)
            {
                var kb = Localization.GetText("Utils.String.KiB");
                result = string.Format("{0:N} " + kb, size / 1024.0);
            }
            else if (size < 1024 * 1024 * 1024)
            {
                var mb = Localization.GetText("Utils.String.MiB");
                result = string.Format("{0:N1} " + mb, size / (1024.0 * 1024.0));
            }
            else
            {
                var gb = Localization.GetText("Utils.String.GiB");
                result = string.Format("{0:N2} " + gb, size / (1024.0 * 1024.0 * 1024.0));
            }

            return result;
        }

        /// <summary>
        /// Returns more friendly date strings for common values (tomorrow, today, yesterday),
        /// optionally followed by the absolute date. Time zones are ignored.
        /// </summary>
        public static string GetRelativeDateString(this DateTime dateTime, bool longVersion = false, bool showAbsoluteAlso = false)
        {
            // Day boundaries come from local midnight. Anything from midnight yesterday up to, but
            // not including, midnight the day after tomorrow gets a word. Any other date keeps
            // result empty, so it shows only the absolute date. When showAbsoluteAlso is true, the
            // word is followed by a comma and then the absolute date.
            var todayStart = DateTime.Today;
            string result = "";

            if (dateTime >= todayStart + TimeSpan.FromDays(1) && dateTime < todayStart + TimeSpan.FromDays(2))
            {
                result = Localization.GetText("Message.Tomorrow");
                if (!showAbsoluteAlso)
                    return result;
                result += ", ";
            }
            else if (dateTime >= todayStart && dateTime < todayStart + TimeSpan.FromDays(1))
            {
                result = Localization.GetText("Message.Today");
                if (!showAbsoluteAlso)
                    return result;
                result += ", ";
            }
            else if (dateTime >= todayStart - TimeSpan.FromDays(1) && dateTime < todayStart)
            {
                result = Localization.GetText("Message.Yesterday");
                if (!showAbsoluteAlso)
                    return result;
                result += ", ";
            }

            if (longVersion)
                result += dateTime.ToLongString(false, true, true, false, false);
            else
                result += dateTime.ToShortString(true, true, false, false);

            return result;
        }


        public static string GetTimeString(this DateTime dateTime, bool includeSeconds = false)
        {
            return dateTime.ToShortString(false, false, true, includeSeconds);
        }


        /// <summary>
        /// Calls GetRelativeDateString with its defaults, so today, yesterday and tomorrow show
        /// only the word. That word is joined to the time by the localized separator, and the
        /// seconds are optional.
        /// </summary>
        public static string GetRelativeDateTimeString(this DateTime dateTime, bool includeSeconds = true)
        {
            return dateTime.GetRelativeDateString() + Localization.SeparatorBetweenDateAndTime +
                (includeSeconds ? dateTime.ToShortString(false, false, true, true) : dateTime.ToShortString(false, false, true, false));
        }


        /// <summary>Returns the given int width in double form.</summary>
        public static double ToLinkWidthDouble(int widInt)
        {
            // Zero or negative stored widths mean no width was set and map to 1.5. Otherwise the
            // value is in hundredths, so 250 becomes 2.5.
            if (widInt <= 0)
                return 1.5;
            else
                return (double)widInt / 100;
        }


        /// <summary>
        /// Flat pairs: each even index holds a command path and the next index holds its link type.
        /// ParseNotesLink relies on this layout when it steps by 2.
        /// </summary>
        static object[] LinkCommands = {
            "login", NotesLinkType.CommandLogin,
            "login-brains-list", NotesLinkType.CommandLoginBrainsList,
            "login-brains-list-here", NotesLinkType.CommandLoginBrainsListHere
        };

        // Parses a notes link. 'brain://' links are either a command, 'brain://THOUGHT-GUID/HumanReadable'
        // or 'brain://host/BRAIN-GUID/THOUGHT-GUID/HumanReadable'. A trailing '?name=' gives the human readable part.
        public static NotesLinkType ParseNotesLink(string url, out Guid brainId, out Guid thoughtId, out string humanReadable)
        {
            brainId = thoughtId = default;
            humanReadable = null;

            // Requiring i > 0 means a "?name=" at the very start is not split off. The
            // human-readable text is whatever follows the 6-character marker, and url must not be
            // null.
            var i = url.IndexOf("?name=", StringComparison.Ordinal);
            if (i > 0)
            {
                humanReadable = url.Substring(i + 6);
                url = url.Remove(i);
            }

            if (url.StartsWith(BRAIN_THOUGHT_LINK_SCHEME))
            {
                url = url.Substring(BRAIN_THOUGHT_LINK_SCHEME.Length);
                if (url.EndsWith("/"))
                    url = url.Remove(url.Length - 1);

                for (int j = 0; j < LinkCommands.Length; j += 2)
                    if (url == (string)LinkCommands[j])
                    {
                        brainId = thoughtId = Guid.Empty;
                        return (NotesLinkType)LinkCommands[j + 1];
                    }

                var parts = url.Split('/');

                if (parts.Length >= 3)
                {
                    try
                    {
                        brainId = GuidUtility.ParseShortGuid(parts[1]);
                        thoughtId = GuidUtility.ParseShortGuid(parts[2]);
                        // A name taken from "?name=" wins over the path segment.
                        humanReadable = humanReadable ?? (parts.Length > 3 ? parts[3] : null);
                        return NotesLinkType.BrainAndThoughtLink;
                    }
                    catch (FormatException e)
                    {
                        // Only FormatException is turned into BrokenLink. Any other exception from
                        // GuidUtility.ParseShortGuid reaches the caller.
                        logger.Warn(LogMessage.Create((string)$"Invalid GUID(s) in brain://host/BRAIN-GUID/THOUGHT-GUID/HumanReadable : {e.Message}"));
                        return NotesLinkType.BrokenLink;
                    }
                }
                else if (parts.Length >= 1)
                {
                    // Split always returns at least one element, so every scheme URL that is not a
                    // command and has fewer than three parts is parsed as a thought-only link.
                    try
                    {
                        thoughtId = GuidUtility.ParseShortGuid(parts[0]);
                        humanReadable = humanReadable ?? (parts.Length > 1 ? parts[1] : null);
                        return NotesLinkType.ThoughtLink;
                    }
                    catch (FormatException e)
                    {
                        logger.Warn(LogMessage.Create((string)$"Invalid GUID in brain://THOUGHT-GUID/HumanReadable : {e.Message}"));
                        return NotesLinkType.BrokenLink;
                    }
                }
            }

            return NotesLinkType.WebLink;
        }



        public static BrainLinkTarget ClassifyBrainThoughtLink(string url, Guid currentBrainId, out Guid brainId, out Guid thoughtId)
        {
            brainId = Guid.Empty;
            thoughtId = Guid.Empty;
            // Filtering here means commands, broken links and web links all report NotABrainLink
            // without reaching the brain comparison.
            if (string.IsNullOrEmpty(url) || !url.StartsWith(BRAIN_THOUGHT_LINK_SCHEME))
                return BrainLinkTarget.NotABrainLink;

            NotesLinkType urlType = ParseNotesLink(url, out brainId, out thoughtId, out string humanReadable);
            if (urlType != NotesLinkType.BrainAndThoughtLink && urlType != NotesLinkType.ThoughtLink)
                return BrainLinkTarget.NotABrainLink;

            // A ThoughtLink carries no brain id, so it is taken to point into the current brain
            // and returns SameBrain. The out brainId then holds currentBrainId.
            if (brainId == Guid.Empty) brainId = currentBrainId;
            if (brainId != currentBrainId)
                return BrainLinkTarget.DifferentBrain;

            return BrainLinkTarget.SameBrain;
        }


        public static string UpdateNotesFormat(string notes)
        {
            try
            {
                // Null or empty notes become an empty string. Notes that already start with the
                // marker are returned unchanged, so running the conversion twice is harmless.
                if (string.IsNullOrEmpty(notes)) return "";
                if (notes.IndexOf("<!--WelreLioNotes-09-->") == 0) return notes;

                var i = notes.IndexOf("<body>");
                if (i == -1) return notes;
                i += 6;

                var endi = notes.LastIndexOf("</body>");
                if (endi == -1) return notes;

                // Keeps only the trimmed inner body HTML after the marker. For example,
                // "<html><body> x </body></html>" becomes the marker, a newline, then "x". If
                // </body> comes before <body>, Substring throws and the catch returns the original
                // notes.
                notes = "<!--WelreLioNotes-09-->\n" + notes.Substring(i, endi - i).Trim();
                notes = notes.Replace("<!--thoughtBaseURL-->PersonalBrain Notes/", "<!--BrainNotesBase-->/");
                return notes;
            }
            catch (Exception)
            {
                logger.Warn(LogMessage.Create((string)$"Error updating notes format, returning existing notes format"));
                return notes;
            }
        }


        /// <summary>
        /// The first deterministic id that we support intentionally.
        /// </summary>
        /// <param name="brainId"></param>
        /// <returns></returns>
        public static Guid GetPinThoughtId(Guid brainId)
        {
            // CreatePinThought uses this same id, so the pin thought of a given brain can be found
            // without a lookup table.
            return GuidUtility.Create(brainId, "PinThoughtId");
        }


        /// <summary>
        /// Bit of code to create the pin thought
        /// </summary>
        /// <param name="brainId"></param>
        /// <returns></returns>
        public static Thought CreatePinThought(Guid brainId)
        {
            var thought = Thought.CreateNew("Pinned");
            thought.Id = GetPinThoughtId(brainId);
            thought.BrainId = brainId;
            // The pin thought is a System thought, while the orphaned-attachments thought below is
            // Normal and has a localized name.
            thought.Kind = ThoughtKind.System;
            return thought;
        }


        /// <summary>
        /// The id for the thought attachments get imported to when we can't find
        /// the owner thought.
        /// </summary>
        /// <param name="brainId"></param>
        /// <returns></returns>
        public static Guid GetOrphanedAttachmentsThoughtId(Guid brainId)
        {
            return GuidUtility.Create(brainId, "OrphanedAttachmentsThoughtId");
        }


        /// <summary>
        /// Bit of code to create the orphaned thought
        /// </summary>
        /// <param name="brainId"></param>
        /// <returns></returns>
        public static Thought CreateOrphanedAttachmentsThought(Guid brainId)
        {
            var thought = Thought.CreateNew(Localization.GetText("Import.OrphanedAttachmentsThoughtName"));
            thought.Id = GetOrphanedAttachmentsThoughtId(brainId);
            thought.BrainId = brainId;
            thought.Kind = ThoughtKind.Normal;
            return thought;
        }


        /// <summary>
        /// Non-windows move or delete file status
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static MoveOrDeleteState CheckFileMoveOrDeleteState(string path)
        {
            try
            {
                // Opening for read and write, then closing at once, is used only as a probe. The
                // file is not changed.
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite))
                {
                }
            }
            catch (IOException ex)
            {
                // The low 16 bits of HResult hold the Win32 error code: 32 is a sharing violation
                // and 33 a lock violation, both reported as Locked. Any other IOException falls
                // through and reports Ready.
                int errorCode = ex.HResult & 0xFFFF;
                if (errorCode == 32 || errorCode == 33)
                    return MoveOrDeleteState.Locked;
            }
            catch (UnauthorizedAccessException)
            {
                return MoveOrDeleteState.ReadOnly;
            }
            catch (Exception)
            {
                return MoveOrDeleteState.UnknownNotReady;
            }

            return MoveOrDeleteState.Ready;
        }


        /// <summary>
        /// Non-windows move or delete folder status
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static MoveOrDeleteState CheckFolderMoveOrDeleteState(string path, out string notReadyPath)
        {
            // Depth-first: files in this folder are checked before subfolders, and the walk stops
            // at the first entry that is not Ready. Directory enumeration errors are not caught
            // here.
            var files = Directory.GetFiles(path).ToList();
            var folders = Directory.GetDirectories(path).ToList();

            foreach (var file in files)
            {
                var state = CheckFileMoveOrDeleteState(file);
                if (state != MoveOrDeleteState.Ready)
                {
                    notReadyPath = file;
                    return state;
                }
            }

            foreach (var folder in folders)
            {
                // The recursive call has already set notReadyPath to the blocking file deep in the
                // tree.
                var state = CheckFolderMoveOrDeleteState(folder, out notReadyPath);
                if (state != MoveOrDeleteState.Ready)
                    return state;
            }

            notReadyPath = null;
            return MoveOrDeleteState.Ready;
        }


        /// <summary>
        /// Get a plural or singular version of a phrase.
        /// </summary>
        /// <param name="phrase"></param>
        /// <returns></returns>
        public static string GetOtherPhrasePluralOrSingular(string phrase, out string commonRoot)
        {
            // Phrases shorter than two characters are returned as their own other form. A null
            // phrase throws here.
            if (phrase.Length < 2)
            {
                commonRoot = phrase;
                return phrase;
            }

            try
            {
                // Passing false tells Humanizer not to assume the input is already plural or
                // singular.
                string singular = phrase.Singularize(false);
                string plural = phrase.Pluralize(false);

                // If singularizing leaves the phrase unchanged, it is taken as singular and the
                // plural is returned. For example, "cats" gives "cat" with root "cat", and "cat"
                // gives "cats" with root "cat".
                string otherForm = singular == phrase ? plural : singular;

                commonRoot = GetCommonRoot(phrase, otherForm);

                return otherForm;
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create((string)$"Exception attempting to get plural/singular version for '{phrase}' - {ex.Message}"));

                commonRoot = phrase;
                return phrase;
            }
        }



        /// <summary>
        /// Given 2 words, return the longest common prefix that they share,
        /// or blank if there is no common prefix.
        /// </summary>
        public static string GetCommonRoot(string word1, string word2)
        {
            // Compares characters ordinally and case-sensitively. For example, "mouse" and "mice"
            // share only "m", and "Cat" and "cat" share nothing, giving an empty string.
            int minLength = Math.Min(word1.Length, word2.Length);
            int commonLength = 0;

            for (int i = 0; i < minLength; i++)
            {
                if (word1[i] != word2[i])
                    break;

                commonLength++;
            }

            return word1.Substring(0, commonLength);
        }



        /// <summary>
        /// Split a string of comma separated Thought names, but don't split on commas
        /// when between two numbers, since the comma then means "thousands" as in 5,555,
        /// not 5, 555
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static List<string> SplitOnCommaExceptWhenBetweenNumbers(string name)
        {
            // Example: "5,555, apples" splits into "5", "555" and " apples". "555" starts with a
            // digit and "5" ended with one, so they rejoin as "5,555". " apples" starts with a
            // space and becomes a new entry, "apples". The digit checks run before trimming, so
            // "5, 555" stays as two entries.
            var parts = name.Split(',');
            List<string> result = new List<string>();

            bool lastEndedWithNumeral = false;

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];

                if (part.Length == 0) // user entered multiple commas
                {
                    // A leading empty part means the input began with a comma. The comma is glued
                    // to the next raw part, as in ",a", and that part is skipped. An empty input
                    // produces a single ",".
                    if (result.Count == 0)
                    {
                        if (parts.Length == 1)
                            result.Add(",");
                        else
                        {
                            result.Add("," + parts[i + 1]);
                            i++;
                        }
                    }
                    else if (i == parts.Length - 1) // comma at end
                    {
                        result[result.Count - 1] += ",";
                        continue;
                    }
                    else // end entry with double comma
                    {
                        // Two commas in a row, as in "a,,b", keep both commas and the following
                        // part inside the previous entry rather than splitting.
                        result[result.Count - 1] += ",,";
                        result[result.Count - 1] += parts[i + 1];
                        i++;
                        continue;
                    }

                    continue;
                }

                char endChar = part[part.Length - 1];
                char beginningChar = part[0];

                bool endsWithNumeral = endChar >= '0' && endChar <= '9';
                bool beginsWithNumeral = beginningChar >= '0' && beginningChar <= '9';

                // Only ASCII digits count. result cannot be empty here, because
                // lastEndedWithNumeral only becomes true after an entry has been added. The
                // empty-part branches leave the flag unchanged.
                if (beginsWithNumeral && lastEndedWithNumeral)
                    result[result.Count - 1] += "," + part.Trim();
                else
                    result.Add(part.Trim());

                lastEndedWithNumeral = endsWithNumeral;
            }

            return result;
        }


        /// <summary>
        /// Returns true if the string specified is a common English word
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public static bool IsCommonEnglishWord(string word)
        {
            if (_words.Count == 0)
                ReadWordListFromFile();

            // Linear, case-insensitive search of the whole list on every call.
            var result = _words.Contains(word, StringComparer.OrdinalIgnoreCase);

            return result;
        }


        /// <summary>
        /// Returns a random well-known English word
        /// </summary>
        /// <returns></returns>
        public static string GetRandomEnglishWord()
        {
            if (_words.Count == 0)
                ReadWordListFromFile();

            if (_words.Count > 0)
            {
                string result = "";

                // to make sure we don't get a bad entry in our _word list
                while (string.IsNullOrWhiteSpace(result))
                {
                    // Draws are repeated until a non-blank entry comes up, because the resource
                    // can contain blank lines. An empty list returns an empty string.
                    int randomIndex = _random.Next(0, _words.Count);
                    result = _words[randomIndex];
                }

                return result;
            }

            return "";
        }


        static void ReadWordListFromFile()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();

                foreach (var resourceName in resourceNames)
                {
                    // Every manifest resource whose name ends with this suffix is appended, with
                    // each line becoming one entry, including blank ones.
                    if (resourceName.EndsWith("2of12.txt"))
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (stream != null)
                            {
                                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                                {
                                    while (true)
                                    {
                                        var word = sr.ReadLine();
                                        if (word == null) break;

                                        _words.Add(word);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. Words read before the failure stay in _words,
                // which then counts as loaded.
                logger.Error(LogMessage.Create((string)$"Error while reading words list file. Exception: {ex}"));
            }
        }





        /// <summary>
        /// Nice usage string format for last accessed time
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="localizer"></param>
        /// <param name="localizationPrefix"></param>
        /// <returns></returns>
        public static string FormatTimeAgo(this DateTime dateTime, ILocalizer localizer, string localizationPrefix = "ThoughtOrLinkCard")
        {
            // Compares with UtcNow, so dateTime is expected in UTC. A future time gives a negative
            // span and shows "just now". Counts are truncated, so 90 minutes reads as 1 hour. From
            // 30 days on, the short date is shown with non-breaking spaces so it does not wrap.
            var timeSpan = DateTime.UtcNow - dateTime;

            if (timeSpan.TotalMinutes < 1)
                return localizer[$"{localizationPrefix}.JustNow"];
            else if (timeSpan.TotalHours < 1)
                return localizer.Format($"{localizationPrefix}.MinutesAgo", ((int)timeSpan.TotalMinutes).ToString());
            else if (timeSpan.TotalDays < 1)
                return localizer.Format($"{localizationPrefix}.HoursAgo", ((int)timeSpan.TotalHours).ToString());
            else if (timeSpan.TotalDays < 30)
                return localizer.Format($"{localizationPrefix}.DaysAgo", ((int)timeSpan.TotalDays).ToString());
            else
                return dateTime.ToShortDateString().Replace(" ", "\u00A0"); // date but with non breaking space
        }


        /// <summary>
        /// How long
        /// </summary>
        /// <param name="duration"></param>
        /// <param name="localizer"></param>
        /// <returns></returns>
        public static string FormatDuration(this TimeSpan duration, ILocalizer localizer)
        {
            // Zero gives an empty string. Negative durations are formatted by their absolute size.
            if (duration == TimeSpan.Zero)
                return "";

            TimeSpan absDuration = duration.Duration();

            // Minutes are rounded, so 59.6 minutes shows as 60 minutes rather than 1 hour.
            if (absDuration.TotalMinutes < 60)
            {
                int minutes = (int)Math.Round(absDuration.TotalMinutes);
                string unit = minutes == 1 ? localizer["Calendar.Minute"] : localizer["Calendar.Minutes"];
                return $"{minutes} {unit}";
            }

            if (absDuration.TotalHours < 24)
            {
                // Whole hours, such as 120 minutes, print as an integer. Otherwise one decimal is
                // shown, so 90 minutes gives 1.5 hours. Values from 0.95 to 1.05 use the singular
                // unit, so 61 minutes shows as 1 Hour.
                bool isRoundHours = absDuration.TotalMinutes % 60 == 0;

                if (isRoundHours)
                {
                    int hours = (int)(absDuration.TotalHours);
                    string unit = hours == 1 ? localizer["Calendar.Hour"] : localizer["Calendar.Hours"];
                    return $"{hours} {unit}";
                }
                else
                {
                    var hours = absDuration.TotalHours;
                    string unit = hours >= 0.95 && hours <= 1.05 ? localizer["Calendar.Hour"] : localizer["Calendar.Hours"];
                    return $"{hours:0.#} {unit}";
                }
            }

            if (absDuration.TotalDays < 7)
            {
                // Rounded days, so 6.6 days shows as 7 days.
                int days = (int)Math.Round(absDuration.TotalDays);
                string unit = days == 1 ? localizer["Calendar.Day"] : localizer["Calendar.Days"];
                return $"{days} {unit}";
            }

            if (absDuration.TotalDays < 56) // 8 weeks
            {
                int totalDays = (int)Math.Round(absDuration.TotalDays);
                // For example, 10 days gives 1 week 3 days. A remainder of zero omits the days.
                int weeks = totalDays / 7;
                int days = totalDays % 7;

                string weekUnit = weeks == 1 ? localizer["Calendar.Week"] : localizer["Calendar.Weeks"];
                string result = $"{weeks} {weekUnit}";

                if (days > 0)
                {
                    string dayUnit = days == 1 ? localizer["Calendar.Day"] : localizer["Calendar.Days"];
                    result += $" {days} {dayUnit}";
                }
                return result;
            }

            if (absDuration.TotalDays < 730)
            {
                // 30.436875 is 365.25 / 12, the average month length. For example, 100 days is
                // 3.29, which rounds to ~3 months.
                int months = (int)Math.Round(absDuration.TotalDays / 30.436875);
                string unit = months == 1 ? localizer["Calendar.Month"] : localizer["Calendar.Months"];
                return $"~{months} {unit}";
            }

            {
                // Years are shown with one decimal. For example, 800 days is about 2.19, which
                // shows as ~2.2 years.
                var years = absDuration.TotalDays / 365.25;
                string unit = years >= 0.95 && years <= 1.05 ? localizer["Calendar.Year"] : localizer["Calendar.Years"];
                return $"~{years:0.#} {unit}";
            }
        }
    }
}
