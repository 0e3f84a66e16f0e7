namespace VulcanShared.Model;

/// <summary>
/// A search the user ran, kept in the recent searches list; two searches with the same query
/// text are equal, so repeating one moves it to the front instead of listing it twice.
/// </summary>
public record UserSearch
{
    public string QueryText { get; set; } = "";

    [Newtonsoft.Json.JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(QueryText);
}
