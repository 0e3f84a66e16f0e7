/*
 * Carries a route and optional flags for one brain navigation; the init-only properties are set by
 * the constructor or an object initializer and cannot change afterwards.
 */
namespace VulcanShared;

public class NavigateToBrainEventArgs
{
    /// <summary>
    /// Every flag defaults to false, so callers pass only the ones they need; the route is stored
    /// as given, with no null check.
    /// </summary>
    public NavigateToBrainEventArgs(string route, bool forceUseCurrentTab = false, bool skipAutoIndexOnLoad = false,
        bool forceLoad = false, bool openedFromBrains = false)
    {
        Route = route;
        ForceUseCurrentTab = forceUseCurrentTab;
        SkipAutoIndexOnLoad = skipAutoIndexOnLoad;
        ForceLoad = forceLoad;
        OpenedFromBrains = openedFromBrains;
    }

    public string Route { get; init; }
    public bool ForceUseCurrentTab { get; init; } = false;
    public bool SkipAutoIndexOnLoad { get; init; } = false;
    public bool ForceLoad { get; init; } = false;
    /// <summary>The brain was opened from the brains list.</summary>
    public bool OpenedFromBrains { get; init; }
}
