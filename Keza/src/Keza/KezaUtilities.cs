using SkiaSharp;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Text.Json;
using Ixlerio.Model;

namespace Keza
{
/// <summary>
/// Utility methods for Keza.
/// </summary>
public static class KezaUtilities
{
    /// <summary>
    /// Static loggers and HttpClients are shared by all callers for the life of the process.
    /// </summary>
    private static readonly WelreLio.Sys.Logging.ILogger logger =
        WelreLio.Sys.Logging.LogManager.GetLogger("Keza.KezaUtilities");

    /// <summary>
    /// Since creating a new client for each web request causing some performance issues, this client object
    /// will be shared.
    /// </summary>
    public static HttpClient httpClient = new HttpClient();

    /// <summary>
    /// Since creating a new client for each web request causing some performance issues, this client object
    /// will be shared. It is configured to no cache data it downloads.
    /// </summary>
    public static HttpClient httpClientNoCache = new HttpClient();

    private static View.IKezaWrapperView? textConverterKezaWrapperView = null;
    private static readonly object textConverterLock = new object();

    private static char[] spaceChars = { ' ' };

    /// <summary>
    /// Sections of the URL Regex rx denoting a URL.
    /// </summary>
    public static readonly string UrlCoreRxString =
        @"([a-z][a-z0-9+.\-]{0,31})\\?:\/\/(([a-z0-9$_\.\+!\*\'\(\),;\?&=\-~]|%[0-9a-f]{2})+(\\?:([a-z0-9$_\.\+!\*\'\(\),;\?&=\-~]|%[0-9a-f]{2})+)?@)?((([a-z0-9]\\?\.|[a-z0-9][a-z0-9-]*[a-z0-9]\\?\.)*[a-z0-9](?:[a-z0-9-]*[a-z0-9])?|((\d|[1-9]\d|1\d{2}|2[0-4][0-9]|25[0-5])\\?\.){3}(25[0-5]|2[0-4][0-9]|1\d{2}|\d|[1-9]\d))(\\?:\d+)?)(((\/+([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})*)*(\?([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})*)?)?)?(\\?#([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})*)?";

    /// <summary>
    /// The rx string denoting a URL. Must be preceded by spaces or start of line.
    /// </summary>
    public static readonly string UrlRxString = @"(?:^|\s)" + UrlCoreRxString;

    /// <summary>
    /// The regex for URLs. Must be preceded by spaces or start of line.
    /// </summary>
    public static readonly Regex UrlRx = new Regex(
        UrlRxString, RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // a = ([a-z][a-z0-9+.\-]{0,31})\\?:\/\/
    // The scheme followed by :// - e.g. http://
    // Max of 32 characters

    // b = (([a-z0-9$_\.\+!\*\'\(\),;\?&=\-~]|%[0-9a-f]{2})+(\\?:([a-z0-9$_\.\+!\*\'\(\),;\?&=\-~]|%[0-9a-f]{2})+)?@)?
    // Optional User Information - The user@ username. Characters other than letters, digits, %20, $, -, _, ., +, ! are not allowed, and % only allowed in following format: %20 - Characters can be in escaped of unscaped format.

    // c = ((([a-z0-9]\\?\.|[a-z0-9][a-z0-9-]*[a-z0-9]\\?\.)*[a-z0-9](?:[a-z0-9-]*[a-z0-9])?|((\d|[1-9]\d|1\d{2}|2[0-4][0-9]|25[0-5])\\?\.){3}(25[0-5]|2[0-4][0-9]|1\d{2}|\d|[1-9]\d))
    // Part of the Host - Sequence of numbers/letters/dashes - (separated by .) followed by . (Does not match 3 digit number following a dot)
    // Does not match IP4s followed by a dot.

    // d = (\\?:\d+)?
    // Optional port number after the host - can end with escaped dot

    // e = (((\/+([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})*)*(\?([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})*)?)?)?
    // The path: The question mark metacharacter marks the preceding parenthesized group as optional. In this instance, the group of characters in parantheses.

    // f = (\\?#([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})*)?
    // Marks the: preceding parenthesized group as optional. The hash followed by a series of alphanumeric or escaped characters.

    private static readonly string EmailRxString = @"(?:^|\s)([\w!#$%&'*+\/=?^_`{|}~-]+(?:\.[\w!#$%&'*+\/=?^_`{|}~-]+)*@(?:[\w](?:[\w-]*[\w])?\\?\.)+[\w](?:[\w-]*[\w])?)(?:$|\s)";

    // See https://regex101.com/codegen?regex=%28%3F%3A%5E%7C%5Cs%29([%5Cw!%23%24%25%26%27*%2B%2F%3D%3F%5E_%60{%7C}~-]%2B(%3F%3A%5C.[%5Cw!%23%24%25%26%27*%2B%2F%3D%3F%5E_%60{%7C}~-]%2B)*%40(%3F%3A[%5Cw](%3F%3A[%5Cw-]*[%5Cw])%3F%5C%5C%3F%5C.)%2B[%5Cw](%3F%3A[%5Cw-]*[%5Cw])%3F)(%3F%3A%24%7C%5Cs) for explanation
    // and extra validation!
    public static readonly Regex EmailRx = new Regex(
        EmailRxString, RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The lookarounds need a non-word character or a string edge on both sides, so digits inside
    /// longer numbers or words do not match. Groups are the country code, area, prefix, line number
    /// and extension. "\\?" allows a backslash-escaped separator as in markdown.
    /// </summary>
    private static readonly string PhoneNumberRxString = @"(?<=^|\W)(?:\\?\+?(\d{1,3}))?\\?[-. (]*(\d{3})\\?[-. )]*(\d{3})\\?[-. ]*(\d{4})(?: *x(\d+))?(?=$|\W)";

    /// <summary>
    /// The regex for phone numbers. Must be preceded and followed by a non-letter/digit.
    /// </summary>
    public static readonly Regex PhoneNumberRx = new Regex(
        PhoneNumberRxString, RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly string[] imageExtensions = new string[]
        { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg" };

    private static readonly string[] imageMimeTypesAndExtensions = new string[]
        {
        "image/png", ".png", "image/jpeg", ".jpg", "image/gif", ".gif",
        "image/webp", ".webp", "image/svg+xml", ".svg"
        };

    static KezaUtilities()
    {
        // The no-cache header is set once, before any request can use the shared client.
        httpClientNoCache.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true };
    }


    /// <summary>
    /// This will handle markdown with unclosed tags and will use strikethrough HTML tags instead of special markdown.
    /// </summary>
    /// <param name="ignoreBrainLinks">When true, brain links (text surrounded by [[]]) will be shown as-is rather than converted to text.</param>
    public static string ConvertMarkdownToText(string markdown, bool splitTableCellsUsingNewlines = false, bool ignoreBrainLinks = false)
    {
        string? text = null;

        // Some operations used in remove markdown may not be thread safe.
        lock (textConverterLock)
        {
            if (textConverterKezaWrapperView == null)
            {
                textConverterKezaWrapperView = new View.OffscreenKezaWrapperView();
            }

            // The same offscreen view and document are reused on every call. The lock makes sure
            // that set, strip and read happen for one caller at a time.
            Model.Document document = textConverterKezaWrapperView.KezaOrganizer.Document;
            document.SetSectionText(document.FirstSectionId, markdown);

            textConverterKezaWrapperView.KezaOrganizer.RemoveAllMarkdown(ignoreBrainLinks);
            text = document.GetSectionText(document.FirstSectionId);

            // This will cleanup links/images document. Otherwise will be leaking/taking memory
            // since it isn't getting deallocated when text is set on first document section.
            document.SetSectionText(document.FirstSectionId, "");
        }

        // Runs after the lock, so it works only on the local string.
        text = text.Replace(Model.MarkdownParseUtilities.BrTag, "\n");

        if (splitTableCellsUsingNewlines)
        {
            string[] lines = text.Split('\n');
            StringBuilder sb = new StringBuilder();
            bool lastLineWasTableLine = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (Model.MarkdownParseUtilities.IsPartOfTable(line, out _))
                {
                    // Consecutive table lines are separated by one blank line. The cells of a row
                    // each end with "\n".
                    if (lastLineWasTableLine)
                    {
                        // Add empty line between cells for mdx files.
                        sb.Append("\n");
                    }

                    string[] columns = Model.MarkdownParseUtilities.GetColumnsFromTableLine(
                        line, false);

                    // The first and last entries of the column array are skipped, so only inner
                    // cells are written. A line "|a|b|" is assumed to split into an empty entry,
                    // a, b and an empty entry, giving "a\nb\n".
                    for (int j = 1; j < columns.Length - 1; j++)
                    {
                        sb.Append(columns[j].Replace(Model.MarkdownParseUtilities.NewlineTag, "\n") + "\n");
                    }

                    lastLineWasTableLine = true;
                }
                else
                {
                    sb.Append(line);
                    // Non-table lines keep their original newlines except after the very last
                    // line, so that no trailing newline is added.
                    if (i < lines.Length - 1)
                    {
                        sb.Append("\n");
                    }
                    lastLineWasTableLine = false;
                }
            }

            text = sb.ToString();
        }

        return text;
    }

    public static string RemoveBoldTags(string text)
    {
        // Escaped stars are parked under a placeholder first, so that the "**" removal cannot eat
        // a backslash-escaped star next to a bold marker. Input that already contains
        // "[escapedStar]" turns into "\*".
        text = text.Replace("\\*", "[escapedStar]");
        text = text.Replace("**", "");
        return text.Replace("[escapedStar]", "\\*");
    }

    private static View.IKezaOrganizer SetupSubOrganizerInsertingText(
        string text, bool lookForCursorPlaceholdersInText)
    {
        View.IKezaOrganizer subOrganizer = new View.OffscreenKezaWrapperView().KezaOrganizer;
        Model.Document document = subOrganizer.Document;

        document.SetSectionText(document.FirstSectionId, text);
        document.GetSectionRange(document.FirstSectionId, false,
            out TextPosition start,
            out TextPosition end);

        if (lookForCursorPlaceholdersInText)
        {
            // Placeholders are searched over the whole first section. The left one is removed
            // before the right one is searched, so the right position is already adjusted for the
            // removed left marker.
            TextPosition cursorLeftPosition = document.FindPositionOfText(
                "[/cursor/]",
                document.StartPosition(document.FirstSectionId),
                document.EndPosition(document.FirstSectionId));

            if (cursorLeftPosition != TextPosition.Undefined)
            {
                document.DeleteText(cursorLeftPosition, "[/cursor/]".Length,
                    subOrganizer.CursorState, out bool docChanged);
            }
            else
            {
                // Without a start placeholder, the cursor starts at the section start; without an
                // end placeholder it extends to the section end. With neither, the whole section
                // is selected.
                cursorLeftPosition = start;
            }

            TextPosition cursorRightPosition = document.FindPositionOfText(
                "[/cursorEnd/]",
                document.StartPosition(document.FirstSectionId),
                document.EndPosition(document.FirstSectionId));

            if (cursorRightPosition != TextPosition.Undefined)
            {
                document.DeleteText(cursorRightPosition, "[/cursorEnd/]".Length,
                    subOrganizer.CursorState, out bool docChanged);
            }
            else
            {
                cursorRightPosition = end;
            }

            if (cursorLeftPosition == TextPosition.Undefined && cursorRightPosition == TextPosition.Undefined)
            {
                throw new Exception("Cannot find cursor placeholders in text. Unable to set cursor state in sub document.");
            }

            Model.CursorInfo cursorInfo = new Model.CursorInfo()
            {
                Left = cursorLeftPosition,
                Right = cursorRightPosition,
                Select = cursorRightPosition
            };

            subOrganizer.SetCursorState(new Model.CursorState(cursorInfo), false);
        }
        else
        {
            // With no placeholder lookup, all of the text is selected.
            // ConvertTextToFormattedTextLines relies on this to copy every line.
            subOrganizer.SetSelection(start, end, false);
        }

        return subOrganizer;
    }


    internal static View.IKezaOrganizer PerformActionOnTextUsingSubOrganizer(
        string text,
        bool lookForCursorPlaceholdersInText,
        Action<View.IKezaOrganizer> applyAction)
    {
        // A new offscreen view is built on each call and is not shared. This is unlike
        // ConvertMarkdownToText, so no lock is needed.
        View.IKezaOrganizer subOrganizer = SetupSubOrganizerInsertingText(text, lookForCursorPlaceholdersInText);
        applyAction.Invoke(subOrganizer);
        return subOrganizer;
    }

    internal static List<Model.FormattedTextLine> ConvertTextToFormattedTextLines(string text)
    {
        List<Model.FormattedTextLine>? ftls = null;

        PerformActionOnTextUsingSubOrganizer(text, false, (subOrganizer) =>
        {
            List<Model.FormattedTextLine> fullDocFormattedTextLines = subOrganizer.FtlHelper.GetFormattedTextLinesFromMarkdown(
                subOrganizer.CursorState, // should select all text (no cursor characters in text)
                false, // don't refresh
                false,
                false); // don't use cache, invalid
            ftls = subOrganizer.FtlHelper.CopyFormattedObjectsWithinCursorRange(
                fullDocFormattedTextLines, false);
        });

        return ftls!;
    }

    internal static Model.CursorState GetCursorStateFromTextRemovingCursorPlaceholders(string text, int logicalLineNumber, out string textWithoutCursorPlaceholders)
    {
        // Both placeholders must be present on the single given logical line, with the start
        // placeholder before the end placeholder. If either is missing, this throws.
        int cursorLeftPlaceholderPosition = text.IndexOf("[/cursor/]");

        if (cursorLeftPlaceholderPosition == -1)
        {
            throw new Exception("Cannot find expected cursor placeholder in text.");
        }

        text = text.Remove(cursorLeftPlaceholderPosition, "[/cursor/]".Length);
        // The left offset was taken before its placeholder was removed, and the right offset is
        // searched in the already shortened text, so both are offsets into the final text. For
        // "ab[/cursor/]cd[/cursorEnd/]e", Left is 2 and Right is 4, which selects "cd".
        int cursorRightPlaceholderPosition = text.IndexOf(
            "[/cursorEnd/]");

        if (cursorRightPlaceholderPosition == -1)
        {
            throw new Exception("Cannot find expected cursor end placeholder in text.");
        }

        textWithoutCursorPlaceholders = text.Remove(cursorRightPlaceholderPosition, "[/cursorEnd/]".Length);

        Model.CursorInfo cursorInfo = new Model.CursorInfo()
        {
            Left = new TextPosition(logicalLineNumber, cursorLeftPlaceholderPosition),
            Right = new TextPosition(logicalLineNumber, cursorRightPlaceholderPosition),
            Select = new TextPosition(logicalLineNumber, cursorRightPlaceholderPosition)
        };

        return new Model.CursorState(cursorInfo);
    }

    [Obsolete("Use VulcanShared.MarkdownToHtmlConverter.ConvertMarkdownToHtml instead. This method uses the deprecated direct Markdown->HTML path. The new method converts via QuillDelta for consistency with the notes editor. Currently this new method requires a browser in which to execute Quill.")]
    public static string ConvertMarkdownToHTML(
       string markdown,
       bool isForEditing,
       Model.CursorState? cursorState = null,
       Dictionary<string, string>? replacers = null,
       string? imagePrefixToRemove = null,
       string? imagePrefixToAdd = null,
        bool limitNewlinesToKezaLines = false)
    {
        Model.Document document = new Model.Document(Model.DocumentType.Markdown, false);
        document.SetSectionText(document.FirstSectionId, markdown);

        if (cursorState != null)
        {
            // Every logical line number is shifted up by one before the cursor state is handed to
            // GetAsHtml. A caller's line 0 becomes line 1 here; offsets are unchanged.
            cursorState = new Model.CursorState(new Model.CursorInfo()
            {
                Left = new TextPosition(
                    cursorState.Left.LogicalLineNumber + 1, cursorState.Left.Offset),
                Right = new TextPosition(
                    cursorState.Right.LogicalLineNumber + 1, cursorState.Right.Offset),
                Select = new TextPosition(
                    cursorState.Select.LogicalLineNumber + 1, cursorState.Select.Offset)
            });
        }

        return document.GetAsHtml(
            document.StartPosition(document.FirstSectionId).LogicalLineNumber,
            document.EndPosition(document.FirstSectionId).LogicalLineNumber,
            isForEditing: isForEditing,
            createFullDocument: false,
            cursorState: cursorState,
            replacers: replacers,
            showOnlyContentWithinUserSelection: false,
            theme: null,
            imagePrefixToRemove: imagePrefixToRemove,
            imagePrefixToAdd: imagePrefixToAdd,
            imageRetriever: null,
            limitNewlinesToKezaLines: limitNewlinesToKezaLines,
            applyLocalCacheToImages: false,
            useLogicalLineBackgroundColors: true,
            useLargeCursorForEmptyLine: false,
            recognizedTextInfos: null);
    }

    /// <summary>
    /// This will also remove italics when they exist after bold text.
    /// </summary>
    public static string TrimMarkdown(string markdown, int cutPoint)
    {
        // A cutPoint equal to the length still goes through the organizer. Only a larger one
        // returns the input unchanged.
        if (cutPoint > markdown.Length)
        {
            return markdown;
        }

        View.IKezaWrapperView kezaWrapperView = new View.OffscreenKezaWrapperView();
        View.OffscreenKezaOrganizer kezaOrganizer = new View.OffscreenKezaOrganizer(
            kezaWrapperView)
        {
            ImagePrefixForStorage = null // Otherwise it will get into the text.
        };

        kezaOrganizer.HideSystemText = true;
        kezaOrganizer.Document.SetSectionText(kezaOrganizer.Document.FirstSectionId, markdown);
        // cutPoint is an index into the raw markdown string. It is mapped to a document position
        // and then moved left to a valid spot, so the cut never lands inside hidden markup.
        TextPosition cutPosition = kezaOrganizer.Document.GetTextPositionFromRealIndex(cutPoint);
        cutPosition = kezaOrganizer.Document.ValidateTextPosition(cutPosition,
            DirectionPreference.Left, true, true, false, false);

        TextPosition endPosition = kezaOrganizer.Document.EndPosition(
            kezaOrganizer.Document.FirstSectionId);

        // Everything from the cut to the end of the section is selected and deleted through the
        // organizer rather than by Substring, so formatting that is opened before the cut and
        // closed after it is dealt with by the editor.
        kezaOrganizer.SetSelection(cutPosition, endPosition, false);
        kezaOrganizer.DeleteNextToCursor(true, false, false);

        markdown = kezaOrganizer.Document.GetSectionText(kezaOrganizer.Document.FirstSectionId);
        return markdown;
    }

    public static bool SaveBitmap(SKBitmap bitmap, string path, SKEncodedImageFormat format, int quality)
    {
        // Encoding happens before the try, so an encode failure propagates to the caller instead
        // of returning false.
        SKData data = SKImage.FromBitmap(bitmap).Encode(format, quality);

        try
        {
            // Throws inside the try when path has no directory part, and the method then returns
            // false.
            Directory.CreateDirectory(Path.GetDirectoryName(path) !);

            using (FileStream stream = File.Create(path))
            {
                byte[] bytes = data.ToArray();
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception ex)
        {
            logger.Error(WelreLio.Sys.Logging.LogMessage.Create(
                $"Error saving image {ex}"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true if the HTML is basically only an HTML anchor wrapping another anchor
    /// (text) with the same text and same url. This is often the result of pasting text
    /// from some sites like Word Online which will cause the pasted text to contain
    /// a link already.
    /// </summary>
    public static bool IsHtmlUselessWrapOfTextUrl(string html, string text)
    {
        // Only the end of the html is checked, so any prefix is accepted.
        return html.EndsWith($"<a href=\"{text}\">{text}</a>");
    }

    public static void ExecuteAfterDelay(int delayMillis, Action action)
    {
        // A delay of zero or less is raised to 1 ms, because Timer rejects intervals that are not
        // positive.
        System.Timers.Timer delayTimer = new System.Timers.Timer(delayMillis <= 0 ? 1 : delayMillis);
        delayTimer.Start();
        // The action runs on a thread-pool thread, not on the caller's thread.
        delayTimer.Elapsed += delegate {
            action.Invoke();
            delayTimer.Stop();
        };
    }

    public static string ProcessTabsIntoSpaces(this string text)
    {
        return text.Replace("\t", View.KezaViewConstants.SpacesForTabs);
    }

    public static string TrimSpaces(this string text)
    {
        return text.Trim(spaceChars);
    }

    public static string TrimSpacesEnd(this string text)
    {
        return text.TrimEnd(spaceChars);
    }

    /// <summary>
    /// Splits an input string using a regex that contains a group identified by the provided group number.
    /// The returned array contains the split pieces of the input string minus the content of the group.
    /// </summary>
    /// <param name="maxArraySize">When -1 (default), no limit is applied. Otherwise this is the maximum
    /// number of items that will be in the array. If its value was 3, the second element would contain
    /// the remainder of the input string after the first delmiter.</param>
    public static string[] SplitUsingGroup(this Regex regex, string input, int groupNum, int maxArraySize = -1)
    {
        // Only the span of group groupNum is cut out. Text matched by the rest of the pattern,
        // outside that group, stays in the pieces. With group 1 being ",", input "a,b,c,d" and
        // maxArraySize 3 give "a", "b", "".
        MatchCollection mc = regex.Matches(input);
        List<string> splitValues = new List<string>();
        int position = 0;
        int matchesCount = 0;

        foreach (Match m in mc)
        {
            // Assumes matches come in increasing order and do not overlap, which Regex.Matches
            // guarantees. A group that did not take part in a match has Index 0, so Substring
            // would get a negative length.
            int index = m.Groups[groupNum].Index;
            int length = index - position;
            splitValues.Add(input.Substring(position, length));

            position = index + m.Groups[groupNum].Length;
            matchesCount++;

            // Stops after maxArraySize - 1 matches, so the array never holds more than
            // maxArraySize items.
            if (maxArraySize != -1 && matchesCount > maxArraySize - 1)
            {
                break;
            }
        }

        // When the limit is reached, the last element is an empty string, not the rest of the
        // input.
        if (maxArraySize != -1 && matchesCount > maxArraySize - 1)
        {
            splitValues.Add("");
        }
        else
        {
            // Always adds the tail after the last match, so input with no match returns a
            // one-element array holding the whole input.
            splitValues.Add(input.Substring(position));
        }

        return splitValues.ToArray();
    }

    public static string ReplaceUsingGroup(this Regex regex, string input, string replacement, int groupNum)
    {
        MatchCollection mc = regex.Matches(input);
        StringBuilder sb = new StringBuilder();
        int position = 0;

        foreach (Match m in mc)
        {
            // As in SplitUsingGroup, only group groupNum is replaced. Text matched outside that
            // group is kept.
            int index = m.Groups[groupNum].Index;
            int length = index - position;
            sb.Append(input.Substring(position, length));

            position = index + m.Groups[groupNum].Length;
            sb.Append(replacement);
        }

        sb.Append(input.Substring(position));

        return sb.ToString();
    }

    public static bool IsCompleteMatch(this Regex regex, string input)
    {
        Match m = regex.Match(input);
        // True only when the first match covers the whole input. A later full-length match is not
        // considered.
        return m.Success && m.Index == 0 && m.Length == input.Length;
    }

    /// <summary>
    /// Whether the text is an in memory image using ImageStorage.GetImageSource(...).
    /// </summary>
    /// <param name="extension">The file extension to use for this image when storing it to a file.</param>
    public static bool IsImageData(string text, out string? extension)
    {
        extension = null;

        if (!text.StartsWith("data:", StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        int positionOfSemicolonSeparator = text.IndexOf(';');

        if (positionOfSemicolonSeparator == -1)
        {
            return false;
        }

        // The 5 skips "data:". For "data:image/png;base64,...", the mime type is "image/png". The
        // first ';' anywhere in the text ends the mime type.
        string mimeType = text.Substring(5, positionOfSemicolonSeparator - 5);

        // The table alternates between a mime type and its extension, so i walks over the mime
        // types and i + 1 is the paired extension.
        for (int i = 0; i < imageMimeTypesAndExtensions.Length; i += 2)
        {
            if (mimeType.Equals(imageMimeTypesAndExtensions[i], StringComparison.InvariantCultureIgnoreCase))
            {
                extension = imageMimeTypesAndExtensions[i + 1];
                return true;
            }
        }

        return false;
    }

    /// <param name="extension">The extension found in the URL (e.g. .png)</param>
    public static bool IsImageUrl(string text, out string? extension)
    {
        if (!IsUrl(text))
        {
            extension = null;
            return false;
        }

        // Extensions are checked only at the very end of the URL, so "a.png?x=1" is not treated as
        // an image.
        foreach (string ext in imageExtensions)
        {
            if (text.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                extension = ext;
                return true;
            }
        }

        extension = null;
        return false;
    }

    /// <summary>
    /// Whether the URL points to an image based on the content-type header of its response.
    /// </summary>
    public static bool IsImageUrlBasedOnResponseHeader(string url, int timeout, out string? extension)
    {
        if (!IsUrl(url))
        {
            extension = null;
            return false;
        }

        HttpWebResponse? response = null;
        // Blocks the calling thread until the response arrives or the timeout expires. Running on
        // Task.Run keeps the await off the caller's synchronization context.
        Task.Run(async () =>
            response = await WelreLio.Sys.WebUtilities.DownloadUrlResponseAsync(
            url, timeout)).GetAwaiter().GetResult();
        if (response != null)
        {
            string contentType = response.GetResponseHeader("content-type");
            response.Dispose();

            for (int i = 0; i < imageMimeTypesAndExtensions.Length; i += 2)
            {
                // The whole header value is compared, so a content type with parameters such as
                // "image/png; charset=..." does not count as an image.
                if (contentType.Equals(imageMimeTypesAndExtensions[i], StringComparison.InvariantCultureIgnoreCase))
                {
                    extension = imageMimeTypesAndExtensions[i + 1];
                    return true;
                }
            }
        }

        extension = null;
        return false;
    }

    public static bool IsImageFile(string text, out string? extension)
    {
        // The file has to exist; the result is then decided from its name alone, not its content.
        if (!File.Exists(text))
        {
            extension = null;
            return false;
        }

        foreach (string ext in imageExtensions)
        {
            if (text.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                extension = ext;
                return true;
            }
        }

        extension = null;
        return false;
    }    

    /// <summary>
    /// Writes the encoded image at inPath as a PNG file at outPath.
    /// </summary>
    public static void WriteImageAsPng(string inPath, string outPath)
    {
        // The input format is whatever SkiaSharp can decode. The output is always a lossless PNG.
        using (SKData data = SKImage.FromEncodedData(inPath).Encode(SKEncodedImageFormat.Png, 100))
        using (FileStream fs = new FileStream(outPath, FileMode.Create))
        using (Stream s = data.AsStream())
        {
            s.CopyTo(fs);
        }
    }

    /// <summary>
    /// Converts a webp from a stream to a PNG (also as a stream) using SkiaSharp.
    /// </summary>
    public static Stream WebpToPng(Stream inStream)
    {
        // The returned stream is backed by data, which is not disposed here.
        SKData data = SKImage.FromEncodedData(inStream).Encode(SKEncodedImageFormat.Png, 100);
        return data.AsStream();
    }

    /// <summary>
    /// Whether the text is only a URL (any leading or trailing spaces will cause a false result).
    /// This regex supports "//" in path but not query. Only path and query can 
    /// support escaped (%2F) forward slashes.
    /// Path: ([a-z0-9$_\.\+\/!\*\'\(\),;:@&=\-~]|%[0-9a-f]{2})
    /// </summary>
    public static bool IsUrl(this string text)
    {
        // Any leading or trailing whitespace makes this false instead of being trimmed.
        if (text.Trim() != text)
        {
            return false;
        }

        // Anchoring comes from checking a single match that spans the whole text. The "(?:^|\s)"
        // prefix of UrlRx then matches at start of text only.
        MatchCollection matches = UrlRx.Matches(text);
        if (matches.Count != 1)
        {
            return false;
        }

        if (matches[0].Index != 0 || matches[0].Length != text.Length)
        {
            return false;
        }

        return true;
    }

    public static string GetLockPath(string path)
    {
        return path + ".lock";
    }

    /// <param name="remoteAddress">Should be a valid URL.</param>
    /// <param name="path">The full path to save the downloaded file to.</param>
    internal static async Task DownloadFileAsync(string remoteAddress, bool noCache, string path, Action finishedAction)
    {
        string? lockPath = GetLockPath(path);
        try
        {
            Directory.CreateDirectory(Directory.GetParent(path) !.FullName);
            string? imgDataExtension;

            // Data URLs are decoded and written directly with no lock file. Only real downloads
            // create the lock file, which marks a file that is still being written.
            if (IsImageData(remoteAddress, out imgDataExtension))
            {
                // Handle base64-encoded images..
                int commaIndex = remoteAddress.IndexOf(',');
                // Everything after the first comma is taken as base64. A '#' fragment is cut off
                // before decoding, since '#' is not a base64 character.
                string base64 = remoteAddress.Substring(commaIndex + 1);

                // Remove fragment.
                int fragmentIndex = base64.IndexOf('#');
                if (fragmentIndex >= 0)
                {
                    base64 = base64.Substring(0, fragmentIndex);
                }

                byte[] imageBytes = Convert.FromBase64String(base64);
                File.WriteAllBytes(path, imageBytes);
            }
            else
            {
                File.Create(lockPath).Dispose();

                using (FileStream fileStream = File.Create(path))
                {
                    await DownloadToStreamAsync(remoteAddress, noCache, fileStream);
                }
            }

            finishedAction.Invoke();
        }
        catch (Exception ex)
        {
            // Might be a partially downloaded file.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            logger.Error(WelreLio.Sys.Logging.LogMessage.Create(
                $"Exception downloading {remoteAddress} to {path}: {ex}"));
        }
        finally
        {
            // In case it's a base64 image and we never made a lock path.
            if (File.Exists(lockPath))
            {
                File.Delete(lockPath);
            }
        }
    }

    /// <summary>
    /// Downloads the content at the URL as a UTF-8 string.
    /// </summary>
    internal static async Task<string?> DownloadStringAsync(string remoteAddress, bool noCache)
    {
        try
        {
            using (MemoryStream stream = new MemoryStream(10_000))
            {
                await DownloadToStreamAsync(remoteAddress, noCache, stream);
                // The bytes are decoded as UTF-8 whatever charset the response declares. On
                // failure the error is logged and null is returned.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
        catch (Exception ex)
        {
            logger.Error(WelreLio.Sys.Logging.LogMessage.Create(
                $"Exception downloading {remoteAddress}: {ex}"));
        }

        return null;
    }

    private static async Task DownloadToStreamAsync(string remoteAddress, bool noCache, Stream outputStream)
    {
        // GetStreamAsync throws on a non-success status code, so callers get an exception and not
        // an error page written to the stream.
        using (Stream remoteStream = await (noCache ? httpClientNoCache : httpClient
            ).GetStreamAsync(remoteAddress))
        {
            await remoteStream.CopyToAsync(outputStream);
        }
    }

    internal static async Task CopyFileAsync(string sourceFile, string destFile, Action finishedAction)
    {
        try
        {
            Directory.CreateDirectory(Directory.GetParent(destFile) !.FullName);

            // FileMode.CreateNew makes the copy fail when destFile already exists. The error is
            // logged, and finishedAction is skipped.
            using (var sourceStream = new FileStream(sourceFile,
                FileMode.Open, FileAccess.Read, FileShare.Read, 100_000, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var destinationStream = new FileStream(destFile,
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 100_000,
                FileOptions.Asynchronous | FileOptions.SequentialScan))

                await sourceStream.CopyToAsync(destinationStream);

            finishedAction.Invoke();
        }
        catch (Exception ex)
        {
            logger.Error(WelreLio.Sys.Logging.LogMessage.Create(
                $"Exception copying {sourceFile} to {destFile}: {ex}"));
        }
    }

    public static string GetYouTubeImageUrl(string videoId)
    {
        // The maxresdefault has greater resolution than hqdefault.
        // The hqdefault always seems to exist however. We test before
        // returning.
        string url = "";
        try
        {
            // A HEAD request checks for the high-resolution thumbnail. Any status other than 404,
            // or an error, decides the result. Errors fall back to hqdefault.
            url = "https://img.youtube.com/vi/" + videoId + "/maxresdefault.jpg";

            HttpClient httpClient = new HttpClient();
            HttpStatusCode statusCode = httpClient.SendAsync(new HttpRequestMessage(
                HttpMethod.Head, url)).Result.StatusCode;
            if (statusCode != HttpStatusCode.NotFound)
            {
                return url;
            }
        }
        catch(Exception ex)
        {
            logger.Warn(WelreLio.Sys.Logging.LogMessage.Create(
                $"Exception getting image url response status: {url}. hqdefault image will be used instead. Exception: {ex}"));
        }

        return "https://img.youtube.com/vi/" + videoId + "/hqdefault.jpg";
    }

    public static bool IsYouTubeImageUrl(string url)
    {
        return url.StartsWith("https://img.youtube.com/vi/", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsEmbeddedImage(string url, out string? extension, out byte[]? data)
    {
        data = null;
        extension = null;
        if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // After "data:" is dropped, index marks ";base64,". The data starts 8 characters later,
        // which is the length of that marker. For "data:image/gif;base64,R0lG" the decoded text is
        // "R0lG".
        url = url.Substring(5);
        int index = url.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase);

        if (index == -1)
        {
            return false;
        }

        string mimeType = url.Substring(0, index);

        // The loop does not break. The table holds no duplicate mime types, so at most one
        // extension is set.
        for (int i = 0; i < imageMimeTypesAndExtensions.Length; i += 2)
        {
            if (mimeType.Equals(imageMimeTypesAndExtensions[i], StringComparison.InvariantCultureIgnoreCase))
            {
                extension = imageMimeTypesAndExtensions[i + 1];
            }
        }

        if (extension == null)
        {
            return false;
        }

        // Throws FormatException when the data is not valid base64. Only a known image mime type
        // gets this far.
        data = Convert.FromBase64String(url.Substring(index + 8));

        return true;
    }

    /// <summary>
    /// Returns the html tag from the specified line formats or "multiplestyles" if lineFormats
    /// contains more than one tag type.        
    /// </summary>  
    /// <remarks>
    /// This should support returning <see cref="VulcanShared.Enums.QuillLineFormats"/>.
    /// in future.
    /// </remarks>
    /// <returns>
    /// The html tag used to represent the specified line format or empty string if no
    /// format could be established.
    /// </returns>
    public static string GetHtmlTagFromLineFormat(Model.LineFormat combinedLineFormats)
    {
        List<string> lineFormats = new List<string>();
        if (combinedLineFormats.LineIsBulletedList)
        {
            lineFormats.Add("bullets");
        }

        if (combinedLineFormats.IsNumberedList)
        {
            lineFormats.Add("numbers");
        }

        if (combinedLineFormats.IsCheckbox)
        {
            lineFormats.Add("checkboxes");
        }

        if (combinedLineFormats.LineIsCodeBlock || combinedLineFormats.LineIsCodeWithSpacesPrefix)
        {
            lineFormats.Add("pre");
        }

        // An Unknown heading with no list or code format means the lines differ only in heading.
        if (combinedLineFormats.LineHeading == Model.LineHeading.Unknown && lineFormats.Count == 0)
        {
            return "multiplestyles"; // Outside pre block formatted as normal but different heading.
        }

        switch (combinedLineFormats.LineHeading)
        {
            case Model.LineHeading.H1:
                lineFormats.Add("h1");
                break;
            case Model.LineHeading.H2:
                lineFormats.Add("h2");
                break;
            case Model.LineHeading.H3:
                lineFormats.Add("h3");
                break;
            case Model.LineHeading.H4:
                lineFormats.Add("h4");
                break;
            case Model.LineHeading.H5:
                lineFormats.Add("h5");
                break;
            case Model.LineHeading.H6:
                lineFormats.Add("h6");
                break;
            case Model.LineHeading.Normal:
                lineFormats.Add("p");
                break;
            default:
                // Unknown with a list or code format adds nothing, so the list or code tag wins
                // alone.
                break; // Can be unknown and when pre format still in p tags.
        }

        // Two or more formats, for example bullets plus h2, give "multiplestyles". A single one is
        // returned as is.
        if (lineFormats.Count == 0)
        {
            return "";
        }
        else if (lineFormats.Count == 1)
        {
            return lineFormats[0];
        }
        else
        {
            return "multiplestyles";
        }
    }

    /// <summary>
    /// Returns the html tag for the specified paragraph type.
    /// </summary>  
    /// <remarks>
    /// This should support returning <see cref="VulcanShared.Enums.QuillLineFormats"/>.
    /// in future.
    /// </remarks>
    /// <returns>
    /// The html tag used to represent the specified paragraph type or empty string if no
    /// format could be established.
    /// </returns>
    public static string GetHtmlTagFromParagraphType(ParagraphType paragraphType)
    {
        string htmlTag = "";
        switch (paragraphType)
        {
            case ParagraphType.H1:
                htmlTag = "h1";
                break;
            case ParagraphType.H2:
                htmlTag = "h2";
                break;
            case ParagraphType.H3:
                htmlTag = "h3";
                break;
            case ParagraphType.H4:
                htmlTag = "h4";
                break;
            case ParagraphType.H5:
                htmlTag = "h5";
                break;
            case ParagraphType.H6:
                htmlTag = "h6";
                break;
            case ParagraphType.BulletUnordered:
                htmlTag = "bullets";
                break;
            case ParagraphType.BulletOrdered:
                htmlTag = "numbers";
                break;
            case ParagraphType.BulletTodo:
                htmlTag = "checkboxes";
                break;
            // Done and to-do items share one tag. Unlisted paragraph types return "".
            case ParagraphType.BulletDone:
                htmlTag = "checkboxes";
                break;
            case ParagraphType.Code:
                htmlTag = "pre";
                break;
            case ParagraphType.Normal:
                htmlTag = "p";
                break;
        }

        return htmlTag;
    }
}
}
