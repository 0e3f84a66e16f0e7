using System.Text.Json;

namespace WelreLio.Client.AI.Tooling.BrainTools;

/// <summary>
/// Keyword search over the stock icon library's index files, shared by every caller in the process:
/// _icons.json lists the icons as "Category/name" paths, _tags.json maps each tag to positions in that
/// list. Words match a tag exactly, as its prefix, or by starting with it (the icon dialog's order).
/// </summary>
public static class StockIconSearchService
{
    private static List<string> iconPaths = new();
    private static Dictionary<string, List<int>> tagIndex = new();

    public static bool IsInitialized { get; private set; }

    /// <summary>Loads the index files; without them the service stays uninitialized.</summary>
    public static async Task InitializeAsync(string stockIconsDir)
    {
        var iconsFile = Path.Combine(stockIconsDir, "_icons.json");
        var tagsFile = Path.Combine(stockIconsDir, "_tags.json");
        if (!File.Exists(iconsFile) || !File.Exists(tagsFile))
            return;

        iconPaths = JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(iconsFile)) ?? new();
        tagIndex = JsonSerializer.Deserialize<Dictionary<string, List<int>>>(await File.ReadAllTextAsync(tagsFile)) ?? new();
        IsInitialized = true;
    }

    /// <summary>Icons for the keywords, exact tag matches first, then prefix and reverse-prefix ones; each icon once.</summary>
    public static List<StockIconSearchResult> Search(string keywords, int maxResults)
    {
        var words = keywords.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var found = new Dictionary<int, string>();
        var results = new List<StockIconSearchResult>();
        var passes = new (string quality, Func<string, string, bool> matches)[]
        {
            ("exact", (tag, word) => tag == word),
            ("prefix", (tag, word) => tag.StartsWith(word)),
            ("partial", (tag, word) => word.StartsWith(tag)),
        };

        foreach (var (quality, matches) in passes)
            foreach (var word in words)
                foreach (var (tag, indexes) in tagIndex)
                {
                    if (!matches(tag.ToLowerInvariant(), word))
                        continue;
                    foreach (var index in indexes)
                    {
                        if (results.Count >= maxResults)
                            return results;
                        if (index < 0 || index >= iconPaths.Count || !found.TryAdd(index, quality))
                            continue;
                        var path = iconPaths[index];
                        results.Add(new StockIconSearchResult(path, Path.GetDirectoryName(path)?.Replace('\\', '/') ?? "", Path.GetFileName(path), quality));
                    }
                }

        return results;
    }
}

/// <summary>One icon found: its "Category/name" path (usable with set_stock_icon), category, name and how its tag matched.</summary>
public record StockIconSearchResult(string Path, string Category, string Name, string MatchQuality);
