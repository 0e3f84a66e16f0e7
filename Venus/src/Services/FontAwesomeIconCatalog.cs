using System.Text.RegularExpressions;

namespace Venus.Services;

/// <summary>
/// A thread-safe catalog of all available Font Awesome icon names.
/// The catalog is initialized from the CSS content.
/// </summary>
public class FontAwesomeIconCatalog
{
    /// <summary>
    /// All state is static and shared by every user of the catalog. Writes happen only under this
    /// lock, while reads do not take it.
    /// </summary>
    private static readonly object _lock = new();
    private static List<string>? _icons;
    private static HashSet<string>? _brandIcons;
    private static bool _isInitialized;

    // Utility classes used in Font Awesome CSS that should not be treated as icon names
    private static readonly HashSet<string> _utilityClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        // Style classes
        "solid", "regular", "light", "thin", "brands", "classic",
        // Family classes
        "duotone", "sharp", "sharp-duotone",
        // Size classes
        "1x", "2x", "3x", "4x", "5x", "6x", "7x", "8x", "9x", "10x",
        "2xs", "xs", "sm", "lg", "xl", "2xl", "fw",
        // Effect classes
        "ul", "li", "border", "pull-left", "pull-right",
        // Stack classes
        "stack", "stack-1x", "stack-2x", "inverse",
        // Animation classes
        "beat", "bounce", "fade", "beat-fade", "flip", "shake", "spin", "spin-reverse",
        "pulse", "spin-pulse", "rotate-90", "rotate-180", "rotate-270",
        "flip-horizontal", "flip-vertical", "flip-both", "rotate-by"
    };

    // Match icon definitions: .fa-<icon-name> {
    // This regex looks for .fa-* class definitions that are not utility classes
    private static readonly Regex _iconRegex = new(@"^\.fa-([a-z0-9-]+)\s*\{\s*--fa:", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Returns whether the catalog has been initialized.
    /// </summary>
    public static bool IsInitialized => _isInitialized;

    /// <summary>
    /// Gets the list of all available Font Awesome icon names.
    /// Empty until the catalog has been initialized.
    /// </summary>
    public static IReadOnlyList<string> Icons => _icons ?? [];

    /// <summary>
    /// Gets the count of available icons.
    /// </summary>
    public static int IconCount => _icons?.Count ?? 0;

    /// <summary>
    /// Returns true if the specified icon is a brand icon.
    /// Brand icons should be displayed without the subtype prefix.
    /// </summary>
    public static bool IsBrandIcon(string iconName)
    {
        // Returns false before initialization, and for null or empty names.
        if (_brandIcons == null || string.IsNullOrEmpty(iconName))
            return false;
        return _brandIcons.Contains(iconName);
    }

    /// <summary>
    /// Pre-loads the catalog from a stream (e.g., from a blazor.web.css file).
    /// This allows synchronous access via Icons and SearchIcons() after initialization.
    /// </summary>
    public static async Task InitializeFromStreamAsync(Stream stream)
    {
        // This early check skips reading the stream once the catalog is loaded. ParseCssContent
        // checks again under the lock, because two callers can both get past this point.
        if (_isInitialized)
            return;

        using var reader = new StreamReader(stream);
        var cssContent = await reader.ReadToEndAsync();
        InitializeFromContent(cssContent);
    }

    /// <summary>
    /// Pre-loads the catalog from CSS content string.
    /// </summary>
    public static void InitializeFromContent(string cssContent)
    {
        if (_isInitialized)
            return;

        ParseCssContent(cssContent);
    }

    /// <summary>
    /// Searches icons by query with word-boundary preference.
    /// Returns icons that start with the query first, then those containing the query.
    /// </summary>
    public static List<string> SearchIcons(string query, int limit = 100)
    {
        if (_icons is null || _icons.Count == 0)
            return [];

        // A blank query returns the first icons in sorted order, up to the limit.
        if (string.IsNullOrWhiteSpace(query))
            return _icons.Take(limit).ToList();

        // Both passes already compare case-insensitively, so lowering the query mainly matters for
        // the trim. For example, " Arrow" becomes "arrow".
        var normalizedQuery = query.Trim().ToLowerInvariant();

        // First pass: icons that start with the query
        var startsWithMatches = _icons
            .Where(i => i.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase));

        // Second pass: icons that contain but don't start with the query
        var containsMatches = _icons
            .Where(i => !i.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase) &&
                        i.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase));

        // Prefix matches come before substring matches, and each group keeps the alphabetical
        // order of _icons. For example, with "up" the icon "up-long" comes before "arrow-up".
        return startsWithMatches.Concat(containsMatches).Take(limit).ToList();
    }

    private static void ParseCssContent(string cssContent)
    {
        lock (_lock)
        {
            if (_isInitialized)
                return;

            // These sets are case-insensitive, so names that differ only in case are stored once.
            var allIcons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var brandIcons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Find the brands section boundaries
            // In the FA6 CSS, the .fa-brands class is followed by @font-face declarations
            var brandsSectionStart = cssContent.IndexOf(".fa-brands {", StringComparison.Ordinal);
            if (brandsSectionStart >= 0)
            {
                // Find where the next section starts (after the .fa-brands { ... } block)
                var brandsSectionEnd = cssContent.IndexOf("}", brandsSectionStart, StringComparison.Ordinal);
                if (brandsSectionEnd >= 0)
                {
                    // The brands region starts after the closing brace of the .fa-brands rule, so
                    // that rule's own text is not counted as an icon.
                    brandsSectionStart = brandsSectionEnd;
                }
            }

            // The brands section ends at the next @font-face declaration
            // FA6 CSS uses "@font-face {" (with space and brace), not "@font-face{"
            var nextFontFaceStart = brandsSectionStart >= 0
                ? cssContent.IndexOf("@font-face {", brandsSectionStart, StringComparison.Ordinal)
                : -1;

            // An icon is a brand icon only when its match lies strictly between the end of
            // .fa-brands and the next "@font-face {". If either marker is missing, no icon is
            // marked as a brand.
            foreach (Match match in _iconRegex.Matches(cssContent))
            {
                var iconName = match.Groups[1].Value;

                // Skip utility classes
                if (_utilityClasses.Contains(iconName))
                    continue;

                allIcons.Add(iconName);

                // Check if this icon is a brand icon (defined within the brands section)
                if (brandsSectionStart >= 0 && nextFontFaceStart > brandsSectionStart)
                {
                    var matchIndex = match.Index;
                    if (matchIndex > brandsSectionStart && matchIndex < nextFontFaceStart)
                    {
                        brandIcons.Add(iconName);
                    }
                }
            }

            // The sorted list is published before _isInitialized is set, so code that sees the
            // flag set also finds the data filled in.
            _icons = allIcons.OrderBy(i => i).ToList();
            _brandIcons = brandIcons;
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Clears the catalog so that it can be initialized again.
    /// </summary>
    public static void Reset()
    {
        // After a reset, Icons is empty and IsBrandIcon returns false until the next
        // initialization.
        lock (_lock)
        {
            _icons = null;
            _brandIcons = null;
            _isInitialized = false;
        }
    }
}
