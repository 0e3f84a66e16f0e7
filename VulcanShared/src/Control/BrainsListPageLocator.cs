using System;
using System.Collections.Generic;
using System.Linq;
using VulcanShared.Pages;

namespace VulcanShared.Control;

/// <summary>
/// Same tracking as BrainPageLocator, but for BrainsListPage and backed by a plain Dictionary, so
/// it isn't meant for concurrent callers.
/// </summary>
public class BrainsListPageLocator
{
  private Dictionary<Guid, BrainsListPage> _brainsListPages = new();
  private BrainsListPage _previousCurrent;
  private BrainsListPage _current;
  private List<Action<BrainsListPage>> _pendingActions = new();
  private Guid _pendingCurrentTabId = Guid.Empty;

  public BrainsListPage Current
  {
    get
    {
      // Without an explicit current page, falls back to the last page in the dictionary, or null
      // when none are registered.
      return _current ?? (IsAvailable
          // Take the last tab by default. Which is also the only tab on the list view.
          ? _brainsListPages.Values.LastOrDefault()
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

  private bool IsAvailable => _brainsListPages.Count > 0;

  public void Add(BrainsListPage brainsListPage, Guid tabId, bool isCurrent)
  {
    _brainsListPages[tabId] = brainsListPage;

    if (isCurrent || tabId == _pendingCurrentTabId)
    {
      // During initialization, the PageContainer returns the last BrainsListPage
      // from the Blazor component tree. This sets Current directly.
      Current = brainsListPage;
      _pendingCurrentTabId = Guid.Empty;
    }
  }

  public void Remove(BrainsListPage brainsListPage)
  {
    // Matches by reference. An unknown page yields an empty key and removes nothing.
    var kvp = _brainsListPages.FirstOrDefault(kvp => kvp.Value == brainsListPage);

    if (kvp.Key != Guid.Empty)
    {
      // We stop tracking the removed BrainsListPage.
      _brainsListPages.Remove(kvp.Key);
    }

    if (_previousCurrent == brainsListPage)
    {
      // If this BrainsListPage was added before, then re-added by a Tab switch,
      // we're closing it now and _previousCurrent is dead.
      _previousCurrent = null;
    }

    // Falls back to the previous page, or else to any page that remains, read after the removal.
    if (brainsListPage == Current)
    {
      // We closed the current BrainsListPage needed to restore the previous one.
      Current = _previousCurrent ?? (IsAvailable ? _brainsListPages.Values.LastOrDefault() : null);
      // The setter recorded the removed page as previous; it is no longer tracked.
      _previousCurrent = null;
    }
  }

  public void SetCurrent(BrainsListPage brainsListPage)
  {
    Current = brainsListPage;
  }

  /// <summary>
  /// Allows the Razor component to request the correct BrainsListPage must become current
  /// when the native tab control initiates a switch (e.g. right-click tab options,
  /// close response, or initial Razor[0] switch). Caches the tabId as pending if the
  /// BrainsListPage hasn't registered yet (it may register after the tab count stabilizes).
  /// </summary>
  public void SetCurrentByTabId(Guid tabId)
  {
    if (tabId == Guid.Empty) return;

    if (_brainsListPages.TryGetValue(tabId, out var brainsListPage))
    {
      Current = brainsListPage;
      _pendingCurrentTabId = Guid.Empty;
      // A brains list shown again lists what changed meanwhile (e.g. a brain another device uploaded).
      if (brainsListPage.IsInitialized)
        _ = brainsListPage.RebuildBrainsListAsync();
    }
    else
    {
      // BrainsListPage not registered yet — it might register after the tab count stabilizes.
      // Cache the tabId so we can apply it when it finally registers.
      _pendingCurrentTabId = tabId;
    }
  }

  /// <summary>
  /// All BrainsListPages have completed initialization. We perform any pending actions
  /// that were deferred during initialization.
  /// </summary>
  public void InitializationComplete(BrainsListPage brainsListPage)
  {
    if (_pendingActions.Any())
    {
      foreach (var action in _pendingActions)
      {
        action.Invoke(brainsListPage);
      }

      _pendingActions.Clear();
    }
  }

  /// <summary>
  /// Runs at once when initialized, otherwise it is queued until InitializationComplete.
  /// </summary>
  public void PerformActionAfterInitialization(Action<BrainsListPage> action)
  {
    if (Current?.IsInitialized == true)
    {
      action.Invoke(Current);
    }
    else
    {
      _pendingActions.Add(action);
    }
  }
}
