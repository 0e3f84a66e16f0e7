using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.JSInterop;
using WelreLio.Sys;
using WelreLio.Sys.Logging;

namespace Venus.CommandManager;

/// <summary>
/// Per-session hub that tracks Shift and Alt state from the browser and tells registered components
/// when a command's status may have changed. The set of modifier-sensitive commands is shared by
/// all instances.
/// </summary>
public class CommandStatusHub : IKeyboardShortcutHandler, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Venus.CommandManager.CommandStatusHub");
    /// <summary>
    /// Static and filled once per process. Until discovery finishes it is empty, so modifier
    /// changes notify nothing during that window.
    /// </summary>
    private static HashSet<string>? _commandsToNotifyOnModifier;
    private readonly           VenusSession      _venusSession;
    private readonly           VenusJS           _venusJS;
    private readonly ConcurrentDictionary<string, ConcurrentSet<ICommandStatusComponent>> _components = new(); // commandId to components that listens to command state
    private DotNetObjectReference<CommandStatusHub>?     _dotNetRef;
    private bool _isDisposed;
    public EventHandler<List<string>?>? AsyncCacheStateReset { get; set; }
    public bool        ShowAlternateCommands { get; private set; }
    public bool        WasToggledByTap       { get; private set; }
    public bool        IsShiftPressed        { get; private set; }
    public bool        IsAltPressed          { get; private set; }

    public CommandStatusHub(VenusSession venusSession, VenusJS venusJS)
    {
        _venusSession = venusSession;
        _venusJS      = venusJS;
        
        // Initialize command registry on first instance
        if (_commandsToNotifyOnModifier == null)
        {
            // An empty set is assigned first so the null-forgiving read in
            // NotifyModifierKeyChanged holds even before the background scan completes.
            _commandsToNotifyOnModifier = [];
            Task.Run(() =>
            {
                // The whole set is replaced rather than mutated, so a loop already reading the old
                // set never sees it change.
                _commandsToNotifyOnModifier = DiscoverCommandsRequiringModifierUpdate();
            });
        }
        
        // Start modifier key tracking after the next render
        _venusJS.QueueActionOnNextRender(async () =>
        {
            await InitializeModifierKeyTracking();
        });
    }

    private async Task InitializeModifierKeyTracking()
    {
        try
        {
            // Check if disposed before continuing
            if (_isDisposed) return;
            
            _dotNetRef = DotNetObjectReference.Create(this);
            await _venusJS.KeyboardJSInvokeVoidAsync("addSubscriber", _dotNetRef);

            // Get combined modifier states in one call instead of two
            var modifierStates = await _venusJS.KeyboardJSInvokeAsync<ModifierKeyState>("getAllModifierStates", _dotNetRef);
            // Syncs the initial state, because a modifier may already be held before any change
            // event arrives.
            UpdateModifierKeyStateInternal(modifierStates.IsOnlyShiftPressed, modifierStates.IsOnlyAltPressed);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to initialize modifier key tracking: {ex.Message}", []));
        }
    }

    /// <summary>
    /// These JS-invokable handlers are deliberate no-ops. The hub subscribes only for modifier
    /// updates.
    /// </summary>
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public Task HandleKeyboardShortcutAsync(string keyCombo, bool isEditableElement)
    {
        // Shortcuts are not handled here
        return Task.CompletedTask;
    }

    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public Task HandleKeyboardShortcutAsyncWithRepeat(string keyCombo, bool isEditableElement, bool isRepeat)
    {
        // Delegate to base implementation - repeat behavior will be handled by individual handlers
        return HandleKeyboardShortcutAsync(keyCombo, isEditableElement);
    }
    
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public Task HandleKeyboardSingleKeyPressAsync(string key)
    {
        // Single key presses are not handled here
        return Task.CompletedTask;
    }
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public void UpdateModifierKeyState(bool isOnlyShiftPressed, bool isOnlyAltPressed, bool isOnlyCtrlPressed, bool isOnlyCmdPressed)
    {
        // Only shift and alt pressed for now, ignore ctrl and cmd.
        UpdateModifierKeyStateInternal(isOnlyShiftPressed, isOnlyAltPressed);
    }

    public void ToggleAlternateCommands()
    {
        ShowAlternateCommands = !ShowAlternateCommands;
        // Set only when the tap turns alternates on, so a second tap clears both flags.
        WasToggledByTap       = ShowAlternateCommands;
   
        NotifyModifierKeyChanged();
    }

    public void ResetTapToggle()
    {
        // Only undoes a state set by a tap. A state driven by a held key is left alone.
        if (WasToggledByTap)
        {
            WasToggledByTap       = false;
            ShowAlternateCommands = false;
            NotifyModifierKeyChanged();
        }
    }

    public void UpdateModifierKeyStateInternal(bool isOnlyShiftPressed, bool isOnlyAltPressed)
    {
        IsShiftPressed        = isOnlyShiftPressed;
        IsAltPressed          = isOnlyAltPressed;
        // A physical modifier report always cancels a tap toggle. With no key held, newState is
        // false, so alternate commands turn off.
        WasToggledByTap       = false;

        // On macOS and iOS only Alt switches commands, elsewhere only Shift. For example, holding
        // only Alt on Windows gives newState false.
        bool useAltOnly     = _venusSession.IsMacOsUser || _venusSession.IsIosUser;
        bool newState       = (!useAltOnly && isOnlyShiftPressed) || (useAltOnly && isOnlyAltPressed);

        // Notify only on a real change, so repeated reports of the same state cost nothing.
        if (ShowAlternateCommands != newState)
        {
            ShowAlternateCommands = newState;
            NotifyModifierKeyChanged();
        }
    }

    public void RegisterComponent(string commandId, ICommandStatusComponent component)
    {
        if (component == null)
            throw new ArgumentNullException(nameof(component));
            
        // If there is no registered component for this command, create a new list and add the component
        var components = _components.GetOrAdd(commandId, _ => new ());

        // Only add if the component isn't already registered for this command
        components.TryAdd(component);
    }

    public bool IsComponentRegistered(string commandId, ICommandStatusComponent component)
    {
        if (component == null)
            throw new ArgumentNullException(nameof(component));

        // First try to get the components for this command
        if (_components.TryGetValue(commandId, out var components))
        {
            // If found, check if the component is registered
            return components.Contains(component);
        }

        // If no components registered for this command, return false
        return false;
    }

    public void UnregisterComponent(ICommandStatusComponent component)
    {
        if (component == null)
            throw new ArgumentNullException(nameof(component));

        // Keys is a snapshot. TryGetValue guards against an entry removed meanwhile. Emptied
        // entries are dropped so ContainsKey in NotifyModifierKeyChanged stays accurate.
        foreach (var commandId in _components.Keys)
        {
            if (_components.TryGetValue(commandId, out var components) && 
                components.TryRemove(component) && components.Count == 0)
            {
                _components.TryRemove(commandId, out _);
            }
        }
    }


    public void NotifyStatusChanged(string commandId)
    {
        if (_components.TryGetValue(commandId, out var components))
        {
            // Iterates a copy so a callback can register or unregister components without
            // disturbing the loop.
            foreach (var component in new HashSet<ICommandStatusComponent>(components))
                component.CommandStatusChanged();
        }
    }

    private static HashSet<string> DiscoverCommandsRequiringModifierUpdate()
    {
        var commandIds     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Use explicit assembly names instead of pattern matching
        string[] targetAssemblyNames =
        [
            "VulcanShared", // Contains base shared commands
            "Venus", // Navigation, clipboard, etc.
            "Deku"  // Experimental commands
        ];

        // Load assemblies from the current AppDomain that match our target names
        var relevantAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(asm => targetAssemblyNames.Contains(asm.GetName().Name))
            .ToList();
            
        // With no target assembly loaded the set stays empty, so modifier changes never reach any
        // component.
        if (!relevantAssemblies.Any())
        {
            logger.Warn(LogMessage.Create($"Could not find any target assemblies ({string.Join(", ", targetAssemblyNames)}) for command discovery"));
            return commandIds;
        }

        foreach (var assembly in relevantAssemblies)
        {
            Type[] types;
            // If any type fails to load, the whole assembly is skipped rather than partly scanned.
            try { types = assembly.GetTypes(); }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to get types from {assembly.GetName().Name}: {ex.Message}"));
                continue;
            }

            // Only concrete CommandBase types with the attribute declared directly count, because
            // inherited attributes are not considered.
            foreach (var type in types.Where(t => !t.IsAbstract && typeof(CommandBase).IsAssignableFrom(t) && t.IsDefined(typeof(ModifierUpdateAttribute), false)).ToList())
            {
                // The runtime ensures a type's static constructor inits before any static or instance member is accessed.
                try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle); }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Failed to run static constructor for {type.Name}: {ex.Message}"));
                    continue;
                }
                
                if (CommandBase.Ids.ContainsKey(type))
                {
                    // We need to be sure to process after static constructor is run.
                    var commandId = CommandBase.Ids[type]; 
                    commandIds.Add(commandId);
                }
            }
        }

        return commandIds;
    }

    public void NotifyModifierKeyChanged()
    {
        // Use cached list of commands that need modifier updates
        var affectedCommandIds = new List<string>();
        
        // Only commands with at least one registered component are considered.
        foreach (var commandId in _commandsToNotifyOnModifier!)
        {
            if (_components.ContainsKey(commandId))
            {
                affectedCommandIds.Add(commandId);
            }
        }
        
        // Skip if no components need updates
        if (affectedCommandIds.Count == 0)
            return;
            
        // Caches are reset before components are notified so that they read fresh state when they
        // refresh.
        ResetAsyncStateCaches(affectedCommandIds);
        
        foreach (var commandId in affectedCommandIds)
        {
            NotifyStatusChanged(commandId);
        }
    }
    public void ResetAsyncStateCaches(List<string>? affectedCommandIds = null)
    {
        AsyncCacheStateReset?.Invoke(this, affectedCommandIds);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;

        if (disposing)
        {
            try
            {
                // Properly unregister from JavaScript before disposing the reference
                if (_dotNetRef != null)
                {
                    // First remove from JavaScript side
                    _ = _venusJS.KeyboardJSInvokeVoidAsync("removeSubscriber", _dotNetRef) 
                        .EnableExceptionLogging("CommandStatusHub.Dispose");
                        
                    // Then dispose the reference
                    _dotNetRef.Dispose();
                    _dotNetRef = null;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error during CommandStatusHub disposal: {ex.Message}"));
            }
        }

        // Set even when disposing is false. A queued InitializeModifierKeyTracking that runs later
        // then returns before subscribing.
        _isDisposed = true;
    }
}
