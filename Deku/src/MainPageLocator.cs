using Deku.Services;

namespace Deku;

/// <summary>
/// Tracks all open MainPage instances and which one is currently active.
/// </summary>
#pragma warning disable CA1724 // Renaming to MainPageLocator_MAUI would not reduce the conflict with MAUI types
public class MainPageLocator
#pragma warning restore CA1724
{
    /// <summary>
    /// Registration order matters: the getter and Remove fall back to the last entry, so the newest
    /// page wins when nothing else applies.
    /// </summary>
    private readonly List<MainPage> _mainPages = new();

    private MainPage _previousCurrent;
    private MainPage _current;

    /// <summary>
    /// The currently active MainPage. Falls back to the most recently added
    /// page if none has been explicitly set as current.
    /// </summary>
    public MainPage Current
    {
        get => _current ?? (IsAvailable ? _mainPages.LastOrDefault() : null);
        private set
        {
            // Re-setting the same page leaves _previousCurrent alone; otherwise it would equal
            // _current and give no fallback.
            if (_current != value)
            {
                _previousCurrent = _current;
                _current = value;
            }
        }
    }

    /// <summary>True when at least one MainPage has been registered.</summary>
    public bool IsAvailable => _mainPages.Count > 0;

    /// <summary>
    /// Registers a MainPage and marks it as current.
    /// </summary>
    public void Add(MainPage mainPage)
    {
        _mainPages.Add(mainPage);
        Current = mainPage;
    }

    /// <summary>
    /// Unregisters a MainPage. If it was current, falls back to the most
    /// recently navigated-away page, or the most recently added one.
    /// </summary>
    public void Remove(MainPage mainPage)
    {
        _mainPages.Remove(mainPage);

        // Clears the remembered page once it is gone, so Remove can never pick an unregistered
        // page as current.
        if (_previousCurrent == mainPage)
            _previousCurrent = null;

        // Compared against the Current getter, not the field, so a page that was current only
        // through the last-added fallback still triggers reselection here.
        if (mainPage == Current)
        {
            Current = _previousCurrent ?? (IsAvailable ? _mainPages.LastOrDefault() : null);
            _previousCurrent = null;
        }
    }

    /// <summary>
    /// Explicitly moves a registered MainPage to the current position.
    /// </summary>
    public void SetCurrent(MainPage mainPage) => Current = mainPage;

    /// <summary>
    /// Returns all registered MainPage instances.
    /// </summary>
    public IEnumerable<MainPage> GetAll() => _mainPages;
}
