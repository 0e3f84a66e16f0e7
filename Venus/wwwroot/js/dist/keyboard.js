// Keyboard shortcuts for Venus components (VenusJS.KeyboardJSInvoke*).
// One document listener serves every subscriber (an IKeyboardShortcutHandler's DotNetObjectReference):
// - A subscriber added with a key list (BaseDialog, Popover: ["Esc", "Escape"]) takes those keys for itself,
//   the latest one first, through HandleKeyboardSingleKeyPressAsync (with the name from its own list, e.g.
//   "Esc") or, for a combination in its list, HandleKeyboardShortcutAsyncWithRepeat.
// - Subscribers added without keys (MainLayout, CommandStatusHub) get every other key: a combination with
//   Ctrl, Alt, Cmd or Win (or Shift with a key that types nothing) as HandleKeyboardShortcutAsyncWithRepeat
//   ("Cmd+Ctrl+Alt+Shift+Key", the order and key names of VulcanCommandManager.GetStringFromInputBinding),
//   any other key (but characters typed into a field) as HandleKeyboardSingleKeyPressAsync with the
//   browser's key name ("F9", "ArrowLeft", "Escape"), and each change of the held modifiers as
//   UpdateModifierKeyState.
// While a dialog shows (setIsDialogShowing) they get only the keys in setDialogShortcuts; while
// setIgnoreGlobalKeyboardShortcuts is on, or for keys typed inside an element named to it, none.
const subscribers = [];
let preventDefaultShortcuts = new Set();
let dialogShortcuts = new Set();
let isDialogShowing = false;
let ignoreGlobalShortcuts = false;
const ignoredRootIds = new Set();
let started = false;
const isMac = /Mac|iPhone|iPad/.test(navigator.platform || navigator.userAgent);
const modifierState = { shift: false, alt: false, ctrl: false, cmd: false };

// KeyboardKey.ConfigurationString for the keys that are named by their place on the keyboard.
const codeNames = {
    ArrowLeft: 'Left', ArrowRight: 'Right', ArrowUp: 'Up', ArrowDown: 'Down', Enter: 'Enter', NumpadEnter: 'Enter',
    Tab: 'Tab', Escape: 'Escape', Space: 'Space', Backspace: 'Backspace', Delete: 'Delete', Home: 'Home',
    End: 'End', PageUp: 'PageUp', PageDown: 'PageDown', Insert: 'Insert', Equal: '=', Minus: '-', Comma: ',',
    Period: '.', Semicolon: ';', Slash: '/', Backquote: '`', BracketLeft: '[', Backslash: '\\',
    BracketRight: ']', Quote: "'", NumpadAdd: '=', NumpadSubtract: '-',
};
const modifierKeys = ['Shift', 'Control', 'Alt', 'Meta', 'OS', 'AltGraph', 'CapsLock'];
const keyAliases = { Escape: ['Esc', 'Escape'] };

function keyName(e) {
    const code = e.code || '';
    if (/^Key[A-Z]$/.test(code)) return code.slice(3);
    if (/^(Digit|Numpad)[0-9]$/.test(code)) return code.slice(-1);
    if (codeNames[code]) return codeNames[code];
    if (/^F([1-9]|1[0-9]|2[0-4])$/.test(e.key)) return e.key;
    return e.key && e.key.length === 1 ? e.key.toUpperCase() : e.key;
}

function comboOf(e) {
    const parts = [];
    if (e.metaKey && isMac) parts.push('Cmd');
    if (e.ctrlKey) parts.push('Ctrl');
    if (e.altKey) parts.push('Alt');
    if (e.shiftKey) parts.push('Shift');
    if (e.metaKey && !isMac) parts.push('Win');
    parts.push(keyName(e));
    return parts.join('+');
}

function isShortcut(e) {
    if (e.ctrlKey || e.altKey || e.metaKey) return true;
    return e.shiftKey && !(e.key && e.key.length === 1);
}

function isEditable(target) {
    if (!target || !target.tagName) return false;
    if (target.isContentEditable) return true;
    if (target.tagName === 'TEXTAREA' || target.tagName === 'SELECT') return true;
    return target.tagName === 'INPUT' && !['button', 'checkbox', 'radio', 'submit', 'reset', 'range', 'color', 'file'].includes(target.type);
}

function sameRef(a, b) {
    return a === b || (!!a && !!b && a._id !== undefined && a._id === b._id);
}

function call(ref, method, ...args) {
    ref.invokeMethodAsync(method, ...args).catch(error => console.error(`keyboard: ${method} failed: ${error?.message ?? error}`));
}

// The name under which a key-list subscriber listens for this key, or null.
function matchOf(keys, e, combo) {
    const names = keyAliases[e.key] || [e.key, keyName(e)];
    for (const k of keys) {
        if (k === combo && isShortcut(e)) return { name: k, isCombo: true };
        if (!isShortcut(e) && names.includes(k)) return { name: k, isCombo: false };
    }
    return null;
}

function isGlobalIgnored(target) {
    if (ignoreGlobalShortcuts) return true;
    for (const id of ignoredRootIds) {
        const root = document.getElementById(id);
        if (root && target instanceof Node && root.contains(target)) return true;
    }
    return false;
}

function onKeyDown(e) {
    if (modifierKeys.includes(e.key)) {
        updateModifiers(e);
        return;
    }
    const combo = comboOf(e);
    const editable = isEditable(e.target);
    if (preventDefaultShortcuts.has(combo)) e.preventDefault();

    for (let i = subscribers.length - 1; i >= 0; i--) {
        const s = subscribers[i];
        if (!s.keys) continue;
        const match = matchOf(s.keys, e, combo);
        if (!match) continue;
        if (match.isCombo) call(s.ref, 'HandleKeyboardShortcutAsyncWithRepeat', combo, editable, e.repeat);
        else call(s.ref, 'HandleKeyboardSingleKeyPressAsync', match.name);
        return;
    }

    if (isGlobalIgnored(e.target)) return;
    // Characters typed into a field are text, not keys for the app.
    if (editable && !isShortcut(e) && e.key.length === 1) return;
    if (isDialogShowing && !dialogShortcuts.has(combo) && !(keyAliases[e.key] || [e.key]).some(k => dialogShortcuts.has(k))) return;
    for (const s of subscribers.filter(s => !s.keys)) {
        if (isShortcut(e)) call(s.ref, 'HandleKeyboardShortcutAsyncWithRepeat', combo, editable, e.repeat);
        else call(s.ref, 'HandleKeyboardSingleKeyPressAsync', e.key);
    }
}

function currentModifierStates() {
    const { shift, alt, ctrl, cmd } = modifierState;
    return {
        isOnlyShiftPressed: shift && !alt && !ctrl && !cmd,
        isOnlyAltPressed: alt && !shift && !ctrl && !cmd,
        isOnlyCtrlPressed: ctrl && !shift && !alt && !cmd,
        isOnlyCmdPressed: cmd && !shift && !alt && !ctrl,
    };
}

// Reports the held modifiers to the subscribers without keys whenever they change.
function updateModifiers(e) {
    const next = e ? { shift: e.shiftKey, alt: e.altKey, ctrl: e.ctrlKey, cmd: e.metaKey } : { shift: false, alt: false, ctrl: false, cmd: false };
    if (Object.keys(next).every(k => next[k] === modifierState[k])) return;
    Object.assign(modifierState, next);
    const s = currentModifierStates();
    for (const sub of subscribers.filter(sub => !sub.keys)) {
        call(sub.ref, 'UpdateModifierKeyState', s.isOnlyShiftPressed, s.isOnlyAltPressed, s.isOnlyCtrlPressed, s.isOnlyCmdPressed);
    }
}

export const keyboard = {
    init() {
        if (started) return;
        started = true;
        document.addEventListener('keydown', onKeyDown);
        document.addEventListener('keyup', e => updateModifiers(e));
        // Releasing a modifier outside the window sends no keyup here.
        window.addEventListener('blur', () => updateModifiers(null));
        document.addEventListener('pointerdown', e => updateModifiers(e), true);
    },
    // keys: the key names or combinations this subscriber takes for itself; none for every key.
    addSubscriber(ref, keys) {
        keyboard.init();
        keyboard.removeSubscriber(ref);
        subscribers.push({ ref, keys: Array.isArray(keys) && keys.length > 0 ? keys : null });
    },
    removeSubscriber(ref) {
        for (let i = subscribers.length - 1; i >= 0; i--) {
            if (sameRef(subscribers[i].ref, ref)) subscribers.splice(i, 1);
        }
    },
    // The modifiers held now, as ModifierKeyState reads them.
    getAllModifierStates() {
        const s = currentModifierStates();
        return { isOnlyShiftPressed: s.isOnlyShiftPressed, isOnlyAltPressed: s.isOnlyAltPressed };
    },
    // Combinations whose browser action (reload, find, zoom) is prevented.
    setPreventDefaultShortcuts(shortcuts) { preventDefaultShortcuts = new Set(shortcuts || []); },
    // The keys that still reach the subscribers without keys while a dialog shows.
    setDialogShortcuts(shortcuts) { dialogShortcuts = new Set(shortcuts || []); },
    setIsDialogShowing(showing) { isDialogShowing = !!showing; },
    // With an element id, only keys typed inside that element are kept from the subscribers without keys.
    setIgnoreGlobalKeyboardShortcuts(ignore, rootId) {
        if (rootId) {
            if (ignore) ignoredRootIds.add(rootId);
            else ignoredRootIds.delete(rootId);
        } else {
            ignoreGlobalShortcuts = !!ignore;
        }
    },
};
