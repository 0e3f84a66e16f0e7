// Helpers for VulcanShared pages (VulcanJS.VulcanUtilsInvoke*).
import { venusUtils } from '../../../Venus/js/dist/venus-utils.js';

const byId = id => (id ? document.getElementById(id) : null);
const isVisible = el => !!el && el.isConnected && el.getClientRects().length > 0;

function call(ref, method, ...args) {
    if (!ref) return Promise.resolve();
    return ref.invokeMethodAsync(method, ...args).catch(error => console.error(`VulcanUtils: ${method} failed: ${error?.message ?? error}`));
}

// Listeners added here, by a key, so that the matching remove call can take them away again.
const listeners = new Map();
function listen(key, target, type, handler, options) {
    target.addEventListener(type, handler, options);
    const list = listeners.get(key) || [];
    list.push({ target, type, handler, options });
    listeners.set(key, list);
}
function unlisten(key) {
    for (const { target, type, handler, options } of listeners.get(key) || []) target.removeEventListener(type, handler, options);
    listeners.delete(key);
}

// Search inputs whose pastes go to SearchInputControl.OnSearchInputPasteAsync first.
const pasteHandlers = new Map();
let pasteListening = false;
let searchNavigationActive = false;

function onPaste(e) {
    const input = e.target;
    const ref = input && pasteHandlers.get(input.id);
    if (!ref) return;
    const text = e.clipboardData?.getData('text/plain') ?? '';
    if (!text) return;
    // The component decides (asynchronously) whether the paste is one of its own; if not, the text is
    // put in as the paste would have.
    e.preventDefault();
    const start = input.selectionStart, end = input.selectionEnd;
    ref.invokeMethodAsync('OnSearchInputPasteAsync', text).then(handled => {
        if (handled || !input.isConnected) return;
        input.focus();
        input.setSelectionRange(start, end);
        if (!document.execCommand('insertText', false, text)) {
            input.setRangeText(text, start, end, 'end');
            input.dispatchEvent(new Event('input', { bubbles: true }));
        }
    }).catch(error => console.error(`VulcanUtils: OnSearchInputPasteAsync failed: ${error?.message ?? error}`));
}

// Keyboard navigation of the search results when the focus has left the search input (it is on
// the page itself): arrows move the keyboard selection, Enter opens the selected result.
function onSearchNavigationKey(e) {
    if (!searchNavigationActive || (document.activeElement && document.activeElement !== document.body)) return;
    if (!['ArrowDown', 'ArrowUp', 'Enter'].includes(e.key) || e.altKey || e.ctrlKey || e.metaKey) return;
    if (e.key === 'Enter') {
        if (!venusUtils.hasKeyboardSelection()) return;
        document.querySelector('.keyboard-selected')?.click();
    } else {
        venusUtils.updateKeyboardSelectableElements();
        const index = venusUtils.getCurrentKeyboardSelectionIndex();
        venusUtils.focusKeyboardSelectableElementByIndex(Math.max(0, index + (e.key === 'ArrowDown' ? 1 : -1)));
    }
    e.preventDefault();
}

// A section (mentions, attachments) navigated by arrow keys while it has the focus: the keyboard
// selection moves among its selectable elements; past the first or the last one the component is told.
function sectionKeyboardHandler(section, onAboveFirst, onBelowLast) {
    return e => {
        if (!['ArrowDown', 'ArrowUp', 'ArrowLeft', 'ArrowRight', 'Enter'].includes(e.key) || e.altKey || e.ctrlKey || e.metaKey) return;
        const items = Array.from(section.querySelectorAll('[keyboard-selectable]')).filter(isVisible);
        if (items.length === 0) return;
        const current = items.findIndex(el => el.classList.contains('keyboard-selected'));
        if (e.key === 'Enter') {
            if (current < 0) return;
            items[current].click();
            e.preventDefault();
            return;
        }
        const forward = e.key === 'ArrowDown' || e.key === 'ArrowRight';
        const next = current + (forward ? 1 : -1);
        e.preventDefault();
        if (next < 0) return onAboveFirst?.();
        if (next >= items.length) return onBelowLast?.();
        markInSection(section, items[current < 0 ? (forward ? 0 : items.length - 1) : next]);
    };
}

function markInSection(section, item) {
    section.querySelectorAll('.keyboard-selected').forEach(el => el.classList.remove('keyboard-selected'));
    if (!item) return;
    item.classList.add('keyboard-selected');
    item.scrollIntoView({ block: 'nearest' });
}

function isExternalUrl(href) {
    return /^(https?:|mailto:)/i.test(href || '');
}

// Scroll positions of the content area (contentAreaInner) per entity shown in it.
const contentScroll = { entityId: null, positions: new Map(), pendingRestore: false, preRender: null };
const contentAreaInner = () => byId('contentAreaInner');
let contentAreaHeightObserver = null;
let autoScrollFrame = 0;

export const VulcanUtils = {
    // The app scrolls inside its own containers; the window itself is put back at the top when
    // something (a focused field, the soft keyboard) scrolls it, checked every intervalMs.
    startWindowScrollResetGuard(intervalMs) {
        if (window._vulcanScrollGuard) return;
        const reset = () => { if (window.scrollX !== 0 || window.scrollY !== 0) window.scrollTo(0, 0); };
        window.addEventListener('scroll', reset);
        window._vulcanScrollGuard = setInterval(reset, intervalMs || 500);
    },

    // Tells the container (OnInputActivity, with "keyboard", "pointer" or "wheel") that this window has
    // input, at most once a second per kind.
    detectInputActivity(ref) {
        unlisten('input-activity');
        const last = {};
        const report = kind => () => {
            const now = Date.now();
            if (now - (last[kind] || 0) < 1000) return;
            last[kind] = now;
            call(ref, 'OnInputActivity', kind);
        };
        listen('input-activity', document, 'keydown', report('keyboard'), true);
        listen('input-activity', document, 'pointerdown', report('pointer'), true);
        listen('input-activity', document, 'wheel', report('wheel'), { capture: true, passive: true });
    },

    registerSearchPasteHandler(inputId, ref) {
        pasteHandlers.set(inputId, ref);
        if (!pasteListening) {
            pasteListening = true;
            document.addEventListener('paste', onPaste, true);
        }
    },
    unregisterSearchPasteHandler(inputId) { pasteHandlers.delete(inputId); },

    // While the search output shows, its results can be walked with the keyboard; when it hides, the
    // selection in it goes.
    setSearchNavigationActive(active) {
        const wasActive = searchNavigationActive;
        searchNavigationActive = !!active;
        if (searchNavigationActive && !listeners.has('search-navigation')) listen('search-navigation', document, 'keydown', onSearchNavigationKey);
        if (wasActive && !searchNavigationActive) venusUtils.resetKeyboardSelectableElements();
    },

    // ----- links in rendered notes -----
    // Clicks on links in the container go to the component's methodName(url) instead of navigating.
    attachLinkInterceptor(containerId, ref, methodName) {
        const container = byId(containerId);
        if (!container) return;
        unlisten('links:' + containerId);
        listen('links:' + containerId, container, 'click', e => {
            const link = e.target.closest('a[href]');
            if (!link || !container.contains(link)) return;
            e.preventDefault();
            call(ref, methodName, link.href);
        });
    },
    detachLinkInterceptor(containerId) { unlisten('links:' + containerId); },
    // External links in the section open through OnExternalLinkClicked(url).
    addExternalLinkClickHandler(selector, ref) {
        const section = document.querySelector(selector);
        if (!section) return;
        unlisten('external:' + selector);
        listen('external:' + selector, section, 'click', e => {
            const link = e.target.closest('a[href]');
            if (!link || !isExternalUrl(link.getAttribute('href'))) return;
            e.preventDefault();
            call(ref, 'OnExternalLinkClicked', link.href);
        });
    },
    // Recognized thought names (span.recognized-text) open their thought through
    // OnRecognizedTextClicked(thoughtId); mentions of the thought itself do nothing.
    addClickHandlerToRecognizedText(selector, thoughtId, ref) {
        const section = document.querySelector(selector);
        if (!section) return;
        unlisten('recognized:' + selector);
        listen('recognized:' + selector, section, 'click', e => {
            const span = e.target.closest('span.recognized-text[data-thought-id]');
            if (!span || span.dataset.thoughtId === thoughtId) return;
            e.preventDefault();
            call(ref, 'OnRecognizedTextClicked', span.dataset.thoughtId);
        });
    },
    // A right click on a mention of the thought itself offers to link it:
    // OnSelfMentionContextMenu(sourceThoughtId, sourceLineNum, phrase, x, y).
    addContextMenuHandlerToSelfMentions(selector, thoughtId, ref) {
        const section = document.querySelector(selector);
        if (!section) return;
        unlisten('self-mentions:' + selector);
        listen('self-mentions:' + selector, section, 'contextmenu', e => {
            const span = e.target.closest(`span.recognized-text[data-thought-id="${CSS.escape(thoughtId)}"][data-source-thought-id]`);
            if (!span) return;
            e.preventDefault();
            call(ref, 'OnSelfMentionContextMenu', span.dataset.sourceThoughtId, parseInt(span.dataset.sourceLineNum, 10) || 0, span.textContent, e.clientX, e.clientY);
        });
    },

    // ----- mentions and attachments sections -----
    // The section's links and recognized names (not those of the thought itself) join the keyboard selection.
    addKeyboardSelectableToMentionLinks(selector, thoughtId) {
        document.querySelectorAll(selector).forEach(section => {
            section.querySelectorAll('a[href], span.recognized-text[data-thought-id]').forEach(el => {
                if (el.dataset.thoughtId === thoughtId) return;
                el.setAttribute('keyboard-selectable', '');
            });
        });
    },
    setupMentionsSectionKeyboardHandler(selector, ref) {
        const section = document.querySelector(selector);
        if (!section) return;
        unlisten('mentions:' + selector);
        listen('mentions:' + selector, section, 'keydown', sectionKeyboardHandler(section, () => call(ref, 'OnNavigateUpFromMentions'), null));
    },
    removeMentionsSectionKeyboardHandler(selector) { unlisten('mentions:' + selector); },
    clearMentionsKeyboardSelection() {
        document.querySelectorAll('.mentions-section .keyboard-selected').forEach(el => el.classList.remove('keyboard-selected'));
    },
    addKeyboardSelectableToAttachments(selector) {
        document.querySelector(selector)?.querySelectorAll('[data-attachment-id]').forEach(el => el.setAttribute('keyboard-selectable', ''));
    },
    setupAttachmentsSectionKeyboardHandler(selector, ref) {
        const section = document.querySelector(selector);
        if (!section) return;
        unlisten('attachments:' + selector);
        listen('attachments:' + selector, section, 'keydown', sectionKeyboardHandler(section,
            () => { markInSection(section, null); call(ref, 'OnNavigateUpFromAttachments'); },
            () => { markInSection(section, null); call(ref, 'OnNavigateDownFromAttachments'); }));
    },
    removeAttachmentsSectionKeyboardHandler(selector) { unlisten('attachments:' + selector); },
    focusAttachmentsSection(selector) {
        const section = document.querySelector(selector);
        if (!section) return;
        section.focus();
        markInSection(section, Array.from(section.querySelectorAll('[keyboard-selectable]')).find(isVisible));
    },
    focusAttachmentsSectionLast(selector) {
        const section = document.querySelector(selector);
        if (!section) return;
        section.focus();
        markInSection(section, Array.from(section.querySelectorAll('[keyboard-selectable]')).filter(isVisible).pop());
    },
    // The attachments follow the notes' text scale (percent).
    setAttachmentsScale(element, scalePercent) {
        if (element?.style) element.style.zoom = String((scalePercent || 100) / 100);
    },

    // ----- the content area -----
    // (entityId) or (entityType, entityId): the entity now shown; its saved position is restored once
    // its content is there.
    registerCurrentEntity(entityTypeOrId, entityId) {
        contentScroll.entityId = entityId ?? entityTypeOrId;
        contentScroll.pendingRestore = true;
        contentScroll.preRender = null;
    },
    saveCurrentScrollPosition() {
        const el = contentAreaInner();
        if (el && contentScroll.entityId) contentScroll.positions.set(contentScroll.entityId, el.scrollTop);
    },
    // The same entity is rendered again (a comment opened): its position is kept across that render.
    savePreRenderScrollPosition() {
        const el = contentAreaInner();
        if (el) contentScroll.preRender = el.scrollTop;
    },
    restoreScrollForCurrentEntity() {
        const el = contentAreaInner();
        if (!el) return;
        if (contentScroll.pendingRestore) {
            const top = contentScroll.positions.get(contentScroll.entityId) ?? 0;
            // The editor may not have its content yet; the restore waits for a render that has.
            if (top > 0 && el.scrollHeight - el.clientHeight < top) return;
            el.scrollTop = top;
            contentScroll.pendingRestore = false;
        } else if (contentScroll.preRender !== null) {
            el.scrollTop = contentScroll.preRender;
        }
        contentScroll.preRender = null;
    },
    // A click on the empty part of the content area (below the notes) puts the caret at the end of the notes.
    setupContentAreaClickToFocus(innerId) {
        const inner = byId(innerId);
        if (!inner) return;
        unlisten('content-click');
        listen('content-click', inner, 'click', e => {
            if (e.target !== inner) return;
            const editor = Array.from(inner.querySelectorAll('[contenteditable="true"]')).filter(isVisible).pop();
            if (!editor) return;
            editor.focus();
            const range = document.createRange();
            range.selectNodeContents(editor);
            range.collapse(false);
            const selection = window.getSelection();
            selection.removeAllRanges();
            selection.addRange(range);
        });
    },
    removeContentAreaClickToFocus() { unlisten('content-click'); },
    // Reports OnContentAreaHeightThresholdChanged(true) when the element gets lower than threshold px, false when not.
    observeContentAreaHeight(ref, id, threshold) {
        VulcanUtils.removeContentAreaHeightObserver();
        const el = byId(id);
        if (!el) return;
        let below = null;
        contentAreaHeightObserver = new ResizeObserver(() => {
            const now = el.getBoundingClientRect().height < threshold;
            if (now === below) return;
            below = now;
            call(ref, 'OnContentAreaHeightThresholdChanged', now);
        });
        contentAreaHeightObserver.observe(el);
    },
    removeContentAreaHeightObserver() {
        contentAreaHeightObserver?.disconnect();
        contentAreaHeightObserver = null;
    },
    // While notes are being written in (an AI preview), the content area follows their end.
    startScrolling() {
        cancelAnimationFrame(autoScrollFrame);
        const step = () => {
            const el = contentAreaInner();
            if (el) el.scrollTop = el.scrollHeight;
            autoScrollFrame = requestAnimationFrame(step);
        };
        step();
    },
    stopScrolling() {
        cancelAnimationFrame(autoScrollFrame);
        autoScrollFrame = 0;
    },

    // While something is dragged over the container, holding it near the top or bottom edge scrolls.
    setupDragScroll(containerId) {
        const container = byId(containerId);
        if (!container) return;
        unlisten('drag-scroll:' + containerId);
        listen('drag-scroll:' + containerId, container, 'dragover', e => {
            const r = container.getBoundingClientRect();
            const edge = Math.min(60, r.height / 4);
            if (e.clientY < r.top + edge) container.scrollTop -= Math.ceil((r.top + edge - e.clientY) / 4);
            else if (e.clientY > r.bottom - edge) container.scrollTop += Math.ceil((e.clientY - (r.bottom - edge)) / 4);
        });
    },
    cleanupDragScroll(containerId) { unlisten('drag-scroll:' + containerId); },

    // Prints a whole HTML document (a note, a to-do list) through a hidden frame; the title names the PDF.
    printHtmlContent(html, title) {
        const frame = document.createElement('iframe');
        frame.style.cssText = 'position:fixed;right:0;bottom:0;width:0;height:0;border:0;visibility:hidden';
        document.body.appendChild(frame);
        const doc = frame.contentDocument;
        doc.open();
        doc.write(html);
        doc.close();
        if (title) doc.title = title;
        const print = () => {
            const previousTitle = document.title;
            if (title) document.title = title;
            frame.contentWindow.focus();
            frame.contentWindow.print();
            document.title = previousTitle;
            setTimeout(() => frame.remove(), 1000);
        };
        if (doc.readyState === 'complete') setTimeout(print, 100);
        else frame.addEventListener('load', print, { once: true });
    },
};
