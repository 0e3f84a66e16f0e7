// DOM helpers for Venus components (VenusJS.DomUtilsInvoke*), plainest working form.
const byId = id => (id ? document.getElementById(id) : null);
const focusableSelector = 'input:not([disabled]), textarea:not([disabled]), select:not([disabled]), [contenteditable="true"], button:not([disabled]), a[href], [tabindex]:not([tabindex="-1"])';

export const DomUtils = {
    focusElementById(id) { byId(id)?.focus(); },
    unfocusElement(id) { byId(id)?.blur(); },
    setInputValue(id, value) { const el = byId(id); if (el) el.value = value ?? ''; },
    SelectRangeInTextInputElement(id, start, end) { byId(id)?.setSelectionRange?.(start, end); },

    // Focuses the first edit control inside the given containers, else the first focusable element.
    focusFirstEditControlOrElement(containerIds) {
        for (const id of containerIds || []) {
            const root = byId(id);
            if (!root) continue;
            const el = root.querySelector('input:not([disabled]), textarea:not([disabled]), [contenteditable="true"]') || root.querySelector(focusableSelector);
            if (el) { el.focus(); return; }
        }
    },

    // Scroll events inside the element stay there.
    initIgnoreScrollEvents(id) {
        byId(id)?.addEventListener('wheel', e => e.stopPropagation(), { passive: true });
    },

    // A mouse press on the element does not take the focus away from where it is.
    initPreventFocusLoss(id) {
        byId(id)?.addEventListener('mousedown', e => { if (e.target === e.currentTarget) e.preventDefault(); });
    },

    async waitForElement(id, maxRetries, delayMs) {
        for (let i = 0; i <= (maxRetries ?? 10); i++) {
            if (byId(id)) return true;
            await new Promise(r => setTimeout(r, delayMs ?? 50));
        }
        return false;
    },
    getElementWidth(el) { return el?.getBoundingClientRect?.().width ?? 0; },
    getElementLeftById(id, fallback) { const el = byId(id); return el ? el.getBoundingClientRect().left : fallback; },
    getElementRightById(id, fallback) { const el = byId(id); return el ? el.getBoundingClientRect().right : fallback; },
};
