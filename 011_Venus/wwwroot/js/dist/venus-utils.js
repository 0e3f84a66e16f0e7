// Helpers for Venus components (VenusJS.VenusUtilsInvoke*), plainest working form.
const byId = id => (id ? document.getElementById(id) : null);
const selectableSelector = 'button:not([disabled]), a[href], [tabindex]:not([tabindex="-1"])';

// Keyboard navigation among the selectable elements of one container (dialog buttons, lists).
let selectable = [];
let selectedIndex = -1;
let selectionJustMade = false;
const navListeners = new Map();

function select(index) {
    if (index < 0 || index >= selectable.length) return;
    selectedIndex = index;
    selectionJustMade = true;
    selectable[index].focus();
    setTimeout(() => { selectionJustMade = false; }, 0);
}

// Drawers and dialogs that slide in from a side.
function slideTransform(position, open) {
    if (open) return 'translate(0, 0)';
    return { 0: 'translate(-100%, 0)', 1: 'translate(0, -100%)', 2: 'translate(100%, 0)', 3: 'translate(0, 100%)' }[position] ?? 'translate(0, 100%)';
}

// AnchorPoint (Venus.Model): Center, TopLeft, TopRight, BottomLeft, BottomRight, Left, Top, Right, Bottom.
function anchorOffset(anchor, width, height) {
    const x = [0.5, 0, 1, 0, 1, 0, 0.5, 1, 0.5][anchor] ?? 0;
    const y = [0.5, 0, 0, 1, 1, 0.5, 0, 0.5, 1][anchor] ?? 0;
    return { x: x * width, y: y * height };
}

function placeAt(el, anchor, x, y) {
    const r = el.getBoundingClientRect();
    const a = anchorOffset(anchor, r.width, r.height);
    el.style.position = 'fixed';
    el.style.left = (x - a.x) + 'px';
    el.style.top = (y - a.y) + 'px';
}

function clampOnScreen(el) {
    const r = el.getBoundingClientRect();
    if (r.right > window.innerWidth) el.style.left = Math.max(0, window.innerWidth - r.width) + 'px';
    if (r.bottom > window.innerHeight) el.style.top = Math.max(0, window.innerHeight - r.height) + 'px';
    if (r.left < 0) el.style.left = '0px';
    if (r.top < 0) el.style.top = '0px';
}

let popoversShowing = 0;
const menuNav = new Map();
const overflowMasks = new Map();

const sizeObservers = [];
let probeRef = null;

export const venusUtils = {
    updateKeyboardSelectableElements(containerId, reset) {
        const root = byId(containerId) || document;
        selectable = Array.from(root.querySelectorAll(selectableSelector));
        if (reset) selectedIndex = -1;
    },
    resetKeyboardSelectableElements() { selectedIndex = -1; },
    focusKeyboardSelectableElementByIndex(index, containerId) {
        if (containerId) venusUtils.updateKeyboardSelectableElements(containerId);
        select(index);
    },
    focusKeyboardSelectableElementById(id) { select(selectable.findIndex(el => el.id === id)); },
    selectFirstElementInGroup(groupId) {
        const first = byId(groupId)?.querySelector(selectableSelector);
        if (first) select(selectable.indexOf(first));
    },
    reselectCurrentKeyboardSelectableElement() { select(selectedIndex); },
    hasKeyboardSelection() { return selectedIndex >= 0; },
    wasKeyboardSelectionJustMade() { return selectionJustMade; },
    getCurrentKeyboardSelectionIndex() { return selectedIndex; },
    addKeyboardNavEventListener(containerId) {
        const root = byId(containerId);
        if (!root || navListeners.has(containerId)) return;
        const listener = e => {
            if (['ArrowDown', 'ArrowRight'].includes(e.key)) { select(Math.min(selectedIndex + 1, selectable.length - 1)); e.preventDefault(); }
            if (['ArrowUp', 'ArrowLeft'].includes(e.key)) { select(Math.max(selectedIndex - 1, 0)); e.preventDefault(); }
        };
        root.addEventListener('keydown', listener);
        navListeners.set(containerId, listener);
    },
    detachKeyboardNavEventListener(containerId) {
        byId(containerId)?.removeEventListener('keydown', navListeners.get(containerId));
        navListeners.delete(containerId);
    },

    // A click on the element itself (not on its content) calls the .NET method.
    registerTrueClickHandler(id, methodName, ref) {
        byId(id)?.addEventListener('click', e => { if (e.target === e.currentTarget) ref.invokeMethodAsync(methodName); });
    },
    // The pointer leaving the element calls the .NET method.
    registerHoverHandler(id, methodName, ref) {
        byId(id)?.addEventListener('mouseleave', () => ref.invokeMethodAsync(methodName));
    },

    slideDrawer(id, position, open) {
        const el = byId(id);
        if (!el) return;
        el.style.transition = 'transform 0.2s ease-out';
        el.style.transform = slideTransform(position, open);
    },
    // Sliding a drawer closed by touch: a downward (or sideways) swipe past a third of its size closes it.
    setupDrawerSlideHandler(id, position, overlayId, ref) {
        const el = byId(id);
        if (!el || el._venusSlide) return;
        let start = null;
        const down = e => { start = { x: e.touches[0].clientX, y: e.touches[0].clientY }; };
        const up = e => {
            if (!start) return;
            const t = e.changedTouches[0];
            const distance = position === 3 || position === 1 ? Math.abs(t.clientY - start.y) : Math.abs(t.clientX - start.x);
            const size = position === 3 || position === 1 ? el.offsetHeight : el.offsetWidth;
            start = null;
            if (distance > size / 3) ref.invokeMethodAsync('CloseDrawerWithAnimation');
        };
        el.addEventListener('touchstart', down, { passive: true });
        el.addEventListener('touchend', up);
        el._venusSlide = { down, up };
    },
    cleanupDrawerSlideHandler(id) {
        const el = byId(id);
        if (!el?._venusSlide) return;
        el.removeEventListener('touchstart', el._venusSlide.down);
        el.removeEventListener('touchend', el._venusSlide.up);
        delete el._venusSlide;
    },
    // Moves the element while its handle is dragged.
    setupDraggableElementWithHandle(id, handleId) {
        const el = byId(id), handle = byId(handleId);
        if (!el || !handle || handle._venusDrag) return;
        handle._venusDrag = true;
        handle.addEventListener('mousedown', e => {
            const startX = e.clientX - el.offsetLeft, startY = e.clientY - el.offsetTop;
            const move = m => { el.style.position = 'fixed'; el.style.left = (m.clientX - startX) + 'px'; el.style.top = (m.clientY - startY) + 'px'; };
            const stop = () => { document.removeEventListener('mousemove', move); document.removeEventListener('mouseup', stop); };
            document.addEventListener('mousemove', move);
            document.addEventListener('mouseup', stop);
        });
    },

    setBaseFontSize(px) { document.documentElement.style.fontSize = px + 'px'; },
    // Only iOS Safari needs its click behaviour changed; other browsers need nothing.
    installIosSafariClickInterceptor() { },
    playVideoFullscreenOnStart(id) {
        const video = byId(id);
        if (!video) return;
        video.addEventListener('play', () => video.requestFullscreen?.().catch(() => { }), { once: true });
    },
    putElementUnderContentRoot(id) {
        const el = byId(id);
        if (el && el.parentElement !== document.body) document.body.appendChild(el);
    },
    removeElementFromDom(id) { byId(id)?.remove(); },

    registerVenusProbeDotNetHandler(ref) { probeRef = ref; },
    hideVisibleHintElements() {
        document.querySelectorAll('.hint').forEach(el => { el.style.display = 'none'; });
    },
    cursorMoved(x, y) { document.dispatchEvent(new CustomEvent('venus-cursor-moved', { detail: { x, y } })); },
    cleanupTabDragDrop(id) { },

    // Reports the rectangles of the elements with the class to the .NET method whenever their size changes.
    startSizeMonitoringByClass(className, methodName, ref, debounceMs) {
        let timer = null;
        const report = () => {
            clearTimeout(timer);
            timer = setTimeout(() => {
                const rects = Array.from(document.getElementsByClassName(className)).map(el => {
                    const r = el.getBoundingClientRect();
                    return { id: el.id, className, left: Math.round(r.left), top: Math.round(r.top), width: Math.round(r.width), height: Math.round(r.height) };
                });
                ref.invokeMethodAsync(methodName, rects, window.devicePixelRatio || 1);
            }, debounceMs || 0);
        };
        const observer = new ResizeObserver(report);
        Array.from(document.getElementsByClassName(className)).forEach(el => observer.observe(el));
        sizeObservers.push(observer);
    },
    disposeAllSizeMonitoringObservers() { sizeObservers.splice(0).forEach(o => o.disconnect()); },

    // Menus and popovers: placed at a point or against another element, kept on screen.
    placeElementAnchorPoint(id, anchor, x, y, offsetX, offsetY, keepOnScreen, isPhone, skipKeepOnScreen) {
        const el = byId(id);
        if (!el) return;
        placeAt(el, anchor, x + (offsetX || 0), y + (offsetY || 0));
        if (keepOnScreen && !skipKeepOnScreen) clampOnScreen(el);
    },
    alignElementAnchorPoints(targetId, id, targetAnchor, anchor, offsetX, offsetY, keepOnScreen) {
        const target = byId(targetId), el = byId(id);
        if (!target || !el) return;
        const r = target.getBoundingClientRect();
        const a = anchorOffset(targetAnchor, r.width, r.height);
        placeAt(el, anchor, r.left + a.x + (offsetX || 0), r.top + a.y + (offsetY || 0));
        if (keepOnScreen) clampOnScreen(el);
    },
    keepOnScreen(id) { const el = byId(id); if (el) clampOnScreen(el); },
    matchMenuWidthToButton(buttonId, menuId) {
        const button = byId(buttonId), menu = byId(menuId);
        if (button && menu) menu.style.minWidth = button.getBoundingClientRect().width + 'px';
    },
    positionSubmenu(id) { const el = byId(id); if (el) clampOnScreen(el); },
    // The element goes away as soon as the element it depends on is no longer in the page.
    enforceExistenceDependence(id, dependsOnId) {
        const observer = new MutationObserver(() => {
            if (!byId(dependsOnId)) { byId(id)?.remove(); observer.disconnect(); }
            else if (!byId(id)) observer.disconnect();
        });
        observer.observe(document.body, { childList: true, subtree: true });
    },
    pushPopoverShowing() { popoversShowing++; },
    popPopoverShowing() { popoversShowing = Math.max(0, popoversShowing - 1); },
    setupMenuKeyboardNav(id) {
        const el = byId(id);
        if (!el || menuNav.has(id)) return;
        const listener = e => {
            const items = Array.from(el.querySelectorAll(selectableSelector));
            const i = items.indexOf(document.activeElement);
            if (e.key === 'ArrowDown') { items[Math.min(i + 1, items.length - 1)]?.focus(); e.preventDefault(); }
            if (e.key === 'ArrowUp') { items[Math.max(i - 1, 0)]?.focus(); e.preventDefault(); }
        };
        el.addEventListener('keydown', listener);
        menuNav.set(id, listener);
    },
    cleanupMenuKeyboardNav(id) {
        byId(id)?.removeEventListener('keydown', menuNav.get(id));
        menuNav.delete(id);
    },
    // A toolbar whose buttons overflow gets the class "overflowing" (for its fade mask).
    setupToolbarOverflowMask(id) {
        const el = byId(id);
        if (!el || overflowMasks.has(id)) return;
        const update = () => el.classList.toggle('overflowing', el.scrollWidth > el.clientWidth || el.scrollHeight > el.clientHeight);
        const observer = new ResizeObserver(update);
        observer.observe(el);
        el.addEventListener('scroll', update);
        overflowMasks.set(id, { observer, update });
        update();
    },
    disposeToolbarOverflowMask(id) {
        const mask = overflowMasks.get(id);
        if (!mask) return;
        mask.observer.disconnect();
        byId(id)?.removeEventListener('scroll', mask.update);
        overflowMasks.delete(id);
    },
};
