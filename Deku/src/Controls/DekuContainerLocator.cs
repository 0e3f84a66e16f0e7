using Deku.Pages;
using Deku.Services;

namespace Deku.Controls;

public class DekuContainerLocator : IDekuContainerLocator
{
    private Dictionary<Guid, DekuContainer> _dekuContainers = new();

    private DekuContainer _previousCurrent;
    private DekuContainer _current;

    /// <summary>
    /// Gets the current window instance. Defaults to the last added.
    /// </summary>
    public DekuContainer Current
    {
        get
        {
            // An explicitly set container wins. With none registered, this returns null.
            return _current ?? (!IsAvailable ? null : _dekuContainers.Values.LastOrDefault());
        }
        private set
        {
            // Previous is recorded only on a real change, so setting the same container again
            // keeps the earlier fallback.
            if (_current != value)
            {
                _previousCurrent = _current;
                _current = value;
            }
        }
    }
    IDekuContainer IDekuContainerLocator.Current => Current;

    public bool IsAvailable => _dekuContainers.Count > 0;
    public IReadOnlyList<DekuContainer> AllContainers => _dekuContainers.Values.ToList().AsReadOnly();

    /// <summary>
    /// Register a new instance, sets it to current if requested or if its tab was marked as pending current.
    /// </summary>
    public void Add(DekuContainer dekuContainer, Guid tabId, bool isCurrent)
    {
        _dekuContainers[tabId] = dekuContainer;
        // A pending tab id from SetCurrentByTabId is honoured here once, then cleared.
        if (isCurrent || tabId == _pendingCurrentTabId)
        {
            Current = dekuContainer;
            _pendingCurrentTabId = Guid.Empty;
        }
    }

    public void Remove(DekuContainer dekuContainer)
    {
        // An unregistered container yields the default key Guid.Empty, so nothing is removed from
        // the dictionary.
        var key = _dekuContainers.FirstOrDefault(kvp => kvp.Value == dekuContainer).Key;
        if (key != Guid.Empty)
        {
            _dekuContainers.Remove(key);
        }
        // Cleared first so the fallback below cannot pick the container being removed.
        if (_previousCurrent == dekuContainer)
        {
            _previousCurrent = null;
        }
        if (dekuContainer == Current)
        {
            // Fallback order: previous current, then the last remaining container, then null.
            Current = _previousCurrent ?? (IsAvailable ? _dekuContainers.Values.LastOrDefault() : null);
            // The setter recorded the removed container as previous; it must not come back.
            _previousCurrent = null;
        }
    }

    public void SetCurrent(DekuContainer dekuContainer)
    {
        Current = dekuContainer;
    }

    void IDekuContainerLocator.SetCurrent(IDekuContainer container)
    {
        if (container is DekuContainer dekuContainer)
        {
            SetCurrent(dekuContainer);
        }
    }

    void IDekuContainerLocator.Remove(IDekuContainer container)
    {
        if (container is DekuContainer dekuContainer)
        {
            Remove(dekuContainer);
        }
    }

    private Guid _pendingCurrentTabId = Guid.Empty;

    public void SetCurrentByTabId(Guid tabId)
    {
        // An empty id is ignored and leaves any pending id in place.
        if (tabId == Guid.Empty)
            return;

        if (_dekuContainers.TryGetValue(tabId, out var container))
        {
            Current = container;
            _pendingCurrentTabId = Guid.Empty;
        }
        else
        {
            // Container may not be registered yet due to async loading; store it so Add() can set it current when available
            _pendingCurrentTabId = tabId;
        }
    }
}
