// Helpers for Venus components and the pages built on them (VenusJS.VenusUtilsInvoke*).
const byId = id => (id ? document.getElementById(id) : null);
const isVisible = el => !!el && el.isConnected && el.getClientRects().length > 0;
const margin = 8;

function call(ref, method, ...args) {
    if (!ref) return Promise.resolve();
    return ref.invokeMethodAsync(method, ...args).catch(error => console.error(`venusUtils: ${method} failed: ${error?.message ?? error}`));
}

// ---------------------------------------------------------------------------------------------
// Keyboard selection: elements marked keyboard-selectable, in one scope (a container, else the page),
// one of them marked keyboard-selected. The focus stays where it is (usually a search input);
// arrow keys move the mark and Enter clicks the marked element.
// ---------------------------------------------------------------------------------------------
const selection = { scopeId: null, elements: [], index: -1, selected: null, madeByKeyboardAt: 0 };
const navListeners = new Map();

function selectionRoot() {
    if (!selection.scopeId) return document;
    const root = byId(selection.scopeId);
    if (root) return root;
    selection.scopeId = null;
    return document;
}

function scanSelectable() {
    selection.elements = Array.from(selectionRoot().querySelectorAll('[keyboard-selectable]')).filter(isVisible);
    selection.index = selection.selected ? selection.elements.indexOf(selection.selected) : -1;
    if (selection.index < 0) selection.selected = null;
}

function clearSelectionMark() {
    selection.selected?.classList.remove('keyboard-selected');
    document.querySelectorAll('.keyboard-selected').forEach(el => el.classList.remove('keyboard-selected'));
}

function selectAt(index, scroll = true) {
    if (index < 0 || index >= selection.elements.length) return false;
    clearSelectionMark();
    selection.index = index;
    selection.selected = selection.elements[index];
    selection.selected.classList.add('keyboard-selected');
    if (scroll) selection.selected.scrollIntoView({ block: 'nearest' });
    return true;
}

function resetSelection() {
    clearSelectionMark();
    selection.index = -1;
    selection.selected = null;
}

function isInButtonRow(el) {
    return !!el?.closest?.('[keyboard-selectable-button-row]');
}

// Moves the mark by step (wrapping), or activates the marked element; true when the key was used.
function handleNavigationKey(e, element, ref) {
    const horizontal = isInButtonRow(element);
    const next = e.key === 'ArrowDown' || (horizontal && e.key === 'ArrowRight');
    const previous = e.key === 'ArrowUp' || (horizontal && e.key === 'ArrowLeft');
    if (e.key === 'Tab' && ref) {
        e.preventDefault();
        call(ref, e.shiftKey ? 'OnShiftTabKeyPressedAsync' : 'OnTabKeyPressedAsync');
        return true;
    }
    if (next || previous) {
        if (e.altKey || e.ctrlKey || e.metaKey) return false;
        if (selection.elements.length === 0 || !selection.elements.every(el => el.isConnected)) scanSelectable();
        const count = selection.elements.length;
        if (count === 0) return false;
        const from = selection.index < 0 ? (next ? -1 : count) : selection.index;
        selectAt((from + (next ? 1 : -1) + count) % count);
        e.preventDefault();
        return true;
    }
    const activates = e.key === 'Enter' || (e.key === ' ' && horizontal);
    if (activates && !e.ctrlKey && !e.metaKey && selection.selected?.isConnected) {
        e.preventDefault();
        // The component's own Enter handling (create from the typed text) must not run as well.
        e.stopPropagation();
        selection.madeByKeyboardAt = Date.now();
        selection.selected.click();
        return true;
    }
    return false;
}

// ---------------------------------------------------------------------------------------------
// Placement of menus, popovers and dialogs. AnchorPoint: Center, TopLeft, TopRight, BottomLeft,
// BottomRight, Left, Top, Right, Bottom.
// ---------------------------------------------------------------------------------------------
function anchorOffset(anchor, width, height) {
    const x = [0.5, 0, 1, 0, 1, 0, 0.5, 1, 0.5][anchor] ?? 0;
    const y = [0.5, 0, 0, 1, 1, 0.5, 0, 0.5, 1][anchor] ?? 0;
    return { x: x * width, y: y * height };
}

// The anchor on the other side horizontally (flipX) or vertically (flipY).
function mirrorAnchor(anchor, flipX, flipY) {
    const x = [1, 0, 2, 0, 2, 0, 1, 2, 1][anchor] ?? 0, y = [1, 0, 0, 2, 2, 1, 0, 1, 2][anchor] ?? 0;
    const nx = flipX ? 2 - x : x, ny = flipY ? 2 - y : y;
    const table = { '11': 0, '00': 1, '20': 2, '02': 3, '22': 4, '01': 5, '10': 6, '21': 7, '12': 8 };
    return table[`${nx}${ny}`];
}

// Moves the element so that its top-left corner is at (x, y) in the viewport, whatever its positioning.
function moveTo(el, x, y) {
    const style = getComputedStyle(el);
    if (style.position === 'static') el.style.position = 'relative';
    const rect = el.getBoundingClientRect();
    const left = parseFloat(style.left) || 0, top = parseFloat(style.top) || 0;
    el.style.right = 'auto';
    el.style.bottom = 'auto';
    el.style.left = (left + x - rect.left) + 'px';
    el.style.top = (top + y - rect.top) + 'px';
}

function overflowOf(rect) {
    return {
        right: rect.right > window.innerWidth - margin, left: rect.left < margin,
        bottom: rect.bottom > window.innerHeight - margin, top: rect.top < margin,
    };
}

function clampOnScreen(el) {
    const r = el.getBoundingClientRect();
    let x = r.left, y = r.top;
    if (r.right > window.innerWidth - margin) x = window.innerWidth - margin - r.width;
    if (x < margin) x = margin;
    if (r.bottom > window.innerHeight - margin) y = window.innerHeight - margin - r.height;
    if (y < margin) y = margin;
    if (x !== r.left || y !== r.top) moveTo(el, x, y);
}

// Menus and popovers are rendered invisible and shown once placed.
function reveal(el) {
    el.classList.remove('invisible', 'opacity-0');
    el.style.visibility = '';
}

function placeAnchorAt(el, anchor, x, y) {
    const r = el.getBoundingClientRect();
    const a = anchorOffset(anchor, r.width, r.height);
    moveTo(el, x - a.x, y - a.y);
}

// ---------------------------------------------------------------------------------------------
// Drawers: Position Left 0, Right 1, Top 2, Bottom 3 (BaseDialog.Position, Drawer.Position). A drawer
// rests off screen by its side property (Drawer: left/right/top/bottom -100%; a bottom-sheet dialog:
// top 100%) and slides in when that property goes to 0.
// ---------------------------------------------------------------------------------------------
const drawerSlides = new Map();

function drawerSide(el, position) {
    if (position === 0) return { property: 'left', sign: -1 };
    if (position === 1) return { property: 'right', sign: -1 };
    if (position === 2) return { property: 'top', sign: -1 };
    return el.style.bottom !== '' ? { property: 'bottom', sign: -1 } : { property: 'top', sign: 1 };
}

// distance: how far from open toward closed, in px or as a css length.
function setDrawerOffset(el, position, distance) {
    const side = drawerSide(el, position);
    const value = typeof distance === 'number' ? side.sign * distance + 'px' : (side.sign < 0 ? '-' : '') + distance;
    el.style[side.property] = distance === 0 ? '0px' : value;
}

// A touch that starts in content that can still scroll toward the drawer's closing side scrolls it instead.
function canScrollToward(target, root, position) {
    for (let el = target; el && el !== root.parentElement; el = el.parentElement) {
        const style = getComputedStyle(el);
        if (position === 3 && /(auto|scroll)/.test(style.overflowY) && el.scrollTop > 0) return true;
        if (position === 2 && /(auto|scroll)/.test(style.overflowY) && el.scrollTop + el.clientHeight < el.scrollHeight - 1) return true;
        if (position === 0 && /(auto|scroll)/.test(style.overflowX) && el.scrollLeft + el.clientWidth < el.scrollWidth - 1) return true;
        if (position === 1 && /(auto|scroll)/.test(style.overflowX) && el.scrollLeft > 0) return true;
        if (el === root) break;
    }
    return false;
}

function removeDrawerSlide(id) {
    const entry = drawerSlides.get(id);
    if (!entry) return;
    entry.el.removeEventListener('touchstart', entry.start);
    entry.el.removeEventListener('touchmove', entry.move);
    entry.el.removeEventListener('touchend', entry.end);
    entry.el.removeEventListener('touchcancel', entry.end);
    drawerSlides.delete(id);
}

// ---------------------------------------------------------------------------------------------
// Vertical swipes that show and hide the phone search sheet (SearchSheet).
// ---------------------------------------------------------------------------------------------
const searchGestures = new Map();

function animateTransform(el, transform, done) {
    el.style.transition = 'transform 200ms ease-out';
    el.style.transform = transform;
    let finished = false;
    const finish = () => {
        if (finished) return;
        finished = true;
        el.style.transition = '';
        done?.();
    };
    el.addEventListener('transitionend', finish, { once: true });
    setTimeout(finish, 260);
}

function scrollableAncestorCanScrollDown(target, root) {
    for (let el = target; el && el !== root; el = el.parentElement) {
        if (/(auto|scroll)/.test(getComputedStyle(el).overflowY) && el.scrollTop + el.clientHeight < el.scrollHeight - 1) return true;
    }
    return false;
}

// Touch tracking shared by the two sheet gestures: follows one finger, commits to a vertical move.
function verticalDrag(target, { canStart, onMove, onEnd }) {
    let start = null, active = false;
    const handlers = {
        touchstart: e => {
            if (e.touches.length !== 1 || !canStart(e)) { start = null; return; }
            start = { x: e.touches[0].clientX, y: e.touches[0].clientY, t: Date.now() };
            active = false;
        },
        touchmove: e => {
            if (!start) return;
            const dx = e.touches[0].clientX - start.x, dy = e.touches[0].clientY - start.y;
            if (!active) {
                if (Math.abs(dy) < 12) return;
                if (Math.abs(dy) < 2 * Math.abs(dx) || !onMove(dy, true)) { start = null; return; }
                active = true;
            }
            if (e.cancelable) e.preventDefault();
            onMove(dy, false);
        },
        touchend: e => {
            if (!start) return;
            const dy = (e.changedTouches[0]?.clientY ?? start.y) - start.y;
            const velocity = dy / Math.max(1, Date.now() - start.t);
            if (active) onEnd(dy, velocity);
            start = null;
            active = false;
        },
    };
    handlers.touchcancel = () => { if (active) onEnd(0, 0); start = null; active = false; };
    for (const [name, handler] of Object.entries(handlers)) target.addEventListener(name, handler, { passive: name !== 'touchmove' });
    return () => { for (const [name, handler] of Object.entries(handlers)) target.removeEventListener(name, handler); };
}

// ---------------------------------------------------------------------------------------------
// Dragging tabs (TabBarWidget, VerticalTabBarWidget). Tabs are the .tab-item elements (id "tab-<id>")
// of the bar element; lock-y-drag tabs move along x, lock-x-drag tabs along y. Passing another tab's
// middle reorders (ReorderTabs); leaving the drag area floats the tab (StartFloatingTab) until it is
// back (StopFloatingTab); letting go ends the drag (DragEnded), after which clearTabTransforms runs.
// ---------------------------------------------------------------------------------------------
const tabDragAreas = new Map();
let activeTabDrag = null;
let probeRef = null;

function tabIdOf(el) { return el.id.startsWith('tab-') ? el.id.slice(4) : el.id; }

function tabAreaRect(area) {
    return (byId(area.dragAreaId) || byId(Array.from(area.instanceIds)[0]))?.getBoundingClientRect();
}

function moveTabDrag(x, y) {
    const drag = activeTabDrag;
    if (!drag) return;
    const area = tabDragAreas.get(drag.dragAreaId);
    const el = drag.el;
    if (!el.isConnected) {
        const again = document.getElementById(el.id);
        if (!again) return;
        drag.el = again;
        return moveTabDrag(x, y);
    }
    const along = drag.axis === 'x' ? x : y;
    const current = drag.translate;
    const rect = el.getBoundingClientRect();
    const natural = (drag.axis === 'x' ? rect.left : rect.top) - current;
    drag.translate = along - drag.grabOffset - natural;
    el.style.transform = drag.axis === 'x' ? `translateX(${drag.translate}px)` : `translateY(${drag.translate}px)`;

    const areaRect = tabAreaRect(area);
    const outside = !!areaRect && (x < areaRect.left || x > areaRect.right || y < areaRect.top || y > areaRect.bottom);
    if (outside !== drag.floating) {
        drag.floating = outside;
        call(area.ref, outside ? 'StartFloatingTab' : 'StopFloatingTab', drag.tabId);
    }
    if (outside || drag.pendingReorder) return;

    const tabs = Array.from(drag.bar.querySelectorAll('.tab-item')).filter(t => t !== el && isVisible(t));
    const order = Array.from(drag.bar.querySelectorAll('.tab-item'));
    for (const target of tabs) {
        const r = target.getBoundingClientRect();
        const lo = drag.axis === 'x' ? r.left : r.top, hi = drag.axis === 'x' ? r.right : r.bottom;
        if (along < lo || along > hi) continue;
        const middle = (lo + hi) / 2;
        const targetIsAfter = order.indexOf(target) > order.indexOf(el);
        if (targetIsAfter && along > middle) requestReorder(area, target, 'after');
        else if (!targetIsAfter && along < middle) requestReorder(area, target, 'before');
        break;
    }
}

function requestReorder(area, target, position) {
    const drag = activeTabDrag;
    drag.pendingReorder = true;
    call(area.ref, 'ReorderTabs', drag.tabId, tabIdOf(target), position).finally(() => {
        // The re-render that moves the tab comes after the call; the next move measures it.
        requestAnimationFrame(() => { if (activeTabDrag === drag) drag.pendingReorder = false; });
    });
}

function endTabDrag() {
    const drag = activeTabDrag;
    if (!drag) return;
    activeTabDrag = null;
    document.removeEventListener('pointermove', drag.onMove);
    document.removeEventListener('pointerup', drag.onUp);
    document.removeEventListener('pointercancel', drag.onUp);
    const area = tabDragAreas.get(drag.dragAreaId);
    if (probeRef) call(probeRef, 'ReleaseCursorTracking');
    // The click that ends a drag must not also select the tab.
    const swallowClick = e => { e.stopPropagation(); e.preventDefault(); };
    window.addEventListener('click', swallowClick, { capture: true, once: true });
    setTimeout(() => window.removeEventListener('click', swallowClick, { capture: true }), 50);
    if (area) call(area.ref, 'DragEnded', drag.tabId);
    else venusUtils.clearTabTransforms(drag.dragAreaId);
}

function startTabDrag(area, bar, tab, e) {
    const axis = tab.classList.contains('lock-x-drag') ? 'y' : 'x';
    const rect = tab.getBoundingClientRect();
    const onMove = m => moveTabDrag(m.clientX, m.clientY);
    const onUp = () => endTabDrag();
    activeTabDrag = {
        dragAreaId: area.dragAreaId, bar, el: tab, tabId: tabIdOf(tab), axis, translate: 0, floating: false, pendingReorder: false,
        grabOffset: axis === 'x' ? e.clientX - rect.left : e.clientY - rect.top, onMove, onUp,
    };
    tab.style.transition = 'none';
    tab.style.position = 'relative';
    tab.style.zIndex = '10';
    document.addEventListener('pointermove', onMove);
    document.addEventListener('pointerup', onUp);
    document.addEventListener('pointercancel', onUp);
    if (probeRef) call(probeRef, 'RequestCursorTracking');
    call(area.ref, 'DragStarted', activeTabDrag.tabId);
}

// ---------------------------------------------------------------------------------------------
// Other shared state.
// ---------------------------------------------------------------------------------------------
let popoversShowing = 0;
const menuNavs = new Map();
const overflowMasks = new Map();
const sizeObservers = [];
const existenceObservers = new Map();
const sizingObservers = new Map();
const horizontalScrollGuards = new Map();
const toolbarDoubleClicks = new Map();
let contentAreaPullUp = null;

// Breakpoints of the data-sizing classes (Tailwind container queries), in px.
const sizingBreakpoints = { xs: 320, sm: 384, md: 448, lg: 512, xl: 576, '2xl': 672, '3xl': 768, '4xl': 896, '5xl': 1024, '6xl': 1152, '7xl': 1280 };

function applySizingClasses(target, width) {
    const spec = target.getAttribute('data-sizing') || '';
    const applied = target._venusSizing || [];
    const wanted = [];
    // Later (wider) breakpoints win over earlier ones for the same property, as in Tailwind.
    for (const token of spec.split(/\s+/).filter(Boolean)) {
        const colon = token.indexOf(':');
        const prefix = colon > 0 ? token.slice(0, colon) : null;
        if (prefix && !(prefix in sizingBreakpoints)) continue;
        if (!prefix || width >= sizingBreakpoints[prefix]) wanted.push(prefix ? token.slice(colon + 1) : token);
    }
    const byProperty = new Map();
    for (const cls of wanted) byProperty.set(cls.replace(/-[^-]+$/, '').replace(/^(hidden|block|inline|flex|grid|inline-block|inline-flex|contents)$/, 'display'), cls);
    const final = Array.from(new Set(byProperty.values()));
    applied.filter(cls => !final.includes(cls)).forEach(cls => target.classList.remove(cls));
    final.forEach(cls => target.classList.add(cls));
    target._venusSizing = final;
}

// Colour themes: the --vapp-* (application) and --vusr-* (user content) variables hold "r g b".
function mix(a, b, t) { return a.map((v, i) => Math.round(v + (b[i] - v) * t)); }
function luminance([r, g, b]) { return (0.299 * r + 0.587 * g + 0.114 * b) / 255; }
function rgbText(c) { return c.join(' '); }

function paletteFrom(bg, fg, accent) {
    const dark = luminance(bg) < 0.5;
    const lift = dark ? [255, 255, 255] : [0, 0, 0];
    const onAccent = luminance(accent) > 0.6 ? [0, 0, 0] : [255, 255, 255];
    return {
        'bg-app': bg, 'surface': bg, 'surface-1': bg, 'surface-2': mix(bg, lift, 0.04), 'surface-3': mix(bg, lift, 0.08),
        'elevated-1': mix(bg, lift, 0.06), 'elevated-2': mix(bg, lift, 0.1), 'elevated-3': mix(bg, lift, 0.14), 'elevated-4': mix(bg, lift, 0.18),
        'bg-secondary': mix(bg, lift, 0.05), 'hover': mix(bg, fg, 0.08), 'btn': mix(bg, fg, 0.06), 'btn-hover': mix(bg, fg, 0.12),
        'btn-active': mix(bg, fg, 0.2), 'btn-selected': mix(bg, accent, 0.25), 'surface-selected': mix(bg, accent, 0.2),
        'border': mix(bg, fg, 0.15), 'border-default': mix(bg, fg, 0.15), 'border-subtle': mix(bg, fg, 0.08), 'border-light': mix(bg, fg, 0.1),
        'border-strong': mix(bg, fg, 0.3), 'border-focus': accent,
        'text-primary': fg, 'text-secondary': mix(fg, bg, 0.25), 'text-muted': mix(fg, bg, 0.45), 'text-dim': mix(fg, bg, 0.6),
        'text-on-accent': onAccent, 'icon': mix(fg, bg, 0.25), 'icon-hover': fg, 'icon-active': accent, 'icon-dim': mix(fg, bg, 0.5),
        'accent': accent, 'accent-primary': accent, 'accent-primary-hover': mix(accent, lift, 0.15), 'primary': accent,
        'scrollbar-thumb': mix(bg, fg, 0.25), 'scrollbar-thumb-hover': mix(bg, fg, 0.4),
        'btn-bg-hover': mix(bg, fg, 0.12), 'btn-bg-active': mix(bg, fg, 0.2), 'btn-active-text': fg, 'text': fg,
        'surface-2-mediumlight': mix(bg, lift, 0.06), 'surface-translucent': bg, 'accent-secondary': mix(accent, fg, 0.3),
        'accent-decorative': mix(accent, bg, 0.4), 'shadow-elevated': dark ? [0, 0, 0] : mix(bg, [0, 0, 0], 0.3),
    };
}

// The colour variables set here, by prefix, so that they can be taken away again.
const setCssVars = { vapp: new Set(), vusr: new Set() };

function applyCssVars(prefix, palette) {
    const style = document.documentElement.style;
    for (const [name, color] of Object.entries(palette)) {
        style.setProperty(`--${prefix}-${name}`, rgbText(color));
        setCssVars[prefix].add(`--${prefix}-${name}`);
    }
}

// The accent of a two-colour theme: the page's own accent, else the text colour.
function currentAccent(prefix, fallback) {
    const text = getComputedStyle(document.documentElement).getPropertyValue(`--${prefix}-accent-primary`).trim();
    const parts = text.split(/[\s,]+/).map(Number);
    return parts.length === 3 && parts.every(n => !isNaN(n)) ? parts : fallback;
}

function highlightTextIn(root, query, className) {
    const needle = query.toLowerCase();
    const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT, {
        acceptNode: node => (node.parentElement?.closest('script, style, mark') ? NodeFilter.FILTER_REJECT : NodeFilter.FILTER_ACCEPT),
    });
    const nodes = [];
    while (walker.nextNode()) nodes.push(walker.currentNode);
    for (const node of nodes) {
        const text = node.nodeValue;
        const lower = text.toLowerCase();
        let at = lower.indexOf(needle);
        if (at < 0) continue;
        const fragment = document.createDocumentFragment();
        let from = 0;
        while (at >= 0) {
            fragment.appendChild(document.createTextNode(text.slice(from, at)));
            const mark = document.createElement('mark');
            mark.className = className;
            mark.textContent = text.slice(at, at + needle.length);
            fragment.appendChild(mark);
            from = at + needle.length;
            at = lower.indexOf(needle, from);
        }
        fragment.appendChild(document.createTextNode(text.slice(from)));
        node.parentNode.replaceChild(fragment, node);
    }
}

export const venusUtils = {
    // ----- keyboard selection -----
    // With a container id the selection is scoped to it; (null, true) goes back to the whole page and
    // clears the selection; with no arguments the current scope is scanned again.
    updateKeyboardSelectableElements(containerId, reset) {
        if (containerId !== undefined) selection.scopeId = containerId || null;
        if (reset) resetSelection();
        scanSelectable();
    },
    resetKeyboardSelectableElements() { resetSelection(); },
    focusKeyboardSelectableElementByIndex(index, containerId) {
        if (containerId) selection.scopeId = containerId;
        scanSelectable();
        selectAt(index);
    },
    // The element is named by its keyboard-selectable-id (CompactButton.KeyboardSelectableId) or its id.
    focusKeyboardSelectableElementById(id) {
        const find = () => selection.elements.findIndex(el => el.getAttribute('keyboard-selectable-id') === id || el.id === id);
        let index = find();
        if (index < 0) {
            scanSelectable();
            index = find();
        }
        selectAt(index);
    },
    // Marks the first selectable element of the keyboard-selectable-group at groupIndex (the whole scope
    // when it has no groups).
    selectFirstElementInGroup(groupIndex, containerId) {
        if (containerId) selection.scopeId = containerId;
        scanSelectable();
        const groups = Array.from(selectionRoot().querySelectorAll('[keyboard-selectable-group]')).filter(isVisible);
        const group = groups.length > 0 ? groups[groupIndex ?? 0] : (groupIndex ?? 0) === 0 ? selectionRoot() : null;
        if (!group) return;
        const index = selection.elements.findIndex(el => group.contains(el));
        if (index >= 0) selectAt(index);
    },
    // After a re-render the marked element may have lost its class or been replaced: mark it again.
    reselectCurrentKeyboardSelectableElement(scrollIntoView) {
        if (selection.index < 0) return;
        const index = selection.selected?.isConnected ? selection.elements.indexOf(selection.selected) : -1;
        if (index < 0) scanSelectable();
        selectAt(index >= 0 ? index : Math.min(selection.index, selection.elements.length - 1), !!scrollIntoView);
    },
    hasKeyboardSelection() { return selection.index >= 0 && !!selection.selected?.isConnected; },
    getCurrentKeyboardSelectionIndex() { return selection.index; },
    // True when the click being handled came from Enter on a keyboard selection (and asks only once).
    wasKeyboardSelectionJustMade() {
        const recent = Date.now() - selection.madeByKeyboardAt < 1000;
        selection.madeByKeyboardAt = 0;
        return recent;
    },
    // Arrow keys in the element (a search input, a button row) move the selection, Enter (Space in a
    // button row) clicks it; with a component reference, Tab and Shift+Tab call its
    // OnTabKeyPressedAsync and OnShiftTabKeyPressedAsync.
    addKeyboardNavEventListener(elementId, ref) {
        const el = byId(elementId);
        if (!el) return;
        const existing = navListeners.get(elementId);
        if (existing && existing.el === el) {
            existing.ref = ref ?? null;
            return;
        }
        if (existing) existing.el.removeEventListener('keydown', existing.listener);
        const entry = { el, ref: ref ?? null };
        entry.listener = e => handleNavigationKey(e, el, entry.ref);
        el.addEventListener('keydown', entry.listener);
        navListeners.set(elementId, entry);
    },
    detachKeyboardNavEventListener(elementId) {
        const entry = navListeners.get(elementId);
        if (!entry) return;
        entry.el.removeEventListener('keydown', entry.listener);
        navListeners.delete(elementId);
    },

    // ----- clicks and hovers on dialog backgrounds -----
    // A click that both starts and ends on the element itself (not on its content) calls methodName.
    registerTrueClickHandler(id, methodName, ref) {
        const el = byId(id);
        if (!el) return;
        if (el._venusTrueClick) {
            Object.assign(el._venusTrueClick, { methodName, ref });
            return;
        }
        const state = { methodName, ref, downOnSelf: false };
        el.addEventListener('pointerdown', e => { state.downOnSelf = e.target === el; });
        el.addEventListener('click', e => {
            if (e.target === el && state.downOnSelf) call(state.ref, state.methodName);
            state.downOnSelf = false;
        });
        el._venusTrueClick = state;
    },
    // The pointer moving from the element's content onto its background calls methodName (once).
    registerHoverHandler(id, methodName, ref) {
        const el = byId(id);
        if (!el) return;
        if (el._venusHover) {
            Object.assign(el._venusHover, { methodName, ref });
            return;
        }
        const state = { methodName, ref, wasInside: false, called: false };
        el.addEventListener('pointerover', e => {
            if (e.pointerType === 'touch') return;
            if (e.target !== el) { state.wasInside = true; return; }
            if (state.wasInside && !state.called && popoversShowing === 0) {
                state.called = true;
                call(state.ref, state.methodName).finally(() => { state.called = false; state.wasInside = false; });
            }
        });
        el._venusHover = state;
    },

    // ----- drawers and bottom sheets -----
    slideDrawer(id, position, open) {
        const el = byId(id);
        if (!el) return;
        const side = drawerSide(el, position);
        if (!el.style.transition) el.style.transition = `${side.property} 150ms ease-out`;
        setDrawerOffset(el, position, open ? 0 : '100%');
    },
    // The drawer follows a finger that pulls it toward its side; let go past a third of its size, it
    // closes through the component's CloseDrawerWithAnimation, else it slides back. The background
    // overlay fades as it goes. Called again after renders: only the newest reference is kept.
    setupDrawerSlideHandler(id, position, overlayId, ref) {
        const el = byId(id);
        if (!el) return;
        const existing = drawerSlides.get(id);
        if (existing && existing.el === el) {
            Object.assign(existing, { position, overlayId, ref });
            return;
        }
        removeDrawerSlide(id);
        const entry = { el, position, overlayId, ref, start: null };
        const along = t => (entry.position === 0 || entry.position === 1 ? t.clientX : t.clientY);
        const closingSign = () => (entry.position === 0 || entry.position === 2 ? -1 : 1);
        const size = () => (entry.position === 0 || entry.position === 1 ? el.offsetWidth : el.offsetHeight) || 1;
        entry.start = e => {
            entry.drag = null;
            if (e.touches.length !== 1 || canScrollToward(e.target, el, entry.position)) return;
            entry.drag = { from: along(e.touches[0]), cross: entry.position <= 1 ? e.touches[0].clientY : e.touches[0].clientX, distance: 0, moving: false };
        };
        entry.move = e => {
            const drag = entry.drag;
            if (!drag) return;
            const cross = Math.abs((entry.position <= 1 ? e.touches[0].clientY : e.touches[0].clientX) - drag.cross);
            const distance = Math.max(0, (along(e.touches[0]) - drag.from) * closingSign());
            if (!drag.moving) {
                if (distance < 10) return;
                if (cross > distance) { entry.drag = null; return; }
                drag.moving = true;
                el.style.transition = 'none';
            }
            drag.distance = distance;
            setDrawerOffset(el, entry.position, distance);
            const overlay = byId(entry.overlayId);
            if (overlay) overlay.style.opacity = String(Math.max(0, 1 - distance / size()));
        };
        entry.end = () => {
            const drag = entry.drag;
            entry.drag = null;
            if (!drag?.moving) return;
            el.style.transition = '';
            const overlay = byId(entry.overlayId);
            if (overlay) overlay.style.opacity = '';
            if (drag.distance > size() / 3) call(entry.ref, 'CloseDrawerWithAnimation');
            else venusUtils.slideDrawer(id, entry.position, true);
        };
        el.addEventListener('touchstart', entry.start, { passive: true });
        el.addEventListener('touchmove', entry.move, { passive: true });
        el.addEventListener('touchend', entry.end);
        el.addEventListener('touchcancel', entry.end);
        drawerSlides.set(id, entry);
    },
    // With an id, that drawer's handler goes; without, those of drawers no longer in the page.
    cleanupDrawerSlideHandler(id) {
        if (id) {
            removeDrawerSlide(id);
            return;
        }
        for (const [key, entry] of Array.from(drawerSlides)) {
            if (!entry.el.isConnected) removeDrawerSlide(key);
        }
    },
    // The element (a dialog box) follows its handle (the title bar) while it is dragged.
    setupDraggableElementWithHandle(id, handleId) {
        const el = byId(id), handle = byId(handleId);
        if (!el || !handle || handle._venusDragTarget === el) return;
        handle._venusDragTarget = el;
        handle.addEventListener('pointerdown', e => {
            if (e.button !== 0 || handle._venusDragTarget !== el) return;
            const startX = e.clientX, startY = e.clientY;
            const style = getComputedStyle(el);
            if (style.position === 'static') el.style.position = 'relative';
            const left = parseFloat(style.left) || 0, top = parseFloat(style.top) || 0;
            let moved = false;
            const move = m => {
                const dx = m.clientX - startX, dy = m.clientY - startY;
                if (!moved && Math.abs(dx) + Math.abs(dy) < 4) return;
                moved = true;
                const x = Math.min(Math.max(m.clientX, 0), window.innerWidth) - startX;
                const y = Math.min(Math.max(m.clientY, 0), window.innerHeight) - startY;
                el.style.left = left + x + 'px';
                el.style.top = top + y + 'px';
            };
            const stop = () => {
                document.removeEventListener('pointermove', move);
                document.removeEventListener('pointerup', stop);
                document.removeEventListener('pointercancel', stop);
            };
            document.addEventListener('pointermove', move);
            document.addEventListener('pointerup', stop);
            document.addEventListener('pointercancel', stop);
        });
    },

    // ----- placement -----
    // Puts the element's anchor point at (x, y) plus the offsets; keepOnScreen pulls it back into the
    // window, first trying the other side of the point when flipWhenOffScreen is set.
    placeElementAnchorPoint(id, anchor, x, y, offsetX, offsetY, keepOnScreen, flipWhenOffScreen, skipKeepOnScreen) {
        const el = byId(id);
        if (!el) return;
        placeAnchorAt(el, anchor, x + (offsetX || 0), y + (offsetY || 0));
        if (keepOnScreen && !skipKeepOnScreen) {
            const over = overflowOf(el.getBoundingClientRect());
            if (flipWhenOffScreen && (over.right || over.bottom)) {
                placeAnchorAt(el, mirrorAnchor(anchor, over.right, over.bottom), x - (over.right ? offsetX || 0 : -(offsetX || 0)), y - (over.bottom ? offsetY || 0 : -(offsetY || 0)));
            }
            clampOnScreen(el);
        }
        reveal(el);
    },
    // Puts the element's anchor point on the target's anchor point (a menu under its button).
    alignElementAnchorPoints(targetId, id, targetAnchor, anchor, offsetX, offsetY, keepOnScreen, flipWhenOffScreen) {
        const target = byId(targetId), el = byId(id);
        if (!target || !el) return;
        const place = (targetA, elA, ox, oy) => {
            const r = target.getBoundingClientRect();
            const a = anchorOffset(targetA, r.width, r.height);
            placeAnchorAt(el, elA, r.left + a.x + ox, r.top + a.y + oy);
        };
        place(targetAnchor, anchor, offsetX || 0, offsetY || 0);
        if (keepOnScreen) {
            const over = overflowOf(el.getBoundingClientRect());
            if (flipWhenOffScreen && (over.right || over.left || over.bottom || over.top)) {
                const flipX = over.right || over.left, flipY = over.bottom || over.top;
                place(mirrorAnchor(targetAnchor, flipX, flipY), mirrorAnchor(anchor, flipX, flipY), flipX ? -(offsetX || 0) : offsetX || 0, flipY ? -(offsetY || 0) : offsetY || 0);
            }
            clampOnScreen(el);
        }
        reveal(el);
    },
    keepOnScreen(id) {
        const el = byId(id);
        if (el && !el.hasAttribute('data-skip-keep-on-screen')) clampOnScreen(el);
    },
    // Takes away the offsets a drag or an earlier placement gave the element.
    resetElementOffsets(id) {
        const el = byId(id);
        if (!el) return;
        ['left', 'top', 'right', 'bottom', 'transform'].forEach(p => { el.style[p] = ''; });
    },
    matchMenuWidthToButton(buttonId, menuId) {
        const button = byId(buttonId), menu = byId(menuId);
        if (button && menu) menu.style.minWidth = button.getBoundingClientRect().width + 'px';
    },
    // A desktop submenu (rendered just before its title) opens beside its title: to the right, or to
    // the left when there is no room there.
    positionSubmenu(id) {
        const submenu = byId(id);
        const title = submenu?.nextElementSibling;
        if (!submenu || !title) return;
        const t = title.getBoundingClientRect();
        const width = submenu.getBoundingClientRect().width;
        const x = t.right + width + margin <= window.innerWidth ? t.right - 2 : t.left - width + 2;
        moveTo(submenu, x, t.top - 4);
        clampOnScreen(submenu);
        reveal(submenu);
    },
    // The dependent element (a menu) goes as soon as the element it belongs to (its container) is gone.
    // It lives at the end of the page, where no clipping toolbar or pane cuts it off, in its place.
    enforceExistenceDependence(dependencyId, dependentId) {
        const menu = byId(dependentId);
        if (menu && menu.parentElement !== document.body) {
            const placed = menu.getBoundingClientRect();
            document.body.appendChild(menu);
            moveTo(menu, placed.left, placed.top);
        }
        existenceObservers.get(dependentId)?.disconnect();
        const observer = new MutationObserver(() => {
            const dependent = byId(dependentId);
            if (!dependent) { observer.disconnect(); existenceObservers.delete(dependentId); return; }
            if (!byId(dependencyId)) {
                dependent.remove();
                observer.disconnect();
                existenceObservers.delete(dependentId);
            }
        });
        observer.observe(document.body, { childList: true, subtree: true });
        existenceObservers.set(dependentId, observer);
    },
    // Moves the element (a background overlay) to the end of the page, out of any clipping container.
    putElementUnderContentRoot(id) {
        const el = byId(id);
        if (el && el.parentElement !== document.body) document.body.appendChild(el);
    },
    removeElementFromDom(id) { byId(id)?.remove(); },

    // ----- popovers and menus -----
    pushPopoverShowing() { popoversShowing++; },
    popPopoverShowing() { popoversShowing = Math.max(0, popoversShowing - 1); },
    // Up and Down move the focus among the popover's menu items, Enter clicks the focused one.
    setupMenuKeyboardNav(id) {
        const el = byId(id);
        if (!el) return;
        const existing = menuNavs.get(id);
        if (existing?.el === el) return;
        venusUtils.cleanupMenuKeyboardNav(id);
        const listener = e => {
            if (!el.isConnected || Array.from(menuNavs.values()).pop()?.el !== el) return;
            if (!['ArrowDown', 'ArrowUp', 'Enter'].includes(e.key)) return;
            const items = Array.from(el.querySelectorAll('[role="menuitem"]')).filter(item => isVisible(item) && !item.closest('.pointer-events-none'));
            if (items.length === 0) return;
            const i = items.indexOf(document.activeElement);
            if (e.key === 'Enter') {
                if (i < 0) return;
                items[i].click();
            } else {
                const next = e.key === 'ArrowDown' ? (i + 1) % items.length : (i <= 0 ? items.length - 1 : i - 1);
                items[next].focus();
            }
            e.preventDefault();
        };
        document.addEventListener('keydown', listener);
        menuNavs.set(id, { el, listener });
    },
    cleanupMenuKeyboardNav(id) {
        const entry = menuNavs.get(id);
        if (!entry) return;
        document.removeEventListener('keydown', entry.listener);
        menuNavs.delete(id);
    },
    // A scrolling toolbar shows its left and right fades and chevrons (id-fade-left, id-chevron-right,
    // ...) while there is more of it on that side; a chevron scrolls by most of the width.
    setupToolbarOverflowMask(id) {
        const el = byId(id);
        if (!el || overflowMasks.get(id)?.el === el) return;
        venusUtils.disposeToolbarOverflowMask(id);
        const parts = side => [byId(`${id}-fade-${side}`), byId(`${id}-chevron-${side}`)].filter(Boolean);
        const update = () => {
            const moreLeft = el.scrollLeft > 1;
            const moreRight = el.scrollLeft + el.clientWidth < el.scrollWidth - 1;
            parts('left').forEach(p => p.classList.toggle('visible', moreLeft));
            parts('right').forEach(p => p.classList.toggle('visible', moreRight));
        };
        const scrollBy = direction => () => el.scrollBy({ left: direction * el.clientWidth * 0.7, behavior: 'smooth' });
        const left = scrollBy(-1), right = scrollBy(1);
        byId(`${id}-chevron-left`)?.addEventListener('click', left);
        byId(`${id}-chevron-right`)?.addEventListener('click', right);
        // A vertical wheel scrolls the row sideways.
        const wheel = e => {
            if (Math.abs(e.deltaY) <= Math.abs(e.deltaX) || el.scrollWidth <= el.clientWidth) return;
            el.scrollLeft += e.deltaY;
            e.preventDefault();
        };
        el.addEventListener('wheel', wheel, { passive: false });
        const observer = new ResizeObserver(update);
        observer.observe(el);
        Array.from(el.children).forEach(child => observer.observe(child));
        el.addEventListener('scroll', update, { passive: true });
        overflowMasks.set(id, { el, observer, update, wheel, left, right });
        update();
    },
    disposeToolbarOverflowMask(id) {
        const mask = overflowMasks.get(id);
        if (!mask) return;
        mask.observer.disconnect();
        mask.el.removeEventListener('scroll', mask.update);
        mask.el.removeEventListener('wheel', mask.wheel);
        byId(`${id}-chevron-left`)?.removeEventListener('click', mask.left);
        byId(`${id}-chevron-right`)?.removeEventListener('click', mask.right);
        overflowMasks.delete(id);
    },

    // ----- sizes -----
    // Reports the rectangles (WidgetRectsData) of the elements with the class, and the zoom factor, to
    // methodName whenever one of them or the window changes size.
    startSizeMonitoringByClass(className, methodName, ref, debounceMs) {
        let timer = null;
        const report = () => {
            clearTimeout(timer);
            timer = setTimeout(() => {
                const rects = Array.from(document.getElementsByClassName(className)).filter(isVisible).map(el => {
                    const r = el.getBoundingClientRect();
                    return { id: el.id || '', className, left: Math.round(r.left), top: Math.round(r.top), width: Math.round(r.width), height: Math.round(r.height) };
                });
                call(ref, methodName, rects, window.devicePixelRatio || 1);
            }, debounceMs || 0);
        };
        const observer = new ResizeObserver(report);
        Array.from(document.getElementsByClassName(className)).forEach(el => observer.observe(el));
        window.addEventListener('resize', report);
        sizeObservers.push({ observer, report });
    },
    disposeAllSizeMonitoringObservers() {
        sizeObservers.splice(0).forEach(o => {
            o.observer.disconnect();
            window.removeEventListener('resize', o.report);
        });
    },
    // "containerId:targetId ..." pairs: each target gets the classes of its data-sizing attribute for
    // the container's width ("hidden sm:block": hidden below 384px, block from there).
    setupDynamicSizingClasses(pairs) {
        for (const pair of String(pairs || '').split(/\s+/).filter(Boolean)) {
            const [containerId, targetId] = pair.split(':');
            const container = byId(containerId);
            if (!container || !targetId) continue;
            let entry = sizingObservers.get(containerId);
            if (!entry || entry.container !== container) {
                entry?.observer.disconnect();
                entry = { container, targetIds: new Set() };
                entry.observer = new ResizeObserver(() => {
                    const width = container.getBoundingClientRect().width;
                    entry.targetIds.forEach(id => { const target = byId(id); if (target) applySizingClasses(target, width); });
                });
                entry.observer.observe(container);
                sizingObservers.set(containerId, entry);
            }
            entry.targetIds.add(targetId);
            const target = byId(targetId);
            if (target) applySizingClasses(target, container.getBoundingClientRect().width);
        }
    },
    setBaseFontSize(px) { document.documentElement.style.fontSize = px + 'px'; },

    // ----- tab dragging -----
    initTabDragDrop(dragAreaId, instanceId) {
        const bar = byId(instanceId);
        if (!bar) return;
        let area = tabDragAreas.get(dragAreaId);
        if (!area) {
            area = { dragAreaId, instanceIds: new Set(), ref: null, bars: new Map() };
            tabDragAreas.set(dragAreaId, area);
        }
        if (area.bars.get(instanceId) === bar) return;
        area.instanceIds.add(instanceId);
        const down = e => {
            const tab = e.target.closest('.tab-item');
            if (!tab || !bar.contains(tab) || e.button !== 0 || activeTabDrag) return;
            // Buttons inside the tab (close) keep their own clicks.
            if (e.target.closest('.fa-close, button')) return;
            const startX = e.clientX, startY = e.clientY;
            const pending = m => {
                if (Math.abs(m.clientX - startX) + Math.abs(m.clientY - startY) < 5) return;
                cancel();
                if (area.ref) {
                    startTabDrag(area, bar, tab, e);
                    moveTabDrag(m.clientX, m.clientY);
                }
            };
            const cancel = () => {
                document.removeEventListener('pointermove', pending);
                document.removeEventListener('pointerup', cancel);
            };
            document.addEventListener('pointermove', pending);
            document.addEventListener('pointerup', cancel);
        };
        bar.addEventListener('pointerdown', down);
        area.bars.set(instanceId, bar);
        bar._venusTabDragDown = down;
    },
    registerTabDragDotNetHandler(ref, dragAreaId) {
        const area = tabDragAreas.get(dragAreaId);
        if (area) area.ref = ref;
    },
    // After the drag has ended and the bar has been rendered in its new order.
    clearTabTransforms(dragAreaId) {
        const area = tabDragAreas.get(dragAreaId);
        const bars = area ? Array.from(area.bars.values()) : [byId(dragAreaId)].filter(Boolean);
        for (const bar of bars) {
            bar.querySelectorAll('.tab-item').forEach(tab => {
                ['transform', 'transition', 'zIndex', 'position'].forEach(p => { tab.style[p] = ''; });
            });
        }
    },
    cleanupTabDragDrop(dragAreaId, instanceId) {
        const area = tabDragAreas.get(dragAreaId);
        if (!area) return;
        const ids = instanceId ? [instanceId] : Array.from(area.instanceIds);
        for (const id of ids) {
            const bar = area.bars.get(id);
            if (bar) bar.removeEventListener('pointerdown', bar._venusTabDragDown);
            area.bars.delete(id);
            area.instanceIds.delete(id);
        }
        if (activeTabDrag?.dragAreaId === dragAreaId && !instanceId) endTabDrag();
        if (area.instanceIds.size === 0) tabDragAreas.delete(dragAreaId);
    },

    // ----- VenusProbe -----
    // The probe's RequestCursorTracking/ReleaseCursorTracking bracket a tab drag, so that the cursor is
    // still followed (cursorMoved) where the page gets no pointer events.
    registerVenusProbeDotNetHandler(ref) { probeRef = ref; },
    cursorMoved(x, y) {
        if (activeTabDrag) moveTabDrag(x, y);
    },
    // Hints shown by hover stay hidden until the pointer leaves their element (a click opened something).
    hideVisibleHintElements() {
        document.querySelectorAll('.hint-decorator-text').forEach(hint => {
            if (getComputedStyle(hint).opacity === '0') return;
            hint.style.visibility = 'hidden';
            const owner = hint.parentElement;
            const restore = () => { hint.style.visibility = ''; };
            if (owner) owner.addEventListener('mouseleave', restore, { once: true });
            else restore();
        });
    },

    // ----- search sheet (phones) -----
    // An upward swipe on the open sheet hides it (DismissSearchFromGesture); removeHandlers detaches.
    setupSearchSwipeUpDismissHandler(containerId, ref, removeHandlers) {
        const key = 'dismiss:' + containerId;
        searchGestures.get(key)?.();
        searchGestures.delete(key);
        const sheet = byId(containerId);
        if (removeHandlers || !sheet) return;
        const detach = verticalDrag(sheet, {
            canStart: e => !scrollableAncestorCanScrollDown(e.target, sheet),
            onMove: (dy, first) => {
                if (first) return dy < 0;
                sheet.style.transition = 'none';
                sheet.style.transform = `translateY(${Math.min(0, dy)}px)`;
                return true;
            },
            onEnd: (dy, velocity) => {
                if (-dy > sheet.offsetHeight / 4 || velocity < -0.6) animateTransform(sheet, 'translateY(-100%)', () => call(ref, 'DismissSearchFromGesture'));
                else animateTransform(sheet, 'translateY(0)');
            },
        });
        searchGestures.set(key, detach);
    },
    // A downward pull that starts in the top part of the host (the plex, or the document of its iframe)
    // brings the sheet down with the finger and opens it (RevealSearchWithAnimation).
    setupSearchPullDownHandler(hostId, sheetId, ref, removeHandlers) {
        const key = 'reveal:' + hostId;
        searchGestures.get(key)?.();
        searchGestures.delete(key);
        const host = byId(hostId);
        if (removeHandlers || !host) return;
        const target = host.tagName === 'IFRAME' ? host.contentDocument : host;
        if (!target) return;
        const sheetOf = () => byId(sheetId);
        const detach = verticalDrag(target, {
            canStart: e => {
                const top = host.getBoundingClientRect().top;
                const y = e.touches[0].clientY + (host.tagName === 'IFRAME' ? top : 0);
                return !!sheetOf() && y - top < window.innerHeight / 4;
            },
            onMove: (dy, first) => {
                if (first) return dy > 0;
                const sheet = sheetOf();
                if (!sheet) return false;
                sheet.style.transition = 'none';
                sheet.style.pointerEvents = 'none';
                sheet.style.transform = `translateY(calc(-100% + ${Math.max(0, dy)}px))`;
                return true;
            },
            onEnd: (dy, velocity) => {
                const sheet = sheetOf();
                if (!sheet) return;
                sheet.style.pointerEvents = '';
                if (dy > window.innerHeight / 5 || velocity > 0.6) animateTransform(sheet, 'translateY(0)', () => call(ref, 'RevealSearchWithAnimation'));
                else animateTransform(sheet, 'translateY(-100%)');
            },
        });
        searchGestures.set(key, detach);
    },

    // ----- the page -----
    // Only iOS Safari delays clicks on elements that change on hover; there, a touch that lifts without
    // moving clicks at once.
    installIosSafariClickInterceptor() {
        if (window._venusIosClicks || !/iP(hone|ad|od)/.test(navigator.userAgent)) return;
        window._venusIosClicks = true;
        let start = null;
        document.addEventListener('touchstart', e => { start = e.touches.length === 1 ? { x: e.touches[0].clientX, y: e.touches[0].clientY, target: e.target } : null; }, { passive: true });
        document.addEventListener('touchend', e => {
            const t = e.changedTouches[0];
            if (!start || !t || Math.abs(t.clientX - start.x) > 8 || Math.abs(t.clientY - start.y) > 8) return;
            const target = start.target;
            start = null;
            if (target.closest('input, textarea, select, [contenteditable="true"]')) return;
            e.preventDefault();
            target.dispatchEvent(new MouseEvent('click', { bubbles: true, cancelable: true, clientX: t.clientX, clientY: t.clientY }));
        });
    },
    // On phones the welcome video goes full screen as soon as it plays.
    playVideoFullscreenOnStart(id) {
        const video = byId(id);
        if (!video || video._venusFullscreen) return;
        video._venusFullscreen = true;
        video.addEventListener('play', () => {
            const request = video.requestFullscreen || video.webkitEnterFullscreen || video.webkitRequestFullscreen;
            try { request?.call(video)?.catch?.(() => { }); } catch { }
        });
    },
    openInNewTab(url, target) { window.open(url, target || '_blank', 'noopener'); },
    navigateCurrentWindow(url) { window.location.href = url; },
    // Saves the stream (a DotNetStreamReference) as a file download.
    async downloadFileFromStream(fileName, streamRef) {
        const buffer = await streamRef.arrayBuffer();
        const url = URL.createObjectURL(new Blob([buffer]));
        const a = document.createElement('a');
        a.href = url;
        a.download = fileName || 'download';
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(() => URL.revokeObjectURL(url), 1000);
    },

    // ----- colour themes -----
    // A full --vapp-* set from background, text and accent colours (ColorThemesDialog's preview).
    applyAppVenusCssVarsFromColors(bgR, bgG, bgB, fgR, fgG, fgB, acR, acG, acB) {
        applyCssVars('vapp', paletteFrom([bgR, bgG, bgB], [fgR, fgG, fgB], [acR, acG, acB]));
    },
    applyUserVenusCssVarsFromColors(bgR, bgG, bgB, fgR, fgG, fgB, acR, acG, acB) {
        applyCssVars('vusr', paletteFrom([bgR, bgG, bgB], [fgR, fgG, fgB], [acR, acG, acB]));
    },
    // A brain's theme gives only background and text; the accent stays the app's own.
    applyAppVenusCssVarsFromTwoColors(bgR, bgG, bgB, fgR, fgG, fgB) {
        const fg = [fgR, fgG, fgB];
        applyCssVars('vapp', paletteFrom([bgR, bgG, bgB], fg, currentAccent('vapp', fg)));
    },
    applyUserVenusCssVarsFromTwoColors(bgR, bgG, bgB, fgR, fgG, fgB) {
        const fg = [fgR, fgG, fgB];
        applyCssVars('vusr', paletteFrom([bgR, bgG, bgB], fg, currentAccent('vusr', fg)));
    },
    // Back to the stylesheet's own --vapp-* colours.
    removeAppCssVars() {
        setCssVars.vapp.forEach(name => document.documentElement.style.removeProperty(name));
        setCssVars.vapp.clear();
    },

    // ----- brain page -----
    // The content area scrolls only vertically: sideways wheel and scroll are held at 0.
    preventHorizontalScroll(id) {
        const el = byId(id);
        if (!el || horizontalScrollGuards.get(id)?.el === el) return;
        venusUtils.removePreventHorizontalScroll(id);
        const wheel = e => { if (Math.abs(e.deltaX) > Math.abs(e.deltaY)) e.preventDefault(); };
        const scroll = () => { if (el.scrollLeft !== 0) el.scrollLeft = 0; };
        el.addEventListener('wheel', wheel, { passive: false });
        el.addEventListener('scroll', scroll, { passive: true });
        horizontalScrollGuards.set(id, { el, wheel, scroll });
    },
    removePreventHorizontalScroll(id) {
        const guard = horizontalScrollGuards.get(id);
        if (!guard) return;
        guard.el.removeEventListener('wheel', guard.wheel);
        guard.el.removeEventListener('scroll', guard.scroll);
        horizontalScrollGuards.delete(id);
    },
    // A double click on the toolbar's own background (not on a button) calls OnToolbarBackgroundDoubleClick.
    registerToolbarBackgroundDoubleClick(id, ref) {
        const el = byId(id);
        if (!el) return;
        venusUtils.unregisterToolbarBackgroundDoubleClick(id);
        const listener = e => {
            if (e.target.closest('button, a, input, textarea, select, img, i, [contenteditable="true"], [role="button"], [role="menuitem"], .cursor-pointer')) return;
            call(ref, 'OnToolbarBackgroundDoubleClick');
        };
        el.addEventListener('dblclick', listener);
        toolbarDoubleClicks.set(id, { el, listener });
    },
    unregisterToolbarBackgroundDoubleClick(id) {
        const entry = toolbarDoubleClicks.get(id);
        if (!entry) return;
        entry.el.removeEventListener('dblclick', entry.listener);
        toolbarDoubleClicks.delete(id);
    },
    // Phones: an upward swipe on the content area shown under the plex, or from the lower half of the
    // plex (fieldId), brings the content area up over it (RevealContentWithAnimation); removeHandlers
    // detaches.
    setupContentAreaPullUpHandler(fieldId, contentAreaId, ref, removeHandlers) {
        contentAreaPullUp?.forEach(detach => detach());
        contentAreaPullUp = null;
        if (removeHandlers) return;
        const pullUp = {
            onMove: (dy, first) => (first ? dy < 0 : true),
            onEnd: (dy, velocity) => {
                if (-dy > window.innerHeight / 6 || velocity < -0.6) call(ref, 'RevealContentWithAnimation');
            },
        };
        const field = byId(fieldId), contentArea = byId(contentAreaId);
        contentAreaPullUp = [
            field && verticalDrag(field, { ...pullUp, canStart: e => e.touches[0].clientY > window.innerHeight / 2 }),
            contentArea && verticalDrag(contentArea, { ...pullUp, canStart: e => !scrollableAncestorCanScrollDown(e.target, contentArea) }),
        ].filter(Boolean);
    },
    // The folder picker (the InputFile whose id is the control's guid): choosing a folder reports its
    // files (CallbackOnFolderUploadAsync: names, types, sizes, relative paths, last-modified times)
    // before InputFile reports the change, since the upload reads their relative paths.
    setupFolderUploadElement(guid, ref) {
        const input = byId(String(guid));
        if (!input || input._venusFolderUpload || !input.parentElement) return;
        input._venusFolderUpload = true;
        input.parentElement.addEventListener('change', e => {
            if (e.target !== input) return;
            const files = Array.from(input.files || []);
            if (files.length === 0) return;
            call(ref, 'CallbackOnFolderUploadAsync',
                files.map(f => f.name), files.map(f => f.type), files.map(f => f.size),
                files.map(f => f.webkitRelativePath || f.name), files.map(f => f.lastModified));
        }, true);
    },
    // Marks the query's occurrences in the container's text.
    highlightSearchText(containerId, query, className = 'search-highlight') {
        const root = byId(containerId);
        if (!root) return;
        venusUtils.clearHighlights(containerId, className);
        if (query && query.trim()) highlightTextIn(root, query.trim(), className);
    },
    clearHighlights(containerId, className = 'search-highlight') {
        const root = byId(containerId);
        if (!root) return;
        root.querySelectorAll(`mark.${CSS.escape(className)}`).forEach(mark => mark.replaceWith(document.createTextNode(mark.textContent)));
        root.normalize();
    },
};
