// DOM helpers for Venus and VulcanShared components (VenusJS.DomUtilsInvoke*). Elements come either as
// ids or as ElementReferences, which arrive here as the elements themselves.
const elementOf = idOrElement => (typeof idOrElement === 'string' ? document.getElementById(idOrElement) : idOrElement || null);
const editSelector = 'input:not([disabled]):not([type=hidden]):not([type=button]):not([type=checkbox]):not([type=radio]), textarea:not([disabled]), [contenteditable="true"]';
const focusableSelector = 'input:not([disabled]):not([type=hidden]), textarea:not([disabled]), select:not([disabled]), [contenteditable="true"], button:not([disabled]), a[href], [tabindex]:not([tabindex="-1"])';
const isVisible = el => !!el && el.getClientRects().length > 0;
const delay = ms => new Promise(resolve => setTimeout(resolve, ms));

// Caret state of inputs at their last keydown (attachKeyDownSelectionSnapshot).
const keyDownSnapshots = new Map();
// Positions captured before a reorder, for the FLIP animation that follows it.
let capturedRects = new Map();
const resizeObservers = new WeakMap();
const gutterObservers = new WeakMap();

// A range arrives as {start, end} (numbers or System.Range indexes {value, isFromEnd}), or as null.
function rangeIndex(index, length) {
    if (typeof index === 'number') return index;
    if (index && typeof index.value === 'number') return index.isFromEnd ? length - index.value : index.value;
    return null;
}

function lineMetrics(textarea) {
    const style = getComputedStyle(textarea);
    const lineHeight = parseFloat(style.lineHeight) || parseFloat(style.fontSize) * 1.5;
    return { style, lineHeight };
}

// Heights of the textarea's logical lines as it wraps them, measured on a hidden copy of its text box.
function measureLineHeights(textarea) {
    const { style, lineHeight } = lineMetrics(textarea);
    const lines = textarea.value.split('\n');
    if (style.whiteSpace === 'pre' || textarea.getAttribute('wrap') === 'off') return lines.map(() => lineHeight);
    const mirror = document.createElement('div');
    const width = textarea.clientWidth - parseFloat(style.paddingLeft) - parseFloat(style.paddingRight);
    mirror.style.cssText = `position:absolute;visibility:hidden;left:-9999px;top:0;white-space:pre-wrap;overflow-wrap:break-word;width:${width}px;font:${style.font};line-height:${style.lineHeight};letter-spacing:${style.letterSpacing};tab-size:${style.tabSize}`;
    for (const line of lines) {
        const row = document.createElement('div');
        row.textContent = line || ' ';
        mirror.appendChild(row);
    }
    document.body.appendChild(mirror);
    const heights = Array.from(mirror.children).map(row => row.getBoundingClientRect().height || lineHeight);
    mirror.remove();
    return heights;
}

function fillGutter(textarea, gutter) {
    const heights = measureLineHeights(textarea);
    const digits = Math.max(2, String(heights.length).length);
    gutter.replaceChildren(...heights.map((height, i) => {
        const cell = document.createElement('div');
        cell.textContent = String(i + 1);
        cell.style.height = height + 'px';
        cell.style.minWidth = digits + 'ch';
        return cell;
    }));
    markCurrentLine(textarea, gutter);
    gutter.scrollTop = textarea.scrollTop;
}

function markCurrentLine(textarea, gutter) {
    const line = textarea.value.slice(0, textarea.selectionStart ?? 0).split('\n').length - 1;
    Array.from(gutter.children).forEach((cell, i) => {
        cell.style.color = i === line ? 'var(--vapp-text-primary, currentColor)' : '';
        cell.style.fontWeight = i === line ? '600' : '';
    });
}

export const DomUtils = {
    focusElementById(id, preventScroll) { elementOf(id)?.focus({ preventScroll: !!preventScroll }); },

    // The element may be rendered a little later than the call (a toolbar that has just been shown).
    async focusElementByIdWithRetry(id, maxRetries = 10, delayMs = 50) {
        for (let i = 0; i <= maxRetries; i++) {
            const el = elementOf(id);
            if (el && isVisible(el)) {
                el.focus();
                if (document.activeElement === el) return true;
            }
            await delay(delayMs);
        }
        return false;
    },

    unfocusElement(id) { elementOf(id)?.blur(); },

    // Sets the input's text without re-rendering it, so the caret and an IME composition stay as they are.
    setInputValue(element, value) {
        const el = elementOf(element);
        if (el && el.value !== (value ?? '')) el.value = value ?? '';
    },

    // Selects range ({start, end}) in the input; with no range and selectAllWhenNoRange, all its text.
    SelectRangeInTextInputElement(element, range, selectAllWhenNoRange) {
        const el = elementOf(element);
        if (!el || typeof el.setSelectionRange !== 'function') return;
        const length = (el.value || '').length;
        const start = range ? rangeIndex(range.start, length) : null;
        const end = range ? rangeIndex(range.end, length) : null;
        if (start === null || end === null) {
            if (selectAllWhenNoRange) el.select();
            return;
        }
        el.setSelectionRange(Math.max(0, Math.min(start, length)), Math.max(0, Math.min(end, length)));
    },

    // Focuses the first edit control inside the container (BaseDialog's content), else its first focusable element.
    focusFirstEditControlOrElement(containerIds) {
        const ids = Array.isArray(containerIds) ? containerIds : [containerIds];
        for (const id of ids) {
            const root = elementOf(id);
            if (!root) continue;
            const el = Array.from(root.querySelectorAll(editSelector)).find(isVisible) || Array.from(root.querySelectorAll(focusableSelector)).find(isVisible);
            if (el) {
                el.focus();
                return;
            }
        }
    },

    // Wheel and touch scrolling on the element (a background overlay) do not scroll the page behind it.
    initIgnoreScrollEvents(id) {
        const el = elementOf(id);
        if (!el || el._domIgnoreScroll) return;
        el._domIgnoreScroll = true;
        const prevent = e => { if (e.target === el) e.preventDefault(); };
        el.addEventListener('wheel', prevent, { passive: false });
        el.addEventListener('touchmove', prevent, { passive: false });
    },

    // A press on the element itself (a background overlay) does not take the focus from the field that has it.
    initPreventFocusLoss(id) {
        const el = elementOf(id);
        if (!el || el._domPreventFocusLoss) return;
        el._domPreventFocusLoss = true;
        el.addEventListener('mousedown', e => { if (e.target === el) e.preventDefault(); });
    },

    async waitForElement(id, maxRetries = 10, delayMs = 100) {
        for (let i = 0; i <= maxRetries; i++) {
            if (elementOf(id)) return true;
            await delay(delayMs);
        }
        return false;
    },

    // Waits until the container (a selector) holds expectedCount children matching childSelector; returns the count found.
    async waitForChildElements(containerSelector, childSelector, expectedCount, maxRetries = 40, delayMs = 50) {
        let count = 0;
        for (let i = 0; i <= maxRetries; i++) {
            count = document.querySelector(containerSelector)?.querySelectorAll(childSelector).length ?? 0;
            if (count >= expectedCount) return count;
            await delay(delayMs);
        }
        return count;
    },

    getElementWidth(element) { return elementOf(element)?.getBoundingClientRect().width ?? 0; },
    getElementHeight(id) { return Math.round(elementOf(id)?.getBoundingClientRect().height ?? 0); },
    getElementSize(element, sizeProperty) {
        const rect = elementOf(element)?.getBoundingClientRect();
        return rect ? (sizeProperty === 'height' ? rect.height : rect.width) : 0;
    },
    getElementLeftById(id, fallback) { const el = elementOf(id); return el ? el.getBoundingClientRect().left : fallback; },
    getElementRightById(id, fallback) { const el = elementOf(id); return el ? el.getBoundingClientRect().right : fallback; },
    // [x, y] of the element's centre in the viewport, or null when it is not there.
    getElementCenterById(id) {
        const el = elementOf(id);
        if (!el) return null;
        const r = el.getBoundingClientRect();
        return [r.left + r.width / 2, r.top + r.height / 2];
    },
    getComputedPaddingBottom(id) {
        const el = elementOf(id);
        return el ? getComputedStyle(el).paddingBottom : null;
    },
    getElementTagNameAtPoint(x, y) { return document.elementFromPoint(x, y)?.tagName?.toLowerCase() ?? ''; },
    getCursorPositionInElement(id) { return elementOf(id)?.selectionStart ?? 0; },

    // Records, at each keydown in the input, whether its caret stood at the start with nothing selected.
    attachKeyDownSelectionSnapshot(id) {
        const el = elementOf(id);
        if (!el || el._domKeyDownSnapshot) return;
        el._domKeyDownSnapshot = true;
        el.addEventListener('keydown', () => keyDownSnapshots.set(id, el.selectionStart === 0 && el.selectionEnd === 0), true);
    },
    wasCursorAtStartNoSelectionAtLastKeyDown(id) {
        if (keyDownSnapshots.has(id)) return keyDownSnapshots.get(id);
        const el = elementOf(id);
        return !!el && el.selectionStart === 0 && el.selectionEnd === 0;
    },

    scrollElementIntoView(id, behavior, block) { elementOf(id)?.scrollIntoView({ behavior: behavior || 'auto', block: block || 'nearest' }); },
    scrollToTop(element) { elementOf(element)?.scrollTo({ top: 0, behavior: 'smooth' }); },
    // Scrolls the dropdown list so that its item at index stands in the middle.
    scrollToSelectedItem(element, index) {
        const list = elementOf(element);
        const item = list?.children[index];
        if (!item) return;
        list.scrollTop = item.offsetTop - list.clientHeight / 2 + item.offsetHeight / 2;
    },
    // Scrolls the card into the container's view; false when the card is not there.
    scrollToCardInView(container, elementId) {
        const card = document.getElementById(elementId);
        if (!card || !elementOf(container)?.contains(card)) return false;
        card.scrollIntoView({ behavior: 'smooth', block: 'nearest' });
        return true;
    },

    setPointerCapture(element, pointerId) { try { elementOf(element)?.setPointerCapture(pointerId); } catch { } },
    releasePointerCapture(element, pointerId) {
        const el = elementOf(element);
        if (el?.hasPointerCapture?.(pointerId)) el.releasePointerCapture(pointerId);
    },

    // Calls the component's OnResize(width) whenever the element's width changes.
    observeResize(element, ref) {
        const el = elementOf(element);
        if (!el) return;
        DomUtils.unobserveResize(el);
        const observer = new ResizeObserver(entries => {
            const width = entries[entries.length - 1].contentRect.width;
            ref.invokeMethodAsync('OnResize', width).catch(() => observer.disconnect());
        });
        observer.observe(el);
        resizeObservers.set(el, observer);
    },
    unobserveResize(element) {
        const el = elementOf(element);
        if (!el) return;
        resizeObservers.get(el)?.disconnect();
        resizeObservers.delete(el);
    },

    // FLIP: positions of the matching elements are taken before a reorder, and animateElementFlip moves
    // the named ones from there to where the reorder put them.
    captureElementsBySelectorWithin(containerId, selector) {
        const root = elementOf(containerId);
        capturedRects = new Map();
        if (!root) return 0;
        root.querySelectorAll(selector).forEach(el => { if (el.id) capturedRects.set(el.id, el.getBoundingClientRect()); });
        return capturedRects.size;
    },
    animateElementFlip(elementIds, durationMs) {
        for (const id of elementIds || []) {
            const el = document.getElementById(id);
            const before = capturedRects.get(id);
            if (!el || !before) continue;
            const after = el.getBoundingClientRect();
            const dx = before.left - after.left, dy = before.top - after.top;
            if (dx === 0 && dy === 0) continue;
            el.animate([{ transform: `translate(${dx}px, ${dy}px)` }, { transform: 'translate(0, 0)' }], { duration: durationMs || 250, easing: 'ease-out' });
        }
        capturedRects = new Map();
    },

    // Reads a text file for TextViewer: {success, content, error}.
    async fetchTextContent(url) {
        try {
            const response = await fetch(url);
            if (!response.ok) return { success: false, content: null, error: `${response.status} ${response.statusText}` };
            return { success: true, content: await response.text(), error: null };
        } catch (e) {
            return { success: false, content: null, error: String(e?.message ?? e) };
        }
    },

    // TextViewer's line-number gutter: one number per line of the textarea, each as tall as that line wraps to.
    initGutterResizeObserver(textarea, gutter) {
        if (!textarea || !gutter) return;
        DomUtils.disposeGutterResizeObserver(textarea);
        const observer = new ResizeObserver(() => fillGutter(textarea, gutter));
        observer.observe(textarea);
        const onSelect = () => markCurrentLine(textarea, gutter);
        textarea.addEventListener('keyup', onSelect);
        textarea.addEventListener('click', onSelect);
        gutterObservers.set(textarea, { observer, onSelect });
        fillGutter(textarea, gutter);
    },
    disposeGutterResizeObserver(textarea) {
        const entry = textarea && gutterObservers.get(textarea);
        if (!entry) return;
        entry.observer.disconnect();
        textarea.removeEventListener('keyup', entry.onSelect);
        textarea.removeEventListener('click', entry.onSelect);
        gutterObservers.delete(textarea);
    },
    syncGutterWithTextarea(textarea, gutter) { if (textarea && gutter) fillGutter(textarea, gutter); },
    // After typing: the line count may have changed, and the current line has.
    syncGutterCurrentLine(textarea, gutter) {
        if (!textarea || !gutter) return;
        if (gutter.children.length !== textarea.value.split('\n').length) fillGutter(textarea, gutter);
        else markCurrentLine(textarea, gutter);
    },
    syncScrollTop(textarea, gutter) { if (textarea && gutter) gutter.scrollTop = textarea.scrollTop; },

    // Colours code blocks again when the page has the prettify script.
    updatePrettyPrint() { window.PR?.prettyPrint?.(); },
};
