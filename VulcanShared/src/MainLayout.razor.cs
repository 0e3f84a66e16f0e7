using System;
using System.Collections.Generic;
using Venus;
using Venus.Model;
using Venus.Services;
using Venus.Helpers;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Commands;
using VulcanShared.Helpers;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Plugin.StoreReview;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Cloud.Core;
using VulcanShared.Commands.Notes;

namespace VulcanShared;

public class MainLayout : LayoutComponentBase, IKeyboardShortcutHandler, IDisposable {
    // ==================== PRIVATE FIELDS ====================
    
    private static readonly ILogger logger = LogManager.GetLogger("Vulcan.Shared.MainLayout");
    private DotNetObjectReference<MainLayout> _objRef;
    private IPageContext _pageContext;
    
    // ==================== INJECTED SERVICES ====================
    [Inject]
    AiChatStateService AiChatStateService { get; set; }

    
    [Inject]
    FocusManager FocusManager { get; set; }

    
    [Inject]
    VulcanCommandManager VulcanCommandManager { get; set; }
    
    [Inject]
    VulcanShared.Services.IDekuBridge DekuBridge { get; set; }
    [Inject]
    BrainPageLocator BrainPageLocator { get; set; }
    [Inject]
    BrainsListPageLocator BrainsListPageLocator { get; set; }
    [Inject]    
    VulcanInteractionManager InteractionManager { get; set; }
    [Inject]    
    IUserSessionCache UserSessionCache { get; set; }
    [Inject]
    VulcanClientInfo ClientInfo { get; set; }
    [Inject]
    NavigationManager NavigationManager { get; set; }
    [Inject]
    VulcanJS VulcanJS { get; set; }
    [Inject]
    VenusJS VenusJS { get; set; }
    [Inject]
    IJSRuntime JS { get; set; }
    private Venus.Model.FocusedArea CurrentFocusedArea => FocusManager.FocusedArea;

    protected override async Task OnAfterRenderAsync(bool firstRender) {
        if (firstRender) {

            // Both subscriptions are made only on first render. Dispose removes them, so they are
            // never added twice for one instance.
            NavigationManager.LocationChanged += LocationChangedHandler;

            // Subscribe to keyboard shortcut changes
            ClientInfo.KeyboardShortcutsChanged += KeyboardShortcutsChangedHandler;

            // Inject Global Drop Prevention IMMEDIATELY on first render
            // This prevents browser text selection when drop zones mount slightly late
            await JS.InvokeVoidAsync("startGlobalDropPrevention");

            await VenusJS.KeyboardJSInvokeVoidAsync("init");


            // Create a .NET reference to this component that the KeyboardJS library can use to call back into .NET
            _objRef = DotNetObjectReference.Create(this);
            // The subscriber is registered only after init, so KeyboardJS exists before it
            // receives the .NET callback reference.
            await VenusJS.KeyboardJSInvokeVoidAsync("addSubscriber", [_objRef]);

            // Initialize the list of keyboard shortcuts that should have preventDefault applied
            await UpdatePreventDefaultShortcutsAsync();
            
            // Apply safe area inset if running on device (will be 0 on web/desktop)
            double safeAreaBottom = DekuBridge.SafeAreaBottomInset;
            if (safeAreaBottom > 0) {
                // A zero or negative inset leaves the CSS variable unset, so styles fall back to
                // their own default.
                await JS.InvokeVoidAsync("document.documentElement.style.setProperty", "--safe-area-inset-bottom", safeAreaBottom.ToCss() + "px");
            }

            // Touch session so UserService.ResolveSessionIdentity works on the target
            // node. Without this, standalone clients with a stale token can connect
            // but get identity=None because no session was ever upserted here.
            TouchSession();
        }
    }

    /// <summary>
    /// Pages register themselves here. Shortcut handling uses the latest context, which may be null
    /// before any page has set it.
    /// </summary>
    public void SetPageContext(IPageContext pageContext) {
        _pageContext = pageContext;
    }

    /// <summary>
    /// Touching the session on every navigation keeps it alive on the node that serves the new
    /// page.
    /// </summary>
    private void LocationChangedHandler(object sender, LocationChangedEventArgs e) {
        TouchSession();
    }

    private void TouchSession() {
        // Fire-and-forget: navigation and rendering do not wait for the session upsert, and a
        // failure there is not observed here.
        _ = UserSessionCache.TouchSessionAsync(ClientInfo.ClientId);
    }

    /// <summary>
    /// This is async void because it is an event handler. An exception here is not observed by the
    /// raiser of the event.
    /// </summary>
    private async void KeyboardShortcutsChangedHandler(object sender, EventArgs e) {
        await UpdatePreventDefaultShortcutsAsync();
    }
    
    public async Task UpdatePreventDefaultShortcutsAsync() {
        var preventDefaultShortcuts = new HashSet<string>();
        
        // Detect OS and use OS-specific hardcoded shortcuts
        string[] osShortcuts;
        // Any platform that is neither Windows nor Linux falls back to the macOS list.
        if (BackendPlatformInfo.IsWindows) {
            osShortcuts = VulcanConstants.WINDOWS_KEYBOARD_PREVENT_DEFAULT_SHORTCUTS;
        } 
        else if (BackendPlatformInfo.IsLinux) {
            osShortcuts = VulcanConstants.LINUX_KEYBOARD_PREVENT_DEFAULT_SHORTCUTS;
        } 
        else {
            osShortcuts = VulcanConstants.MACOS_KEYBOARD_PREVENT_DEFAULT_SHORTCUTS;
        }
        
        foreach (var shortcut in osShortcuts) {
            preventDefaultShortcuts.Add(shortcut);
        }

        // Add all configured shortcuts from the bindings
        var groupedBindings = await ClientInfo.GetInputBindingsAsync();
        // The hash set removes duplicates, whether a combo is bound to several commands or also
        // appears in the OS list.
        foreach (var bindings in groupedBindings.Values) {
            foreach (var binding in bindings) {
                if (binding == null) continue;

                // Skip system shortcuts - they shouldn't have preventDefault applied
                if (VulcanCommandManager.IsSystemShortcut(binding)) continue;

                // Get the string representation of the binding
                var shortcutString = VulcanCommandManager.GetStringFromInputBinding(binding);
                if (!string.IsNullOrEmpty(shortcutString)) {
                    preventDefaultShortcuts.Add(shortcutString);
                }
            }
        }
        
        // Update the client-side with the new list of shortcuts
        await VenusJS.KeyboardJSInvokeVoidAsync("setPreventDefaultShortcuts", [preventDefaultShortcuts.ToArray()]);
    }

    /// <summary>
    /// Called from JavaScript when a keyboard shortcut is triggered
    /// </summary>
    /// <param name="keyCombo">The key combination (e.g., "Ctrl+P", "G", "Alt+Shift+S")</param>
    /// <param name="isEditableElement">true if the keyboard event originated from an editable element like input, textarea, or contenteditable</param>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public Task HandleKeyboardShortcutAsync(string keyCombo, bool isEditableElement) {
        return HandleKeyboardShortcutInternalAsync(keyCombo, isEditableElement, false);
    }

    [JSInvokable("HandleKeyboardShortcutAsyncWithRepeat")]
    [System.Reflection.Obfuscation(Exclude = true)]
    public Task HandleKeyboardShortcutAsyncWithRepeat(string keyCombo, bool isEditableElement, bool isRepeat) {
        return HandleKeyboardShortcutInternalAsync(keyCombo, isEditableElement, isRepeat);
    }

    private async Task HandleKeyboardShortcutInternalAsync(string keyCombo, bool isEditableElement, bool isRepeat) {

        // Null, empty or whitespace combos come from JS with nothing to handle. System shortcuts
        // (copy, paste, cut) typed in a field are the field's own, but for the plex's search box
        // while no search shows.
        if (string.IsNullOrWhiteSpace(keyCombo) || isEditableElement && (CurrentFocusedArea != FocusedArea.Plex || FocusManager.IsSearchUIShowing)
            && VulcanCommandManager.IsSystemShortcut(keyCombo)) return;

        // Shortcuts with modifiers are always handled; without modifiers only F-keys are,
        // so plain typing does not trigger commands.
        var inputBinding = VulcanCommandManager.GetInputBindingFromString(keyCombo);

        // Without modifiers, only F1 through F24 pass this check, so plain letters and digits
        // never run commands. A null binding means the combo string could not be parsed, and the
        // call returns.
        if (inputBinding != null && (inputBinding.Modifiers != KeyboardKeyModifiers.None ||
            (inputBinding.Key.ConsoleKey >= ConsoleKey.F1 && inputBinding.Key.ConsoleKey <= ConsoleKey.F24))) {
        } 
        else {
            return;
        }
        
        // Find commands with a matching key execution shortcut
        var allBindings = await ClientInfo.GetInputBindingsAsync();
        var matchingBindings = allBindings
            .Where(kvp => kvp.Value.Contains(inputBinding))
            .Select(kvp => kvp.Key)
            .ToList();

        // Several commands can share one key combo, because matching uses every command whose
        // binding list contains the parsed binding. This list holds command ids, not commands.
        if (matchingBindings.Any()) {
            // Before we create the interaction manager for all commands in this keyboard shortcut tell
            // the current page that we are doing the execution from a keyboard shortcut so any fields
            // that were being edited can be committed first.
            var actionItem = await ((_pageContext as BrainPage)?.GetActionItemForKeyboardShortcut() ?? Task.FromResult<IAttachmentSource>(null));

            InteractionManager.Initialize(_pageContext, 
                actionItem,
                null, null, null, 
                null, null, null, null, null);
            // This flag is cleared in the finally block, so it is true only while this call is
            // handling the shortcut.
            InteractionManager.IsCommandExecutedFromKeyboardShortcut = true;

            List<CommandBase> createdCommands = null;
            try {
                BrainPage brainPage = _pageContext as BrainPage;
                if (brainPage?.BrainContext != null) {
                    foreach (var commandId in matchingBindings) {
                        // AI scripts run before any ordinary command. The first bound script that
                        // resolves is run, and the method returns, so no regular command also
                        // fires for the same combo.
                        if (AiScript.IsScriptCommandId(commandId)) {
                            var scriptId = AiScript.ParseScriptId(commandId);
                            if (scriptId.HasValue) {
                                var aiScript = ClientInfo.GetLoadedAiScriptsConfig().GetScript(scriptId.Value);
                                if (aiScript != null) {
                                    await AiScriptHelper.ExecuteAsync(aiScript, brainPage.BrainContext, brainPage, AiChatStateService, ClientInfo);
                                    return;
                                }
                            }
                        }
                    }
                }

                // The list is assigned before the command loop, so the finally block disposes
                // every command created up to the point of any exception.
                createdCommands = new List<CommandBase>();

                foreach (var commandId in matchingBindings) {
                    CommandBase command = null;
                    try {
                        // One command id that fails to resolve is logged and skipped. It does not
                        // stop the other candidates bound to the same combo.
                        command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
                    } catch (Exception ex) {
                        logger.Debug(LogMessage.Create($"Error retrieving command for ID {commandId}: {ex.Message}"));
                        continue;
                    }

                    var canExecute = false;
                    if (command is VulcanCommandBaseFullyAsync asyncCommand) {
                        canExecute = await asyncCommand.CanExecuteAsync();
                    } else {
                        canExecute = command?.CanExecute() ?? false;
                    }

                    // A command is kept only if it exists, is keyboard-bindable and can execute
                    // now. During auto-repeat it must also allow repeat, so holding a key never
                    // re-runs a command that opts out.
                    if (command != null && command.IsKeyboardBindable && canExecute) {
                        if (isRepeat && !command.AllowKeyboardRepeat) {
                            continue;
                        }
                        createdCommands.Add(command);
                    } else {
                        command = null;
                    }
                }

                // See if we found a command that can be created and executed
                CommandBase foundCommand = null;
                if (createdCommands.Count == 0) {
                    return;
                }

                // When the notes area has focus, prefer notes commands.

                if (CurrentFocusedArea == FocusedArea.ContentAreaNotes) {

                    // While the notes area has focus, system shortcuts are left to the editor and
                    // never run commands here.
                    if (VulcanCommandManager.IsSystemShortcut(keyCombo)) {
                        return;
                    }
                    // When notes has focus, the first notes command in binding order wins over any
                    // other command for the same combo.
                    var notesManagers = createdCommands.Where(c => c is NotesCommandBaseFullyAsync).ToList();
                    if (notesManagers.Count > 0) {
                        foundCommand = notesManagers[0];
                    }
                }
                
                // Outside notes focus, notes commands are never chosen. If only notes commands
                // matched, foundCommand stays null and nothing executes.
                if (foundCommand == null) {
                    var list = createdCommands;
                    foundCommand = list.FirstOrDefault(c => !(c is NotesCommandBaseFullyAsync));
                }
                
                // Fully async commands are awaited, so exceptions they throw reach the catch
                // below. Synchronous commands run inline.
                if (foundCommand is VulcanCommandBaseFullyAsync vulcanCommandBaseFullyAsync) {
                    await vulcanCommandBaseFullyAsync.VerifyAndExecuteAsync(isRepeat);
                } else {
                    foundCommand?.VerifyAndExecute(isRepeat);
                }
                foundCommand = null;
            } catch (Exception ex) {
                logger.Debug(LogMessage.Create($"Error executing command for key combo: {keyCombo}. Error: {ex.Message}"));
            } finally {
                // Cleanup interaction manager synchronously to prevent race conditions
                // with other keyboard events (like key release) or async callbacks.

                InteractionManager.IsCommandExecutedFromKeyboardShortcut = false;
                
                // All created candidates are disposed, including those that were not executed. The
                // executed command is disposed too, once its await has finished.
                if (createdCommands != null) {
                    // Cleanup any commands that were created
                    foreach (var cmd in createdCommands) {
                         if (cmd is IDisposable d) d.Dispose();
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Called from JavaScript when a single (non-modifier) key is pressed.
    /// Routes F-keys through the configured keyboard-shortcut binding system.
    /// Escape leaves presentation mode.
    /// </summary>
    /// <param name="key">The key that was pressed (e.g., "F9", "ArrowLeft", "Escape")</param>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public async Task HandleKeyboardSingleKeyPressAsync(string key) {
        // Skip keyboard handling when the search UI is visible
        if (FocusManager.IsSearchUIShowing) return;

        // F-keys go through the configured keyboard-shortcut binding system (HandleKeyboardShortcutAsync).
        if (Venus.KeyboardKey.IsFKey(key)) {
            // F-keys arrive without modifiers and are reported as non-editable, so they still pass
            // the F1 to F24 rule in the shortcut handler.
            await HandleKeyboardShortcutAsync(key, false);
            return;
        }

        var pageEscape = BrainPageLocator.Current;
        switch (key) {
            case "Escape":
            case "Esc":
                // Escape only leaves presentation mode. It has no effect when no brain page is
                // current or presentation mode is off.
                if (pageEscape?.IsPresentationMode == true) {
                    pageEscape.IsPresentationMode = false;
                }
                break;
        }
    }

    /// <summary>
    /// Called from JavaScript to update modifier key state for mouse interactions
    /// </summary>
    /// <param name="isOnlyShiftPressed">Whether Shift key is currently pressed</param>
    /// <param name="isOnlyAltPressed">Whether Alt key is currently pressed</param>
    /// <param name="isCtrlPressed">Whether Ctrl key is currently pressed</param>
    /// <param name="isCmdPressed">Whether Cmd key is currently pressed</param>
    [JSInvokable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public void UpdateModifierKeyState(bool isOnlyShiftPressed, bool isOnlyAltPressed, bool isCtrlPressed, bool isCmdPressed) {
        // Modifier key state is now handled by KeyboardJS library in UI processor
        // No need for separate JavaScript tracking
    }

    public void Dispose() {
            // The JS unsubscribe is deferred to the next render because the JS call is async and
            // Dispose is synchronous. _objRef is released only after removeSubscriber has run.
            VenusJS.QueueActionOnNextRender(async () => {
                // Unsubscribe from the keyboard shortcut processing
                await VenusJS.KeyboardJSInvokeVoidAsync("removeSubscriber", [_objRef]);
                _objRef?.Dispose();
            });

            // The event handlers are removed right away, so no shortcut or navigation callback
            // reaches a disposed layout.
            NavigationManager.LocationChanged -= LocationChangedHandler;

            // Unsubscribe from keyboard shortcut changes

            ClientInfo.KeyboardShortcutsChanged -= KeyboardShortcutsChangedHandler;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "style");
        __builder.AddAttribute(1, "b-9zcww97fy1");
        __builder.AddContent(2, "\n.tht-icon {\n    width: var(--tht-icon-size, 14px);\n    height: var(--tht-icon-size, 14px);\n    object-fit: cover;\n}\n@media (min-width: 640px) {\n    .tht-icon {\n        width: var(--tht-icon-size-sm, 20px);\n        height: var(--tht-icon-size-sm, 20px);\n    }\n}\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<CascadingValue<MainLayout>>(4);
        // IsFixed means descendants get this layout once and are never re-notified. This works
        // because the value is always this instance.
        __builder.AddComponentParameter(5, "Value", this);
        __builder.AddComponentParameter(6, "IsFixed", true);
        __builder.AddComponentParameter(7, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "id", "content");
            __builder2.AddAttribute(10, "class", "content");
            __builder2.AddAttribute(11, "b-9zcww97fy1");
            __builder2.AddContent(12, Body);
            __builder2.AddMarkupContent(13, "\n        ");
            __builder2.OpenComponent<VulcanShared.Controls.GuidedExperience.GuidedExperienceHost>(14);
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
