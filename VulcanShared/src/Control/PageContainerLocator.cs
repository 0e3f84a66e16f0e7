using System;
using System.Collections.Generic;
using System.Linq;
using VulcanShared.Pages;

namespace VulcanShared.Control;

/// <summary>
/// Tracks the PageContainer of each tab, the current one, and actions deferred until a container
/// reports ready.
/// </summary>
public class PageContainerLocator
{
  private Dictionary<Guid, PageContainer> _pageContainers = new();
  private PageContainer _previousCurrent;
  private PageContainer _current;
  private List<Action<PageContainer>> _pendingActions = new();

  // Lets the Razor component request a specific tab become current.
  // This handles the case where OS shortcuts arrive before the PageContainer
  // has registered itself in _pageContainers (e.g. on first page load).
  private Guid _pendingCurrentTabId = Guid.Empty;

  public PageContainer Current
  {
    get
    {
      return _current ?? (IsAvailable
          // Take the last tab by default. Which is also the only tab on the list view.
          ? _pageContainers.Values.LastOrDefault()
          : null);
    }
    private set
    {
      if (_current != value)
      {
        _previousCurrent = _current;
        _current = value;
      }
    }
  }

  private bool IsAvailable => _pageContainers.Count > 0;

  /// <summary>
  /// Replacing the container that is current under the same tab id moves Current to the new
  /// instance first, so Current never points at the replaced object.
  /// </summary>
  public void Add(PageContainer pageContainer, Guid tabId, bool isCurrent)
  {
    // During tab deactivation the open handle disappears. Hence _current becomes stale.
    // This removes the reference and pushes _previousCurrent to _current since during
    // deactivation the container tab id is kept for the moment the tab remains open.
    // If not deactivation also doesn't occur so this is a no-op in that case.
    if (_pageContainers.TryGetValue(tabId, out var container) && container == _current)
    {
      Current = pageContainer;
    }

    // The registration happens after that swap, because the check needs the old entry.
    _pageContainers[tabId] = pageContainer;

    if (isCurrent || tabId == _pendingCurrentTabId)
    {
      // During initialization, the NativeTabControl can load the last tab from the Blazor component tree.
      // This sets the Current directly.
      Current = pageContainer;
      _pendingCurrentTabId = Guid.Empty;
    }
  }

  public void Remove(PageContainer pageContainer)
  {
    // Removal is by reference. A container that isn't registered gives an empty key and is
    // skipped.
    var kvp = _pageContainers.FirstOrDefault(kvp => kvp.Value == pageContainer);

    if (kvp.Key != Guid.Empty)
    {
      // We stop tracking the removed PageContainer.
      _pageContainers.Remove(kvp.Key);
    }

    if (_previousCurrent == pageContainer)
    {
      // If this PageContainer was added before, then re-added because of a Tab switch,
      // we're closing it now and _previousCurrent is dead. If this were to happen at
      // a later stage the _current would not be null because _pageContainers might be empty.
      _previousCurrent = null;
    }

    // Current is evaluated after removal, so the fallback skips the removed container.
    if (pageContainer == Current)
    {
      // We closed the current PageContainer needed to restore the previous one. Or the _previousCurrent is null.
      // During tab deactivation the container for the tab is kept so this is not null at that moment.
      // Eventually when this call is done the deactivated tab is removed forever.
      Current = _previousCurrent ?? (IsAvailable ? _pageContainers.Values.LastOrDefault() : null);
      _previousCurrent = null;
    }
  }

  public void SetCurrent(PageContainer pageContainer)
  {
    Current = pageContainer;
  }

  /// <summary>
  /// Allows the Razor component to request the correct PageContainer must become current 
  /// when the native tab control initiates a switch (e.g. right-click tab options, 
  /// close response, or initial Razor[0] switch). Caches the tabId as pending if the 
  /// PageContainer hasn't registered yet (it may register after the tab count stabilizes).
  /// </summary>
  /// <param name="tabId">The tab ID to switch to.</param>
  public void SetCurrentByTabId(Guid tabId)
  {
    // An empty id is ignored, and an unknown one is kept as the single pending id until Add sees
    // it.
    if (tabId == Guid.Empty) return;

    if (_pageContainers.TryGetValue(tabId, out var pageContainer))
    {
      Current = pageContainer;
      _pendingCurrentTabId = Guid.Empty;
    }
    else
    {
      // PageContainer not registered yet — it might register after the tab count stabilizes.
      // Cache the tabId so we can apply it when it finally registers.
      _pendingCurrentTabId = tabId;
    }
  }

  /// <summary>
  /// Runs the queued actions once against the ready container, then clears them.
  /// </summary>
  public void OnReady(PageContainer pageContainer)
  {
    if (_pendingActions.Any())
    {
      foreach (var action in _pendingActions)
      {
        action.Invoke(pageContainer);
      }

      _pendingActions.Clear();
    }
  }

  /// <summary>
  /// Runs at once if the current container is ready, otherwise it waits for OnReady. This is also
  /// the case when no container exists.
  /// </summary>
  public void PerformActionWhenReady(Action<PageContainer> action)
  {
    if (Current?.IsReady == true)
    {
      action.Invoke(Current);
    }
    else
    {
      _pendingActions.Add(action);
    }
  }

  public void UpdateWindowThemeForAllPages()
  {
    // A snapshot is taken so the dictionary can change while themes update. Null entries are
    // skipped.
    foreach (var pageContainer in _pageContainers.Values.ToList())
    {
      pageContainer?.UpdateCurrentWindowTheme();
    }
  }
}
