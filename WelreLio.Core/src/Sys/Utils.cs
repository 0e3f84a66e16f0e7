using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelreLio.Sys;

public static class Utils
{
    public static readonly DateTime UNIX_EPOCH = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// When set, connections and brain contexts record the call stack that opened them, to find
    /// instances that are never closed.
    /// </summary>
    public static bool EnableUsageContextTracking { get; set; }

    /// <summary>
    /// The route of the brain page (see the routes of the brain view): the brains list without a
    /// brain, the BrainBox, a remote brain of another user, an event, a thought with a focused item
    /// or a link, or the brain's default position. Routes carry no tab state, so
    /// <paramref name="alwaysAddTabInfo"/> changes nothing here.
    /// </summary>
    public static string GetBrainRoute(Guid brainId = default, Guid thoughtId = default, Guid secondThoughtId = default,
        Guid linkId = default, Guid eventId = default, Guid userId = default, bool isRemoteBrain = false,
        bool isBrainBox = false, bool alwaysAddTabInfo = true)
    {
        if (isBrainBox)
            return "/brainbox";
        if (brainId == Guid.Empty)
            return "/brains";
        if (isRemoteBrain && userId != Guid.Empty)
            return $"/remote-brain/{brainId}/{userId}";
        if (eventId != Guid.Empty)
            return $"/brain/{brainId}/event/{eventId}";
        if (thoughtId == Guid.Empty)
            return $"/brain/{brainId}";
        if (linkId != Guid.Empty)
            return $"/brain/{brainId}/{thoughtId}/link/{linkId}";
        if (secondThoughtId != Guid.Empty)
            return $"/brain/{brainId}/{thoughtId}/focus/{secondThoughtId}";
        return $"/brain/{brainId}/{thoughtId}";
    }

    /// <summary>
    /// True for an absolute web address (http, https, ftp, mailto; file too unless
    /// <paramref name="allowFileScheme"/> is false) or a "www." address without a scheme.
    /// </summary>
    public static bool IsValidURL(string text, bool allowFileScheme = true)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Any(char.IsWhiteSpace))
            return false;
        if (text.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return false;
        return uri.Scheme switch
        {
            "http" or "https" or "ftp" => uri.Host.Contains('.') || uri.IsLoopback,
            "mailto" => true,
            "file" => allowFileScheme,
            _ => false,
        };
    }

    /// <summary>
    /// True for an absolute http or https address.
    /// </summary>
    public static bool IsWebURL(string text) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public static bool IsEmail(string address) =>
        !string.IsNullOrWhiteSpace(address) &&
        Regex.IsMatch(address.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    /// <summary>
    /// The host of a web address without a leading "www.", or "" when there is none.
    /// </summary>
    public static string GetDomain(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "";
        if (!url.Contains("://"))
            url = "http://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "";
        var host = uri.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    /// <summary>
    /// A readable title for a web address: its last path part without extension, else its domain.
    /// </summary>
    public static string GuessURLTitle(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Contains("://") ? url : "http://" + url, UriKind.Absolute, out var uri))
            return url;
        var last = uri.Segments.LastOrDefault()?.Trim('/');
        if (!string.IsNullOrEmpty(last))
        {
            var title = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(last)).Replace('-', ' ').Replace('_', ' ').Trim();
            if (title.Length > 0)
                return title;
        }
        return GetDomain(url);
    }

    private static readonly char[] IllegalFilenameChars = "<>:\"/\\|?*".ToCharArray();

    /// <summary>
    /// Drops characters that are not allowed in a file name on any supported system (control
    /// characters and &lt;&gt;:"/\|?*) and trailing dots and spaces. With
    /// <paramref name="stripFileExtensionAllowedChars"/> the text is a relative location: directory
    /// separators stay. <paramref name="limitToAsciiCharacters"/> also
    /// drops every non-ASCII character.
    /// </summary>
    public static string FilterIllegalFilenameCharacters(string name, bool stripFileExtensionAllowedChars = false, bool limitToAsciiCharacters = false)
    {
        if (string.IsNullOrEmpty(name))
            return name;
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (stripFileExtensionAllowedChars && c is '/' or '\\')
                sb.Append(c);
            else if (c < 32 || IllegalFilenameChars.Contains(c) || (limitToAsciiCharacters && c > 127))
                continue;
            else
                sb.Append(c);
        }
        return sb.ToString().TrimEnd('.', ' ');
    }

    /// <summary>
    /// Drops characters that are not allowed anywhere in a path; separators and drive colons stay.
    /// </summary>
    public static string FilterIllegalPathCharacters(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        return new string(path.Where(c => c >= 32 && "<>\"|?*".IndexOf(c) < 0).ToArray());
    }

    /// <summary>
    /// Turns both kinds of slash into this system's directory separator; null stays null.
    /// </summary>
    public static string? NormalizeDirectorySeparators(string? path) =>
        path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

    public static bool ParseBool(string? value, bool defaultValue) =>
        bool.TryParse(value?.Trim(), out var result) ? result : defaultValue;

    public static int ParseInt(string? value, int defaultValue) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    public static long ParseLong(string? value, long defaultValue) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    public static double ParseDouble(string? value, double defaultValue) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    public static T ParseEnum<T>(string? value, T defaultValue) where T : struct, Enum =>
        Enum.TryParse<T>(value?.Trim(), true, out var result) ? result : defaultValue;

    /// <summary>
    /// Converts setting text to the given type without regard to the current culture.
    /// </summary>
    public static object? ChangeValueTypeInvariant(string value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null)
            return null;
        if (target.IsEnum)
            return Enum.Parse(target, value, true);
        if (target == typeof(Guid))
            return Guid.Parse(value);
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    public static bool isEmpty(string? text) => string.IsNullOrEmpty(text);

    public static string CapitalizeFirstLetter(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text[1..];

    /// <summary>
    /// A hash of the text that is the same in every process (string.GetHashCode is not).
    /// </summary>
    public static int GetStableHashCode(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (var c in text)
                hash = (hash ^ c) * 16777619;
            return hash;
        }
    }

    private static readonly Regex OrderingPrefix = new(@"^\d{1,3}[.)]\s+(?=\S)");

    /// <summary>
    /// Removes a leading ordering number such as "1. " or "02) " that orders names in lists, so
    /// the name shows without it. Text without such a prefix is returned as it is.
    /// </summary>
    public static string MaybeStripOrderingPrefix(string name) =>
        string.IsNullOrEmpty(name) ? name : OrderingPrefix.Replace(name, "", 1);

    /// <summary>
    /// Compares two strings so that runs of digits compare as numbers ("a2" before "a10"), the
    /// rest ignoring case.
    /// </summary>
    public static int NumberCompareString(string? a, string? b)
    {
        if (a == null || b == null)
            return a == null ? (b == null ? 0 : -1) : 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var na = a[si..i].TrimStart('0');
                var nb = b[sj..j].TrimStart('0');
                int cmp = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                if (cmp != 0)
                    return cmp;
            }
            else
            {
                int cmp = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0)
                    return cmp;
                i++;
                j++;
            }
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>
    /// The form in which dates are stored as text: round-trip ISO 8601, invariant culture.
    /// </summary>
    public static string GetPersistedDateTimeString(DateTime dateTime) =>
        dateTime.ToString("o", CultureInfo.InvariantCulture);

    public static bool IsValidDateTimeFormat(string format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return false;
        try
        {
            return DateTime.Now.ToString(EscapeDateTimeFormatPunctuation(format), CultureInfo.CurrentCulture).Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Escapes punctuation in a custom date format (such as ':' and '/', which .NET would replace
    /// with the culture's separators) so it shows as typed; quoted parts and escapes stay.
    /// </summary>
    public static string EscapeDateTimeFormatPunctuation(string format)
    {
        var sb = new StringBuilder();
        char? quote = null;
        for (int i = 0; i < format.Length; i++)
        {
            var c = format[i];
            if (quote != null)
            {
                sb.Append(c);
                if (c == quote) quote = null;
            }
            else if (c is '\'' or '"')
            {
                quote = c;
                sb.Append(c);
            }
            else if (c is '\\' or '%')
            {
                sb.Append(c);
                if (i + 1 < format.Length) sb.Append(format[++i]);
            }
            else if (char.IsPunctuation(c) || char.IsSymbol(c))
            {
                sb.Append('\\').Append(c);
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs the action once after the delay, on the thread pool.
    /// </summary>
    public static Task SetOneShotTimer(Action action, int delayMs) =>
        Task.Delay(delayMs).ContinueWith(_ => action(), TaskScheduler.Default).EnableExceptionLogging("Utils.SetOneShotTimer");

    /// <summary>
    /// Runs the action; on an exception waits and tries again, up to <paramref name="retries"/>
    /// times more, then lets the last exception through.
    /// </summary>
    public static async Task CatchExceptionsAndRetryAsync(int retries, int delayMs, Func<Task> action)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch when (attempt < retries)
            {
                await Task.Delay(delayMs);
            }
        }
    }

    /// <summary>
    /// The calling stack as text, skipping the first frames, for telling apart where instances
    /// were made.
    /// </summary>
    public static string GetUsageContext(int skipFrames = 1, int maxFrames = 20)
    {
        var frames = new StackTrace(skipFrames + 1, false).GetFrames();
        return string.Join(" < ", frames.Take(maxFrames).Select(f => f.GetMethod())
            .Where(m => m != null).Select(m => $"{m!.DeclaringType?.Name}.{m.Name}"));
    }

    public static void CopyDirectory(string sourceDirectory, string targetDirectory, bool recursive, bool overwrite)
    {
        Directory.CreateDirectory(targetDirectory);
        foreach (var file in Directory.GetFiles(sourceDirectory))
            File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)), overwrite);
        if (!recursive)
            return;
        foreach (var dir in Directory.GetDirectories(sourceDirectory))
            CopyDirectory(dir, Path.Combine(targetDirectory, Path.GetFileName(dir)), true, overwrite);
    }

    /// <summary>
    /// The path itself if nothing is there yet, else the first free "name (n).ext" beside it.
    /// </summary>
    public static string GetNewPathIfDuplicateNameExists(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? "";
        var name = FileUtility.MakeNameUniqueUsingNumberSuffix(directory, Path.GetFileName(path));
        return Path.Combine(directory, name);
    }
}
