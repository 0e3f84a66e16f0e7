// Keyboard shortcuts for Venus components (VenusJS.KeyboardJSInvoke*), plainest working form:
// each keydown goes to the latest subscriber that takes the key, as "Ctrl+Alt+Shift+Meta+Key".
const subscribers = [];
let preventDefaultShortcuts = [];
let dialogShortcuts = [];
let isDialogShowing = false;
let ignoreGlobalShortcuts = false;
let started = false;

function comboOf(e) {
    const parts = [];
    if (e.ctrlKey) parts.push('Ctrl');
    if (e.altKey) parts.push('Alt');
    if (e.shiftKey) parts.push('Shift');
    if (e.metaKey) parts.push('Cmd');
    const key = e.key.length === 1 ? e.key.toUpperCase() : e.key;
    if (!['Control', 'Alt', 'Shift', 'Meta'].includes(e.key)) parts.push(key);
    return parts.join('+');
}

function isEditable(target) {
    return !!target && (target.isContentEditable || ['INPUT', 'TEXTAREA', 'SELECT'].includes(target.tagName));
}

function onKeyDown(e) {
    const combo = comboOf(e);
    if (preventDefaultShortcuts.includes(combo) || (isDialogShowing && dialogShortcuts.includes(combo))) e.preventDefault();
    for (let i = subscribers.length - 1; i >= 0; i--) {
        const s = subscribers[i];
        if (s.keys && !s.keys.includes(e.key) && !s.keys.includes(combo)) continue;
        if (!s.keys && (ignoreGlobalShortcuts || isDialogShowing)) return;
        s.ref.invokeMethodAsync('HandleKeyboardShortcutAsyncWithRepeat', combo, isEditable(e.target), e.repeat);
        return;
    }
}

export const keyboard = {
    init() {
        if (started) return;
        started = true;
        document.addEventListener('keydown', onKeyDown);
    },
    addSubscriber(ref, keys) {
        keyboard.init();
        subscribers.push({ ref, keys: keys || null });
    },
    removeSubscriber(ref) {
        const i = subscribers.findIndex(s => s.ref === ref || (s.ref && ref && s.ref._id === ref._id));
        if (i >= 0) subscribers.splice(i, 1);
    },
    setPreventDefaultShortcuts(shortcuts) { preventDefaultShortcuts = shortcuts || []; },
    setDialogShortcuts(shortcuts) { dialogShortcuts = shortcuts || []; },
    setIsDialogShowing(showing) { isDialogShowing = !!showing; },
    setIgnoreGlobalKeyboardShortcuts(ignore) { ignoreGlobalShortcuts = !!ignore; },
};
