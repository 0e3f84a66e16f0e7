using System.Collections.Concurrent;

namespace Venus.Services;

/// <summary>
/// Thread-safe icon provider that maps command IDs to icon strings.
/// </summary>
public class IconProvider
{
    private readonly ConcurrentDictionary<string, string> _iconMap = new();

    /// <summary>
    /// Gets the icon for a command ID, or returns empty string if not found.
    /// Thread-safe.
    /// </summary>
    public string GetIcon(string commandId)
    {
        if (string.IsNullOrEmpty(commandId))
            return string.Empty;
        // A missing or empty id gives an empty string rather than null, so callers can render the
        // result directly.
        return _iconMap.TryGetValue(commandId, out var icon) ? icon : string.Empty;
    }

    /// <summary>
    /// Registers an icon for a command ID. Thread-safe.
    /// </summary>
    public void RegisterIcon(string commandId, string icon)
    {
        // Empty ids or icons are dropped silently. Registering the same id again replaces the
        // earlier icon, so the last one wins.
        if (string.IsNullOrEmpty(commandId) || string.IsNullOrEmpty(icon))
            return;
        _iconMap[commandId] = icon;
    }

    /// <summary>
    /// Registers multiple icons at once. Thread-safe.
    /// </summary>
    public void RegisterIcons(IEnumerable<IconDefinition> icons)
    {
        // Each item is registered on its own, so the batch is not atomic and readers may see part
        // of it applied.
        foreach (var iconDef in icons)
        {
            RegisterIcon(iconDef.Id, iconDef.Icon);
        }
    }
}
