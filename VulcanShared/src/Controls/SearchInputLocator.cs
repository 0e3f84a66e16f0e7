namespace VulcanShared.Controls;

/// <summary>
/// Cascaded by the page or toolbar that hosts a SearchInputControl: tracks the inputs registered
/// under it, which one is current, and the actions deferred until an input has initialized
/// (the same pattern as BrainPageLocator).
/// </summary>
public class SearchInputLocator
{
    private readonly List<SearchInputControl> _inputs = new();
    private readonly List<Action<SearchInputControl>> _pendingActions = new();
    private SearchInputControl? _current;

    /// <summary>
    /// With no explicit current input, the last registered one is used.
    /// </summary>
    public SearchInputControl? Current => _current ?? _inputs.LastOrDefault();

    public void Add(SearchInputControl searchInputControl)
    {
        if (!_inputs.Contains(searchInputControl)) _inputs.Add(searchInputControl);
    }

    public void Remove(SearchInputControl searchInputControl)
    {
        _inputs.Remove(searchInputControl);
        if (_current == searchInputControl) _current = null;
    }

    public void SetCurrent(SearchInputControl searchInputControl)
    {
        _current = searchInputControl;
    }

    /// <summary>
    /// Runs the actions deferred while the input was initializing.
    /// </summary>
    public void InitializationComplete(SearchInputControl searchInputControl)
    {
        var actions = _pendingActions.ToList();
        _pendingActions.Clear();
        foreach (var action in actions) action.Invoke(searchInputControl);
    }

    /// <summary>
    /// Runs at once when the current input is initialized, otherwise when it completes initialization.
    /// </summary>
    public void PerformActionAfterInitialization(Action<SearchInputControl> action)
    {
        if (Current?.IsInitialized == true) action.Invoke(Current);
        else _pendingActions.Add(action);
    }
}
