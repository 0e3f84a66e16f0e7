namespace WelreLio.UI;

/// <summary>
/// Short conditional helpers for building class strings in markup.
/// </summary>
public static class UIExtensions
{
    public static bool In<T>(this T value, params T[] values) => values.Contains(value);

    public static string Then(this bool condition, string ifTrue, string ifFalse) => condition ? ifTrue : ifFalse;

    public static string Then<T>(this T value, T match, string ifMatch, string otherwise) =>
        EqualityComparer<T>.Default.Equals(value, match) ? ifMatch : otherwise;

    public static string Then<T>(this T value, T match1, string ifMatch1, T match2, string ifMatch2, string otherwise) =>
        value.Then(match1, ifMatch1, value.Then(match2, ifMatch2, otherwise));
}
