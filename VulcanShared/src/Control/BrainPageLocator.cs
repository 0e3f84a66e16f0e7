using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core;
using VulcanShared.Controls;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Control;

/// <summary>
/// Tracks the BrainPage of each tab by tab id, which page is current, and the actions deferred
/// until a page has initialized.
/// </summary>
public class BrainPageLocator
{
  private ConcurrentDictionary<Guid, BrainPage> _brainPages = new();
  private BrainPage _previousCurrent;
  private BrainPage _current;
  private List<Action<BrainPage>> _pendingActions = new();
  private Guid _pendingCurrentTabId = Guid.Empty;

  /// <summary>
  /// With no explicit current page, the last registered page is used. Values order in a
  /// ConcurrentDictionary is not insertion order, so "last" is only well defined with a single tab.
  /// </summary>
  public BrainPage Current
  {
    get
    {
      return _current ?? (IsAvailable 
          // Take the last tab by default. Which is also the only tab on the list view.
          ? _brainPages.Values.LastOrDefault() 
          : null);
    }
    private set
    {
      // Only a real change shifts the old value into _previousCurrent, so setting the same page
      // twice keeps the previous one intact.
      if (_current != value)
      {
        _previousCurrent = _current;
        _current = value;
      }
    }
  }
  
  public bool IsAvailable => _brainPages.Count > 0;

  /// <summary>
  /// Re-adding under an existing tab id replaces the page. A pending tab id from SetCurrentByTabId
  /// is honoured here and then cleared.
  /// </summary>
  public void Add(BrainPage brainPage, Guid tabId, bool isCurrent)
  {
    _brainPages[tabId] = brainPage;

    if (isCurrent || tabId == _pendingCurrentTabId)
    {
      // During initialization, the PageContainer returns the last BrainPage
      // from the Blazor component tree. This sets the Current directly.
      Current = brainPage;
      _pendingCurrentTabId = Guid.Empty;
    }
  }

  /// <summary>
  /// Removes by reference. If the page isn't tracked, the default pair has an empty key and nothing
  /// is removed.
  /// </summary>
  public void Remove(BrainPage brainPage)
  {
    var kvp = _brainPages.FirstOrDefault(kvp => kvp.Value == brainPage);

    if (kvp.Key != Guid.Empty)
    {
      // We stop tracking the removed BrainPage.
      _brainPages.TryRemove(kvp.Key, out _);
    }

    if (_previousCurrent == brainPage)
    {
      // If this BrainPage was added before, then re-added by a Tab switch,
      // we're closing it now and _previousCurrent dead.
      _previousCurrent = null;
    }

    // Current is read after the removal, so a fallback to the last page cannot pick the removed
    // one. A dead previous page was cleared just before.
    if (brainPage == Current)
    {
      // We closed the current BrainPage needed to restore the previous one.
      Current = _previousCurrent ?? (IsAvailable ? _brainPages.Values.LastOrDefault() : null);
      // The setter moved the closed page into _previousCurrent; it must not be restored later.
      _previousCurrent = null;
    }
  }

  public void SetCurrent(BrainPage brainPage)
  {
    Current = brainPage;
  }

  /// <summary>
  /// Allows the Razor component to request the correct BrainPage must become current
  /// when the native tab control initiates a switch (e.g. right-click tab options,
  /// close response, or initial switch). Caches the tabId as pending if the BrainPage
  /// hasn't registered yet (it may register after the tab count stabilizes).
  /// </summary>
  public void SetCurrentByTabId(Guid tabId)
  {
    if (tabId == Guid.Empty) return;

    if (_brainPages.TryGetValue(tabId, out var brainPage))
    {
      Current = brainPage;
      _pendingCurrentTabId = Guid.Empty;
    }
    else
    {
      // BrainPage not registered yet — it might register after the tab count stabilizes.
      // Cache the tabId so we can apply it when it finally registers.
      _pendingCurrentTabId = tabId;
    }
  }

  /// <summary>
  /// All BrainPages have completed initialization. We perform any pending actions
  /// that were deferred during initialization (e.g. ShowHome requests from external
  /// brain navigation or Start-up Page Behavior).
  /// </summary>
  public void InitializationComplete(BrainPage brainPage)
  {
    if (_pendingActions.Any())
    {
      foreach (var action in _pendingActions)
      {
        action.Invoke(brainPage);
      }

      _pendingActions.Clear();
    }
  }

  /// <summary>
  /// Runs at once when the current page is initialized, otherwise the action waits for
  /// InitializationComplete. With no page at all it waits too.
  /// </summary>
  public void PerformActionAfterInitialization(Action<BrainPage> action)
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

  public List<BrainPage> GetBrainPages()
  {
    return _brainPages.Values.ToList();
  }

  /// <summary>
  /// Gets the BrainPage for a specific tab ID.
  /// </summary>
  public BrainPage GetByTabId(Guid tabId)
  {
    return _brainPages.TryGetValue(tabId, out var bp) ? bp : null;
  }

  /// <summary>
  /// Checks if a brain is already open in any tab.
  /// </summary>
  public bool IsBrainOpen(Guid brainId)
  {
    return _brainPages.Values.Any(bp => bp.BrainContext?.BrainId == brainId);
  }

  /// <summary>
  /// Checks if a brain is currently the active tab.
  /// </summary>
  public bool IsBrainActiveTab(Guid brainId)
  {
    return _brainPages.Values.Any(bp => bp.BrainContext?.BrainId == brainId && bp.IsActiveTab);
  }

  /// <summary>
  /// Saves notes for a specific tab's BrainPage (NoteEditControl + TextEditorControl).
  /// Fire-and-forget friendly - caller decides whether to await.
  /// </summary>
  public async Task SaveTabNotesAsync(Guid tabId)
  {
    if (_brainPages.TryGetValue(tabId, out var brainPage))
    {
      await (brainPage.NoteEditControl?.SaveIfDirtyAsync() ?? Task.CompletedTask);
      await brainPage.SaveTextEditorIfDirtyAsync();
    }
  }

  /// <summary>
  /// Saves notes across all open BrainPage instances (NoteEditControl + TextEditorControl).
  /// Fire-and-forget friendly - caller decides whether to await.
  /// </summary>
  public async Task SaveAllNotesAsync()
  {
    var tasks = new List<Task>();
    foreach (var brainPage in _brainPages.Values)
    {
      if (brainPage.NoteEditControl != null)
      {
        tasks.Add(brainPage.NoteEditControl.SaveIfDirtyAsync());
      }
      tasks.Add(brainPage.SaveTextEditorIfDirtyAsync());
    }
    if (tasks.Count > 0)
    {
      await Task.WhenAll(tasks);
    }
  }
}
