namespace WelreLio.Search.Lucene;

/// <summary>
/// Which way a link's type reads relative to its source: forward from thought A to thought B,
/// or backward.
/// </summary>
public enum TypeDirection
{
    Forward,
    Backward
}

internal static class SearchTextExtensions
{
    public static string RemovePunctuation(this string text) =>
        text == null ? "" : new string(text.Where(c => !char.IsPunctuation(c)).ToArray());

    /// <summary>The number with its ordinal suffix, for example 2024 gives "2024th".</summary>
    public static string Ordinal(this int number) => SearchConstants.Ordinal(number);

    /// <summary>The weekday's place in the week counted from Sunday, for example Monday gives "2nd".</summary>
    public static string Ordinal(this DayOfWeek dayOfWeek) => SearchConstants.Ordinal((int)dayOfWeek + 1);
}
