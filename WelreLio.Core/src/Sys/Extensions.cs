using WelreLio.Sys.Logging;

namespace WelreLio.Sys;

public static class Extensions
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Sys.Extensions");

    /// <summary>
    /// For work that nobody awaits: logs the exception if the task fails, so it is not lost.
    /// Returns the task itself.
    /// </summary>
    public static Task EnableExceptionLogging(this Task task, string? origin = null)
    {
        task.ContinueWith(t => logger.Error(LogMessage.Create(
                $"Unobserved exception{(origin != null ? " in " + origin : "")}: {t.Exception?.GetBaseException()}")),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        return task;
    }

    public static Task<T> EnableExceptionLogging<T>(this Task<T> task, string? origin = null)
    {
        EnableExceptionLogging((Task)task, origin);
        return task;
    }

    public static Task EnableExceptionLogging(this ValueTask task, string? origin = null) =>
        task.AsTask().EnableExceptionLogging(origin);

    /// <summary>
    /// Calls every handler of an event at once and completes when all have; a null event does
    /// nothing.
    /// </summary>
    public static Task RaiseParallelAsync(this Func<Task>? handlers) =>
        RaiseAll(handlers, h => ((Func<Task>)h)());

    public static Task RaiseParallelAsync<T>(this Func<T, Task>? handlers, T arg) =>
        RaiseAll(handlers, h => ((Func<T, Task>)h)(arg));

    public static Task RaiseParallelAsync<T1, T2>(this Func<T1, T2, Task>? handlers, T1 arg1, T2 arg2) =>
        RaiseAll(handlers, h => ((Func<T1, T2, Task>)h)(arg1, arg2));

    public static Task RaiseParallelAsync<T1, T2, T3>(this Func<T1, T2, T3, Task>? handlers, T1 arg1, T2 arg2, T3 arg3) =>
        RaiseAll(handlers, h => ((Func<T1, T2, T3, Task>)h)(arg1, arg2, arg3));

    /// <summary>
    /// Raises the event without waiting; failures are logged.
    /// </summary>
    public static Task RaiseAndForget<T1, T2>(this Func<T1, T2, Task>? handlers, T1 arg1, T2 arg2) =>
        handlers.RaiseParallelAsync(arg1, arg2).EnableExceptionLogging("RaiseAndForget");

    private static Task RaiseAll(Delegate? handlers, Func<Delegate, Task> invoke)
    {
        if (handlers == null)
            return Task.CompletedTask;
        return Task.WhenAll(handlers.GetInvocationList().Select(h => invoke(h) ?? Task.CompletedTask));
    }

    /// <summary>
    /// The same time with the fraction of a second dropped, for comparing times that some file
    /// systems keep only to the second.
    /// </summary>
    public static DateTime PreciseToTheSecond(this DateTime dateTime) =>
        new(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, dateTime.Kind);

    public static DateTime? PreciseToTheSecond(this DateTime? dateTime) => dateTime?.PreciseToTheSecond();

    public static string ToShortGuid(this Guid guid) => GuidUtility.ToShortGuid(guid);

    public static Guid ParseShortGuid(this string shortGuid) => GuidUtility.ParseShortGuid(shortGuid);

    public static string FilterIllegalFilenameCharacters(this string name) => Utils.FilterIllegalFilenameCharacters(name);

    public static string CapitalizeFirstLetter(this string text) => Utils.CapitalizeFirstLetter(text);

    public static bool IsEmpty<T>(this ICollection<T> collection) => collection.Count == 0;

    /// <summary>
    /// The string without the lone surrogate halves at its ends (left over where a longer string
    /// was cut in the middle of a character pair).
    /// </summary>
    public static string TrimInvalidUnicodeCharacters(this string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        int start = 0, end = s.Length;
        while (start < end && (char.IsLowSurrogate(s[start]) || (char.IsHighSurrogate(s[start]) && (start + 1 >= end || !char.IsLowSurrogate(s[start + 1])))))
            start++;
        while (end > start && (char.IsHighSurrogate(s[end - 1]) || (char.IsLowSurrogate(s[end - 1]) && (end - 2 < start || !char.IsHighSurrogate(s[end - 2])))))
            end--;
        return start == 0 && end == s.Length ? s : s[start..end];
    }

    public static bool IsNonEmpty<T>(this ICollection<T>? collection) => collection != null && collection.Count > 0;

    /// <summary>
    /// The value stored for the key, after storing <paramref name="value"/> when there was none.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value) where TKey : notnull
    {
        if (!dictionary.TryGetValue(key, out var stored))
            dictionary[key] = stored = value;
        return stored;
    }

    /// <summary>
    /// The stored number of an enum value.
    /// </summary>
    public static int AsInt(this Enum value) => Convert.ToInt32(value);

    /// <summary>
    /// The localized text as HTML, with each `quoted` part shown as inline code.
    /// </summary>
    public static string GetWithInlineCode(this ILocalizer localizer, string id) =>
        System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlEncode(localizer[id]), "`([^`]*)`", "<code>$1</code>");
}
