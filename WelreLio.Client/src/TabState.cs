using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client
{
    /// <summary>
    /// Represents the state for a single tab in the Web UI.
    /// Each tab gets its own TabState instance.
    /// Can proxy to a per-request instance for thread safety during parallel Blazor rendering.
    /// </summary>
    public class TabState
    {
        /// <summary>
        /// Proxy to per-request TabState for thread-safe access during parallel Blazor component rendering.
        /// When set, all property getters/setters forward to the proxy.
        /// </summary>
        private TabState _proxyTabState;
        /// <summary>
        /// Component state is kept as JSON text per key, so GetState always returns a fresh
        /// deserialized object and callers never share an instance with the store. Only this
        /// instance's dictionary is used; PopulateFrom leaves it alone.
        /// </summary>
        private readonly Dictionary<string, string> _serializedState = new();
        /// <summary>
        /// Guards only _serializedState. The plain properties and the proxy field are read and
        /// written without this lock.
        /// </summary>
        private readonly object _lock = new object();
        
        /// <summary>
        /// Set proxy for per-request TabState (for thread-safe parallel rendering)
        /// </summary>
        public void SetProxyTabState(TabState proxy) => _proxyTabState = proxy;

        public Guid TabId
        {
            // Guid is a value type, so the proxy's Guid? result is never null and the local _tabId
            // is never read while a proxy is set.
            get => _proxyTabState?.TabId ?? _tabId;
            // Writes the proxy's backing field directly because the proxy's own setter is private
            // to that instance's property chain. The value is not forwarded further if the proxy
            // itself has a proxy.
            private set { if (_proxyTabState != null) _proxyTabState._tabId = value; else _tabId = value; }
        }
        private Guid _tabId;

        public string ThoughtName
        {
            // With a proxy set, a null name on the proxy falls back to this instance's
            // _thoughtName instead of returning null.
            get => _proxyTabState?.ThoughtName ?? _thoughtName;
            set { if (_proxyTabState != null) _proxyTabState.ThoughtName = value; else _thoughtName = value; }
        }
        private string _thoughtName;

        /// <summary>
        /// Tab-specific BrainSettings overrides (serializable)
        /// </summary>
        public List<BrainSetting> TabBrainSettingsOverrides
        {
            // A null list on the proxy falls back to this instance's list, so the getter can
            // return state from either instance.
            get => _proxyTabState?.TabBrainSettingsOverrides ?? _tabBrainSettingsOverrides;
            set { if (_proxyTabState != null) _proxyTabState.TabBrainSettingsOverrides = value; else _tabBrainSettingsOverrides = value; }
        }
        private List<BrainSetting> _tabBrainSettingsOverrides = new();

        /// <summary>
        /// The ID of the currently active (focused) thought in this tab (save state)
        /// </summary>
        public Guid ActiveThoughtId
        {
            // Once a proxy is set, reads and writes both go to the proxy, including Guid.Empty,
            // and this instance's field stays as it was.
            get => _proxyTabState?.ActiveThoughtId ?? _activeThoughtId;
            set { if (_proxyTabState != null) _proxyTabState.ActiveThoughtId = value; else _activeThoughtId = value; }
        }
        private Guid _activeThoughtId;

        /// <summary>
        /// Helper method to get focused id.
        /// Technically it is the browser/UI focused thought, don't use for anything else unless you want to be wrong
        /// </summary>
        public Guid FocusedId
        {
            get => _proxyTabState?.FocusedId ?? _focusedId;
            set { if (_proxyTabState != null) _proxyTabState.FocusedId = value; else _focusedId = value; }
        }
        private Guid _focusedId;

        /// <summary>
        /// Whether this tab is the currently active/visible tab.
        /// Uses a function delegate so the closure captures the caller identity (not the locking instance).
        /// This is critical: TabState instances are shared per tabKey across all circuits,
        /// so push notifications during LoadThoughtRendered must use the calling circuit's
        /// active tab state, not the shared instance's.
        /// </summary>
        public bool IsActiveTab => _proxyTabState?.IsActiveTab ?? _isActiveTabFunc();
        /// <summary>
        /// Defaults to false until SetIsActiveTabFunc is called. Through a proxy the result always
        /// comes from the proxy's function, never this one.
        /// </summary>
        private Func<bool> _isActiveTabFunc = () => false;
        
        /// <summary>
        /// Set the function that determines if this tab is active.
        /// Closures capture the caller identity (CurrentTabKey) rather than the locking instance (UserState).
        /// </summary>
        public void SetIsActiveTabFunc(Func<bool> isActiveTabFunc) => _isActiveTabFunc = isActiveTabFunc;

        /// <summary>
        /// Whether to include forgotten thoughts in search/display
        /// </summary>
        public bool IncludeForgottenThoughts
        {
            get => _proxyTabState?.IncludeForgottenThoughts ?? _includeForgottenThoughts;
            set { if (_proxyTabState != null) _proxyTabState.IncludeForgottenThoughts = value; else _includeForgottenThoughts = value; }
        }
        /// <summary>
        /// The three flags below are value types, so with a proxy set they always reflect the
        /// proxy's values.
        /// </summary>
        private bool _includeForgottenThoughts = false;

        /// <summary>
        /// Whether to hide private thoughts (ACType == 1)
        /// </summary>
        public bool ShouldHidePrivateThoughts
        {
            get => _proxyTabState?.ShouldHidePrivateThoughts ?? _shouldHidePrivateThoughts;
            set { if (_proxyTabState != null) _proxyTabState.ShouldHidePrivateThoughts = value; else _shouldHidePrivateThoughts = value; }
        }
        private bool _shouldHidePrivateThoughts = false;

        /// <summary>
        /// Whether to skip automatic brain indexing when thoughts are loaded into this tab.
        /// When false (default), brain will automatically re-index when it detects unindexed thoughts.
        /// Set to true after a manual Reindex() call to prevent re-indexing during navigation.
        /// </summary>
        public bool SkipBrainAutoIndexingOnLoad
        {
            get => _proxyTabState?.SkipBrainAutoIndexingOnLoad ?? _skipBrainAutoIndexingOnLoad;
            set { if (_proxyTabState != null) _proxyTabState.SkipBrainAutoIndexingOnLoad = value; else _skipBrainAutoIndexingOnLoad = value; }
        }
        private bool _skipBrainAutoIndexingOnLoad = false;

        /// <summary>
        /// Currently selected thoughts in this tab (save state)
        /// </summary>
        public List<Guid> SelectedThoughtIds
        {
            // Returns the live list rather than a copy, so callers who add to it change the stored
            // selection.
            get => _proxyTabState?.SelectedThoughtIds ?? _selectedThoughtIds;
            set { if (_proxyTabState != null) _proxyTabState.SelectedThoughtIds = value; else _selectedThoughtIds = value; }
        }
        private List<Guid> _selectedThoughtIds = new();

        /// <summary>
        /// The slot ID of the expanded panel (null = no expanded panel, -1 = tab root is direct child)
        /// Used to highlight the parent panel when focusing on a child
        /// </summary>
        public int? ExpandedThoughtsSlotId
        {
            // Null means no expanded panel and -1 means the tab root is the direct child. With a
            // proxy set, the proxy's value is returned, null included.
            get => _proxyTabState != null ? _proxyTabState.ExpandedThoughtsSlotId : _expandedThoughtsSlotId;
            set { if (_proxyTabState != null) _proxyTabState.ExpandedThoughtsSlotId = value; else _expandedThoughtsSlotId = value; }
        }
        private int? _expandedThoughtsSlotId;

        /// <summary>
        /// Thoughts that should be pre-expanded when loading this tab (transient navigation state, NOT persisted).
        /// When navigating from a map item, this holds the path from root to the target thought.
        /// Used by ThoughtViewer.OnParametersSetAsync to auto-expand the correct panel chain.
        /// </summary>
        public HashSet<Guid> InitialExpandedThoughts
        {
            // Never initialized here, so it stays null until something assigns it. PopulateFrom
            // does not copy it.
            get => _proxyTabState?.InitialExpandedThoughts ?? _initialExpandedThoughts;
            set { if (_proxyTabState != null) _proxyTabState.InitialExpandedThoughts = value; else _initialExpandedThoughts = value; }
        }
        private HashSet<Guid> _initialExpandedThoughts;

        // Per-tab cached settings; null = refresh from shared. Survives across pipelines/RenderParams/circuits as long as tab is alive.
        public BrainSettings CachedBrainSettings
        {
            // A null value means the settings must be rebuilt from the shared ones. With a proxy
            // set, the proxy's cache is returned, null included.
            get => _proxyTabState != null ? _proxyTabState.CachedBrainSettings : _cachedBrainSettings;
            set { if (_proxyTabState != null) _proxyTabState.CachedBrainSettings = value; else _cachedBrainSettings = value; }
        }
        private BrainSettings _cachedBrainSettings;
        
        /// <summary>
        /// Raised when the tab is being evicted from storage (e.g., tab closed).
        /// Used to dispose resources like panel iterators.
        /// </summary>
        private EventHandler _onTabEvicting;
        /// <summary>
        /// Handlers added while a proxy is set go onto the proxy's event. Removing them after the
        /// proxy is cleared or changed will not find them.
        /// </summary>
        public event EventHandler OnTabEvicting
        {
            // A handler added here while no proxy is set is never raised by NotifyEvicting after a
            // proxy is attached, because that call is forwarded to the proxy.
            add { if (_proxyTabState != null) _proxyTabState.OnTabEvicting += value; else _onTabEvicting += value; }
            remove { if (_proxyTabState != null) _proxyTabState.OnTabEvicting -= value; else _onTabEvicting -= value; }
        }

        private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.TabState");

        public TabState()
        {
        }

        /// <summary>
        /// Passing a null override list keeps the empty default list, so TabBrainSettingsOverrides
        /// never starts out null.
        /// </summary>
        public TabState(Guid tabId, Guid activeThoughtId = default, List<BrainSetting> tabBrainSettingsOverrides = null)
        {
            _tabId = tabId;
            _activeThoughtId = activeThoughtId;
            if (tabBrainSettingsOverrides != null)
                _tabBrainSettingsOverrides = tabBrainSettingsOverrides;
        }
        
        /// <summary>
        /// Notify that the tab is being evicted (called by VulcanUIStateContainer).
        /// This allows resources like panel iterators to be disposed when the tab closes.
        /// </summary>
        public void NotifyEvicting()
        {
            if (_proxyTabState != null)
            {
                _proxyTabState.NotifyEvicting();
            }
            else
            {
                // The sender is this instance even if handlers were added through another TabState
                // that forwards to it.
                _onTabEvicting?.Invoke(this, EventArgs.Empty);
            }
        }

    /// <summary>
    /// Populate a secondary TabState with data from this TabState (for thread-safe per-request isolation)
    /// </summary>
    public void PopulateFrom(TabState source)
    {
        // Writes the backing fields directly, so the copy lands on this instance even if it has a
        // proxy set. The getters on source follow source's own proxy.
        if (source == null) return;
        
        _tabId = source.TabId;
        _activeThoughtId = source.ActiveThoughtId;
        _thoughtName = source.ThoughtName;
        // The lists are copied so the per-request instance can change them without touching the
        // source. The BrainSetting items themselves are shared.
        _tabBrainSettingsOverrides = new List<BrainSetting>(source.TabBrainSettingsOverrides);
        _includeForgottenThoughts = source.IncludeForgottenThoughts;
        _shouldHidePrivateThoughts = source.ShouldHidePrivateThoughts;
        _skipBrainAutoIndexingOnLoad = source.SkipBrainAutoIndexingOnLoad;
        _selectedThoughtIds = new List<Guid>(source.SelectedThoughtIds);
        _expandedThoughtsSlotId = source.ExpandedThoughtsSlotId;
        // Don't copy state dictionary - each TabState has its own state storage
    }

        /// <summary>
        /// Copies only the view filters, the selection and the expanded slot, so the target keeps
        /// its own tab id, active thought, name and overrides.
        /// </summary>
        public void CopyTransferableStateFrom(TabState source)
        {
            if (source == null) return;

            _includeForgottenThoughts   = source.IncludeForgottenThoughts;
            _shouldHidePrivateThoughts  = source.ShouldHidePrivateThoughts;
            _selectedThoughtIds         = new List<Guid>(source.SelectedThoughtIds);
            // The slot is copied first and then cleared on the source, so the expanded panel moves
            // to this tab instead of appearing in both.
            _expandedThoughtsSlotId     = source.ExpandedThoughtsSlotId;

            // enhenace how a tab is opened with stsate, eg ctrl+click might only snoop on the panel so selecting the child should only open 1 panel instead!
            source.ExpandedThoughtsSlotId = null;
        }

        /// <summary>
        /// Save state for a component. State is serialized to JSON for stateless serialization support.
        /// </summary>
        /// <typeparam name="T">The type of state object to store</typeparam>
        /// <param name="componentKey">Unique key to identify the state (e.g., "searchBox", "advSearchWindow")</param>
        /// <param name="state">The state object to save</param>
        public void SetState<T>(string componentKey, T state) where T : class
        {
            // The proxy check comes before validation, so invalid keys are rejected by whichever
            // instance finally handles the call.
            if (_proxyTabState != null)
            {
                _proxyTabState.SetState(componentKey, state);
                return;
            }

            // Invalid keys and null states are logged and ignored rather than thrown, so a bad
            // call leaves existing state unchanged.
            if (string.IsNullOrWhiteSpace(componentKey))
            {
                logger.Error(LogMessage.Create($"Cannot save state with null or empty componentKey"));
                return;
            }

            if (state == null)
            {
                logger.Error(LogMessage.Create($"Cannot save null state for component {componentKey}"));
                return;
            }

            lock (_lock)
            {
                try
                {
                    // Serialize state to JSON with type information preserved
                    var jsonString = JsonSerializer.Serialize(state);
                    // Replaces any earlier JSON for this key, including JSON built up through
                    // SetProperty.
                    _serializedState[componentKey] = jsonString;
                    
                    logger.Debug(LogMessage.Create($"Saved state for {componentKey} in tab {this.TabId}"));
                }
                catch (Exception ex)
                {
                    // If serialization fails, the previous value for the key is kept because the
                    // assignment never runs.
                    logger.Error(LogMessage.Create($"Failed to serialize state for {componentKey}: {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Retrieve state for a component.
        /// </summary>
        /// <typeparam name="T">The expected type of the state object</typeparam>
        /// <param name="componentKey">Unique key that identifies the state</param>
        /// <returns>The state object if found, otherwise null</returns>
        public T? GetState<T>(string componentKey) where T : class
        {
            if (_proxyTabState != null)
            {
                return _proxyTabState.GetState<T>(componentKey);
            }

            if (string.IsNullOrWhiteSpace(componentKey))
            {
                logger.Error(LogMessage.Create($"Cannot get state with null or empty componentKey"));
                return null;
            }

            lock (_lock)
            {
                // A missing key returns null with no log, which is the expected result on first
                // load.
                if (!_serializedState.TryGetValue(componentKey, out var jsonString))
                {
                    // No state stored - this is normal for first load
                    return null;
                }

                try
                {
                    // Deserialize JSON back into the expected type
                    var state = JsonSerializer.Deserialize<T>(jsonString);
                    if (state == null)
                    {
                        // Stored JSON of "null" counts as a found entry, but it still returns
                        // null, so HasState can be true while GetState returns null.
                        logger.Warn(LogMessage.Create($"Deserialized null state for {componentKey} in tab {this.TabId}"));
                    }
                    return state;
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Failed to deserialize state for {componentKey}: {ex.Message}"));
                    return null;
                }
            }
        }

        /// <summary>
        /// Check if state exists for a given component.
        /// </summary>
        /// <param name="componentKey">Unique key to check</param>
        /// <returns>True if state exists, false otherwise</returns>
        public bool HasState(string componentKey)
        {
            if (_proxyTabState != null)
            {
                return _proxyTabState.HasState(componentKey);
            }

            if (string.IsNullOrWhiteSpace(componentKey))
            {
                return false;
            }

            lock (_lock)
            {
                return _serializedState.ContainsKey(componentKey);
            }
        }

        /// <summary>
        /// Clear all stored state for this tab.
        /// </summary>
        public void Clear()
        {
            if (_proxyTabState != null)
            {
                _proxyTabState.Clear();
                return;
            }

            lock (_lock)
            {
                var count = _serializedState.Count;
                _serializedState.Clear();
                logger.Debug(LogMessage.Create($"Cleared {count} state entries for tab {this.TabId}"));
            }
        }

        /// <summary>
        /// Clear specific state by component key.
        /// </summary>
        /// <param name="componentKey">Unique key identifying the state to remove</param>
        /// <returns>True if state was found and removed, false otherwise</returns>
        public bool ClearState(string componentKey)
        {
            if (_proxyTabState != null)
            {
                return _proxyTabState.ClearState(componentKey);
            }

            if (string.IsNullOrWhiteSpace(componentKey))
            {
                return false;
            }

            lock (_lock)
            {
                var removed = _serializedState.Remove(componentKey);
                if (removed)
                {
                    logger.Debug(LogMessage.Create($"Cleared state for {componentKey} in tab {this.TabId}"));
                }
                return removed;
            }
        }

        /// <summary>
        /// Get count of stored state entries (useful for debugging/monitoring).
        /// </summary>
        public int StateCount
        {
            get
            {
                if (_proxyTabState != null)
                {
                    return _proxyTabState.StateCount;
                }

                lock (_lock)
                {
                    return _serializedState.Count;
                }
            }
        }

        /// <summary>
        /// Get a list of all stored component keys (useful for debugging).
        /// </summary>
        public IReadOnlyList<string> GetStoredComponentKeys()
        {
            if (_proxyTabState != null)
            {
                return _proxyTabState.GetStoredComponentKeys();
            }

            lock (_lock)
            {
                // Returns a copy of the keys taken under the lock, so callers can enumerate it
                // while other threads change the store.
                return _serializedState.Keys.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Set a property within a component's state (non-destructive).
        /// Preserves all other properties in the state object.
        /// </summary>
        /// <typeparam name="T">The type of the property value</typeparam>
        /// <param name="componentKey">Unique key identifying the component state</param>
        /// <param name="propertyName">Name of the property to set</param>
        /// <param name="value">Value to set for the property</param>
        public void SetProperty<T>(string componentKey, string propertyName, T value)
        {
            if (_proxyTabState != null)
            {
                _proxyTabState.SetProperty(componentKey, propertyName, value);
                return;
            }

            if (string.IsNullOrWhiteSpace(componentKey))
            {
                logger.Error(LogMessage.Create($"Cannot set property with null or empty componentKey"));
                return;
            }

            if (string.IsNullOrWhiteSpace(propertyName))
            {
                logger.Error(LogMessage.Create($"Cannot set property with null or empty propertyName"));
                return;
            }

            lock (_lock)
            {
                try
                {
                    // Get existing JSON or create new object
                    JsonObject stateObj;
                    if (_serializedState.TryGetValue(componentKey, out var jsonString))
                    {
                        // Stored JSON that parses to null becomes an empty object. If it parses to
                        // an array or other non-object, AsObject throws, and the catch leaves the
                        // entry unchanged.
                        stateObj = JsonNode.Parse(jsonString)?.AsObject() ?? new JsonObject();
                    }
                    else
                    {
                        stateObj = new JsonObject();
                    }
                    
                    // Update the property
                    stateObj[propertyName] = JsonSerializer.SerializeToNode(value);
                    
                    // Save back
                    _serializedState[componentKey] = stateObj.ToJsonString();
                    
                    logger.Debug(LogMessage.Create($"Set property {propertyName} for {componentKey} in tab {this.TabId}"));
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Failed to set property {propertyName} for {componentKey}: {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Get a property value from a component's state.
        /// </summary>
        /// <typeparam name="T">The type of the property value</typeparam>
        /// <param name="componentKey">Unique key identifying the component state</param>
        /// <param name="propertyName">Name of the property to get</param>
        /// <param name="defaultValue">Value to return if state or property doesn't exist</param>
        /// <returns>The property value if found, otherwise defaultValue</returns>
        public T? GetProperty<T>(string componentKey, string propertyName, T? defaultValue = default)
        {
            if (_proxyTabState != null)
            {
                return _proxyTabState.GetProperty(componentKey, propertyName, defaultValue);
            }

            if (string.IsNullOrWhiteSpace(componentKey) || string.IsNullOrWhiteSpace(propertyName))
            {
                return defaultValue;
            }

            lock (_lock)
            {
                if (!_serializedState.TryGetValue(componentKey, out var jsonString))
                {
                    return defaultValue;
                }

                try
                {
                    var stateObj = JsonNode.Parse(jsonString)?.AsObject();
                    // A missing property and a property set to JSON null both give defaultValue.
                    if (stateObj == null || !stateObj.ContainsKey(propertyName))
                    {
                        return defaultValue;
                    }
                    
                    var propertyNode = stateObj[propertyName];
                    if (propertyNode == null)
                    {
                        return defaultValue;
                    }

      // When T is a value type, a JSON value of the wrong type throws and the catch returns
      // defaultValue.
      var value = JsonSerializer.Deserialize<T>(propertyNode);
      // For reference types, a null result falls back to defaultValue. A default value type such
      // as 0 or false is returned as it is.
      return value ?? defaultValue;
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Failed to get property {propertyName} for {componentKey}: {ex.Message}"));
                    return defaultValue;
                }
            }
        }

        /// <summary>
        /// Invalidates the cached shared BrainSettings for this tab.
        /// Called after BrainSettingsOverridesEditorPanel applies tab-specific setting overrides,
        /// so the next BuildBrainTabState creates a fresh shared clone that incorporates the updated rebuilt library.
        /// </summary>
        public void InvalidateBrainSettingsCache()
        {
            if (_proxyTabState != null)
            {
                _proxyTabState.InvalidateBrainSettingsCache();
                return;
            }
            // Only clears the field. The next reader sees null and rebuilds from the shared
            // settings.
            _cachedBrainSettings = null;
            logger.Debug(LogMessage.Create($"Invalidated brain settings cache for tab {this.TabId}"));
        }
    }
}
