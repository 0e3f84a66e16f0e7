// The plex: the active thought in the centre, its parents above, children below, jumps to the
// left and siblings to the right, with the links drawn between them. PlexControl (012) renders
// every visible thought into the hidden #deck; this module shows a copy of each in #field, draws
// the links in an SVG layer, animates the moves when the active thought changes, and reports
// clicks, drags, drops, hovers and keys back through PlexControl's [JSInvokable] callbacks.
// VulcanJS.PlexAnimatorInvoke* calls the members of `plexAnimator` below.
import { Backimator } from './standaloneBackimator.js';

// WelreLio.Core.Model.LinkRelation, PlexLayout and EntityType as C# sends them (numbers).
const LinkRelation = { NoValue: 0, Child: 1, Parent: 2, Jump: 3, Sibling: 4 };
const PlexLayout = { Normal: 1, NormalPlusOne: 2, Outline: 3, Mindmap: 4 };
const EntityType = { None: -1, Thought: 2, Link: 3 };
const ZONES = ['parent', 'child', 'jump', 'sibling'];
const GATES = [
    { relation: LinkRelation.Parent, side: 'top' },
    { relation: LinkRelation.Child, side: 'bottom' },
    { relation: LinkRelation.Jump, side: 'left' },
    { relation: LinkRelation.Sibling, side: 'right' },
];
const SVG_NS = 'http://www.w3.org/2000/svg';
const DRAG_THRESHOLD = 6;
const LONG_PRESS_MS = 550;

const state = {
    dotNet: null,
    field: null,
    deck: null,
    container: null,
    layer: null,
    svg: null,
    linkGroup: null,
    hintSvg: null,
    gates: [],
    backimator: null,
    backimatorSettings: null,
    options: {
        straightLinks: false, touch: false, backimator: false, gather: false,
        tagText: 'AlwaysShow', tagIcon: 'AlwaysShow', minColumnWidth: 200, spacing: 100,
        expandsVertically: true, searchShowing: false, dialogShowing: false,
    },
    view: null,
    nodes: new Map(),
    links: new Map(),
    extraLinks: new Map(),
    linkElements: new Map(),
    linkMetadata: new Map(),
    indicators: new Map(),
    zoneRects: {},
    zoneShown: {},
    offsets: { parent: 0, child: 0, jump: 0, sibling: 0 },
    lastReported: null,
    selectedThoughts: [],
    selectedLinks: [],
    keyboardItem: null,
    hoverId: null,
    animation: null,
    pendingHighlights: [],
    highlighted: [],
    expand: null,
    press: null,
    linking: null,
    listeners: [],
    resizeObserver: null,
    fieldSize: null,
    timers: {},
};

// ---------------------------------------------------------------------------------------------
// Small helpers

function invoke(method, ...args) {
    if (!state.dotNet || !state.field?.isConnected) return Promise.resolve(null);
    return state.dotNet.invokeMethodAsync(method, ...args).catch(error => {
        console.warn(`plexAnimator: ${method} failed: ${error?.message ?? error}`);
        return null;
    });
}

function rgb(color, alpha = 1) {
    const c = (color ?? 0) >>> 0;
    return `rgba(${(c >>> 16) & 255}, ${(c >>> 8) & 255}, ${c & 255}, ${alpha})`;
}

function listen(target, type, handler, options) {
    target.addEventListener(type, handler, options);
    state.listeners.push(() => target.removeEventListener(type, handler, options));
}

function debounce(name, ms, action) {
    clearTimeout(state.timers[name]);
    state.timers[name] = setTimeout(action, ms);
}

function svg(tag, attributes = {}) {
    const element = document.createElementNS(SVG_NS, tag);
    for (const [key, value] of Object.entries(attributes)) element.setAttribute(key, value);
    return element;
}

function fieldPoint(clientX, clientY) {
    const box = state.field.getBoundingClientRect();
    return { x: clientX - box.left, y: clientY - box.top };
}

function clientPoint(x, y) {
    const box = state.field.getBoundingClientRect();
    return { x: x + box.left, y: y + box.top };
}

function isEditable(element) {
    return !!element && (element.isContentEditable || ['INPUT', 'TEXTAREA', 'SELECT'].includes(element.tagName));
}

function ease(t) {
    return t < 0.5 ? 2 * t * t : 1 - Math.pow(-2 * t + 2, 2) / 2;
}

function lerp(a, b, t) {
    return a + (b - a) * t;
}

function deckThought(id, deck = state.deck) {
    return deck?.querySelector(`[id="tht-${id}"]`) ?? null;
}

// The current box of a placed thought in field coordinates (left-aligned thoughts in the outline
// have their x at the left edge).
function boxOf(node) {
    const c = node.current;
    const scale = node.target.font ? c.font / node.target.font : 1;
    const w = (node.target.w || 0) * scale, h = (node.target.h || 0) * scale;
    const left = node.target.align === 'left' ? c.x : c.x - w / 2;
    return { left, top: c.y - h / 2, right: left + w, bottom: c.y + h / 2, cx: left + w / 2, cy: c.y, w, h };
}

// ---------------------------------------------------------------------------------------------
// Styles the module owns (class names start with plx-).

const STYLE = `
.plx-layer, .plx-links, .plx-hints { position: absolute; left: 0; top: 0; width: 100%; height: 100%; pointer-events: none; }
.plx-links { z-index: 1; overflow: visible; }
.plx-layer { z-index: 2; }
.plx-hints { z-index: 3; overflow: visible; }
.plx-th { position: absolute; pointer-events: auto; cursor: pointer; white-space: nowrap; touch-action: none; }
.plx-th > .tht { overflow: hidden; text-overflow: ellipsis; }
.plx-th.plx-active { z-index: 3; }
.plx-th.plx-selected > .tht { outline: 2px solid var(--plx-selection); outline-offset: 2px; border-radius: 0.25rem; }
.plx-th.plx-drop-target > .tht { outline: 2px dashed var(--plx-highlight); outline-offset: 3px; }
.plx-th.plx-dragging { opacity: 0.6; z-index: 10; pointer-events: none; }
.plx-th.plx-hint-target > .tht { outline: 2px solid var(--plx-highlight); outline-offset: 4px; animation: dragHintTargetPulse 1.2s ease-in-out infinite; }
.plx-th.plx-expanded-name { max-width: none !important; z-index: 4; }
.plx-th .indicator-icons { position: absolute; right: 0; top: -0.95em; font-size: 0.6em; gap: 2px; display: flex; white-space: nowrap; }
.plx-indicator { display: inline-flex; align-items: center; gap: 0.25em; cursor: pointer; }
.plx-indicator img { width: 1.2em; height: 1.2em; }
.plx-indicator .plx-on-hover { display: none; }
.plx-th:hover .plx-indicator .plx-on-hover { display: inline; }
.plx-gate { position: absolute; width: 10px; height: 10px; margin: -5px 0 0 -5px; border-radius: 50%; pointer-events: auto; cursor: crosshair; z-index: 5; box-sizing: border-box; touch-action: none; }
.plx-gate:hover, .plx-gate.plx-gate-lit { transform: scale(1.5); }
.plx-gate.plx-gate-pulse::after { content: ''; position: absolute; inset: -6px; border-radius: 50%; border: 2px solid currentColor; animation: gateHighlightPulse 1.4s ease-in-out infinite; }
.plx-link-hit { pointer-events: stroke; cursor: pointer; }
.plx-link-label { font-size: 11px; paint-order: stroke; stroke-width: 3px; stroke-linejoin: round; pointer-events: none; }
.plx-link-meta { pointer-events: auto; cursor: pointer; font-size: 10px; }
.plx-expander { position: absolute; width: 14px; height: 14px; margin: -7px 0 0 -18px; line-height: 12px; font-size: 12px; text-align: center; border-radius: 3px; border: 1px solid currentColor; pointer-events: auto; cursor: pointer; opacity: 0.7; }
.plx-marquee { position: absolute; border: 1px dashed var(--plx-highlight); background: rgba(127, 127, 127, 0.12); pointer-events: none; z-index: 6; }
.plx-new-ring { position: absolute; border-radius: 50%; border: 3px solid var(--plx-highlight); pointer-events: none; animation: newThoughtHighlightShrink 1.1s ease-out forwards; z-index: 6; }
.plx-wallpaper-fade { position: absolute; inset: 0; pointer-events: none; z-index: 0; }
.plx-more { position: absolute; font-size: 11px; opacity: 0.7; pointer-events: none; transform: translate(-50%, -50%); }
.plx-drop-line { position: absolute; height: 2px; background: var(--plx-highlight); pointer-events: none; z-index: 7; }
`;

function installStyle() {
    if (document.getElementById('plx-style')) return;
    const style = document.createElement('style');
    style.id = 'plx-style';
    style.textContent = STYLE;
    document.head.appendChild(style);
}

// ---------------------------------------------------------------------------------------------
// Layout: where each thought goes for the layout the brain uses.

function fieldSize() {
    return { w: state.field.clientWidth, h: state.field.clientHeight };
}

function metrics() {
    const view = state.view;
    const rowHeight = view?.rowHeight || 30;
    const fontPercent = view?.fontSize || 100;
    const font = Math.max(8, 0.15 * fontPercent);
    const rowStep = Math.max(rowHeight, font * 1.9) * (state.options.spacing || 100) / 100;
    const rem = parseFloat(getComputedStyle(document.documentElement).fontSize) || 16;
    return { rowHeight, font, rowStep, rem, columnWidth: Math.max(60, state.options.minColumnWidth || 200) };
}

function entryOf(graph, id) {
    return graph?.nodes?.[id] ?? { children: [], parents: [], jumps: [], siblings: [] };
}

function zoneList(entry, zone) {
    return (zone === 'parent' ? entry.parents : zone === 'child' ? entry.children : zone === 'jump' ? entry.jumps : entry.siblings) || [];
}

// The field is split as PlexControl's grid shows: the active thought in the band around 45% of
// the height, parents above it and children below it in the middle half, jumps in the left
// quarter and siblings in the right quarter.
function computeZoneRects() {
    const { w, h } = fieldSize();
    const m = metrics();
    const midBottom = h * 0.45;
    const midTop = Math.max(m.rowStep, midBottom - 8 * m.rem);
    const side = w * 0.25;
    state.activeY = (midTop + midBottom) / 2;
    state.zoneRects = {
        parent: { x: side, y: 0, w: w - 2 * side, h: midTop },
        child: { x: side, y: midBottom, w: w - 2 * side, h: h - midBottom },
        jump: { x: 0, y: midTop, w: side, h: h - midTop },
        sibling: { x: w - side, y: midTop, w: side, h: h - midTop },
    };
    for (const zone of ZONES) {
        const element = state.field.querySelector(`.zone-div[data-zone="${zone}"]`);
        const r = state.zoneRects[zone];
        if (element) Object.assign(element.style, { position: 'absolute', left: r.x + 'px', top: r.y + 'px', width: r.w + 'px', height: r.h + 'px' });
    }
}

function layoutNormal(targets) {
    const view = state.view;
    const graph = view.graph;
    const { w } = fieldSize();
    const m = metrics();
    computeZoneRects();
    const active = view.activeId;
    const rootEntry = entryOf(graph, active);
    targets.set(active, { zone: 'active', index: 0, x: w / 2, y: state.activeY, font: m.font * 1.4, maxWidth: Math.max(80, w * 0.5 - 24), align: 'center' });
    state.zoneShown = {};
    state.zoneCounts = {};
    for (const zone of ZONES) {
        const ids = zoneList(rootEntry, zone);
        const rect = state.zoneRects[zone];
        let capacity, place;
        if (zone === 'parent' || zone === 'child') {
            const perRow = Math.max(1, Math.floor(rect.w / m.columnWidth));
            const rows = Math.max(1, Math.floor((rect.h - m.rowStep * 0.4) / m.rowStep));
            capacity = perRow * rows;
            place = (i, shown) => {
                const row = Math.floor(i / perRow);
                const inRow = Math.min(perRow, shown - row * perRow);
                const column = i % perRow;
                const y = zone === 'child' ? rect.y + m.rowStep * (row + 0.9) : rect.y + rect.h - m.rowStep * (row + 0.9);
                return { x: rect.x + rect.w * (column + 0.5) / inRow, y, maxWidth: Math.min(m.columnWidth, rect.w / inRow) - 12 };
            };
        } else {
            const top = state.activeY;
            capacity = Math.max(1, Math.floor((rect.y + rect.h - top) / m.rowStep));
            place = i => ({ x: rect.x + rect.w / 2, y: top + i * m.rowStep, maxWidth: rect.w - 16 });
        }
        const offset = Math.min(state.offsets[zone], Math.max(0, ids.length - capacity));
        state.offsets[zone] = offset;
        const shownIds = ids.slice(offset, offset + capacity);
        state.zoneShown[zone] = shownIds.length;
        state.zoneCounts[zone] = ids.length;
        shownIds.forEach((id, i) => {
            if (targets.has(id)) return;
            targets.set(id, { zone, index: offset + i, font: m.font, align: 'center', ...place(i, shownIds.length) });
        });
        state.zoneMore = state.zoneMore || {};
        state.zoneMore[zone] = ids.length - offset - shownIds.length;
    }
    if (view.layout === PlexLayout.NormalPlusOne) layoutPlusOne(targets, m);
}

// Normal plus one: each thought around the active one also shows its own parents, children and
// jumps, small, on the side away from the centre.
function layoutPlusOne(targets, m) {
    const graph = state.view.graph;
    const firstGeneration = [...targets.entries()].filter(([, t]) => t.zone !== 'active');
    for (const [id, t] of firstGeneration) {
        const entry = entryOf(graph, id);
        const related = [...(entry.parents || []), ...(entry.jumps || []), ...(entry.children || [])].filter(r => !targets.has(r));
        const step = m.rowStep * 0.55;
        const direction = t.zone === 'parent' ? -1 : 1;
        related.slice(0, 8).forEach((r, i) => {
            const dx = t.zone === 'jump' ? -m.columnWidth * 0.3 : t.zone === 'sibling' ? m.columnWidth * 0.3 : 0;
            targets.set(r, { zone: 'related', relatedTo: id, index: i, x: t.x + dx, y: t.y + direction * step * (i + 1), font: m.font * 0.55, maxWidth: m.columnWidth * 0.8, align: 'center', small: true });
        });
    }
}

// Outline: one row per thought, indented: parents, the active thought, its children (and theirs
// where they are expanded), then jumps and siblings.
function layoutOutline(targets) {
    const view = state.view;
    const graph = view.graph;
    const m = metrics();
    computeZoneRects();
    const indent = m.font * 1.6;
    const step = m.rowStep * 0.85;
    let row = 0;
    const left = 24;
    // The rows start below the pins strip along the top of the plex, where it shows.
    const pins = state.field.parentElement?.querySelector('.pinned-thoughts-list-container')?.getBoundingClientRect();
    const top = state.outlineTop = pins?.height ? Math.max(0, pins.bottom - state.field.getBoundingClientRect().top) : 0;
    const add = (id, depth, zone, parentId, index, font = m.font) => {
        if (targets.has(id) || !id) return;
        targets.set(id, { zone, index, parentId, x: left + depth * indent, y: top + step * (row + 0.8) - (state.outlineScroll || 0), font, maxWidth: Math.max(80, fieldSize().w - left - depth * indent - 16), align: 'left', depth });
        row++;
    };
    const root = entryOf(graph, view.activeId);
    (root.parents || []).forEach((id, i) => add(id, 0, 'parent', view.activeId, i));
    const base = (root.parents || []).length ? 1 : 0;
    add(view.activeId, base, 'active', null, 0, m.font * 1.2);
    const walk = (id, depth, seen) => {
        const entry = entryOf(graph, id);
        (entry.children || []).forEach((child, i) => {
            if (seen.has(child)) return;
            seen.add(child);
            add(child, depth, 'child', id, i);
            walk(child, depth + 1, seen);
        });
    };
    walk(view.activeId, base + 1, new Set([view.activeId]));
    (root.jumps || []).forEach((id, i) => add(id, base + 1, 'jump', view.activeId, i));
    (root.siblings || []).forEach((id, i) => add(id, base, 'siblings', view.activeId, i));
    state.outlineRows = row;
}

// Mind map: the active thought in the middle, children fanning out to the right, parents and
// jumps to the left, and each generation further out, smaller.
function layoutMindmap(targets) {
    const view = state.view;
    const graph = view.graph;
    const { w, h } = fieldSize();
    const m = metrics();
    computeZoneRects();
    const cx = w / 2, cy = h / 2;
    targets.set(view.activeId, { zone: 'active', index: 0, x: cx, y: cy, font: m.font * 1.3, maxWidth: w * 0.3, align: 'center' });
    // Labels as wide as the side columns of the normal layout at most, placed so that they end inside the field.
    const maxWidth = Math.min(m.columnWidth * 0.9, w * 0.25 - 16);
    // Each depth has a column of its own, closer together where the field is narrow. Each thought takes a row:
    // a thought's row is the middle of its children's rows where their column is clear of its own label, and
    // one above them where it is not, so that no label is drawn over another.
    const column = depth => Math.min(w / 2 - maxWidth / 2 - 8 - (3 - depth) * w * 0.05, depth * Math.max(m.columnWidth * 0.9, w * 0.18));
    let rows, placed;
    const spread = (ids, side, depth, parentId, seen) => {
        const list = ids.filter(id => !seen.has(id));
        list.forEach(id => seen.add(id));
        return list.map((id, i) => {
            const own = column(depth + 1) - column(depth) < maxWidth + 8 ? rows++ : null;
            const below = depth < 3 ? spread(entryOf(graph, id)[side > 0 ? 'children' : 'parents'] || [], side, depth + 1, id, seen) : [];
            const row = own ?? (below.length ? (below[0] + below[below.length - 1]) / 2 : rows++);
            const target = { zone: depth === 1 ? (side > 0 ? 'child' : 'parent') : 'related', relatedTo: parentId, index: i, x: cx + side * column(depth), y: row, font: m.font * Math.pow(0.85, depth - 1), maxWidth, align: 'center', small: depth > 1 };
            targets.set(id, target);
            placed.push(target);
            return row;
        });
    };
    // The rows of each side are centred on the active thought.
    const side = (ids, sign) => {
        rows = 0;
        placed = [];
        spread(ids, sign, 1, view.activeId, seen);
        const step = Math.min(m.rowStep, h * 0.9 / Math.max(1, rows));
        placed.forEach(t => { t.y = cy + (t.y - (rows - 1) / 2) * step; });
    };
    const root = entryOf(graph, view.activeId);
    const seen = new Set([view.activeId]);
    side(root.children || [], 1);
    side([...(root.parents || []), ...(root.jumps || [])], -1);
}

function computeTargets() {
    const targets = new Map();
    const layout = state.view.layout;
    if (layout === PlexLayout.Outline) layoutOutline(targets);
    else if (layout === PlexLayout.Mindmap) layoutMindmap(targets);
    else layoutNormal(targets);
    if (state.expand) addExpandTargets(targets);
    return targets;
}

// Thoughts shown by showExpandResults: small, in a column beside the expanded thought, on the
// side away from the centre.
function addExpandTargets(targets) {
    const { thtId, ids } = state.expand;
    const anchor = targets.get(thtId);
    if (!anchor) return;
    const m = metrics();
    const { w } = fieldSize();
    const side = anchor.x < w / 2 ? -1 : 1;
    const list = ids.filter(id => !targets.has(id));
    list.forEach((id, i) => {
        targets.set(id, {
            zone: 'related', relatedTo: thtId, index: i, expanded: true, small: true, align: 'center',
            x: anchor.x + side * m.columnWidth * 0.75, y: anchor.y + (i - (list.length - 1) / 2) * m.rowStep * 0.6,
            font: m.font * 0.6, maxWidth: m.columnWidth * 0.7,
        });
    });
}

// ---------------------------------------------------------------------------------------------
// Thought elements: a copy of the deck's thought in a positioned wrapper (id plx_th_<id>).

function makeNode(id) {
    const element = document.createElement('div');
    element.id = 'plx_th_' + id;
    element.className = 'plx-th';
    element.dataset.id = id;
    state.layer.appendChild(element);
    const node = { id, element, current: null, target: null, from: null };
    state.nodes.set(id, node);
    return node;
}

function fillNode(node, source) {
    const copy = source.cloneNode(true);
    copy.removeAttribute('id');
    copy.removeAttribute('onclick');
    copy.querySelectorAll('[id]').forEach(e => e.removeAttribute('id'));
    copy.querySelectorAll('[onclick]').forEach(e => e.removeAttribute('onclick'));
    node.element.replaceChildren(copy);
    node.copy = copy;
    renderIndicators(node);
}

// Outline rows get a +/- to show or hide their children (expanded rows have theirs in the graph).
function addExpander(node) {
    const expander = document.createElement('div');
    expander.className = 'plx-expander';
    expander.dataset.id = node.id;
    const expanded = !!state.view.graph?.nodes?.[node.id]?.children?.length;
    expander.textContent = expanded ? '−' : '+';
    expander.style.left = '0';
    expander.style.top = '50%';
    expander.style.color = rgb(state.view.colors?.thoughtText);
    node.element.appendChild(expander);
}

function applyNode(node) {
    const c = node.current, t = node.target;
    const style = node.element.style;
    style.left = c.x + 'px';
    style.top = c.y + 'px';
    style.opacity = String(c.opacity);
    style.transform = t.align === 'left' ? 'translate(0, -50%)' : 'translate(-50%, -50%)';
    if (node.copy) node.copy.style.fontSize = c.font + 'px';
}

// ---------------------------------------------------------------------------------------------
// Placing and animating

function relayout(speedSeconds, spawnPoint) {
    if (!state.view || !state.field) return;
    const targets = computeTargets();
    const missing = [];
    const fresh = [];
    for (const [id, target] of targets) {
        const source = deckThought(id) ?? (target.expanded ? deckThought(id, document.getElementById('expand-deck')) : null);
        if (!source) {
            missing.push(id);
            continue;
        }
        let node = state.nodes.get(id);
        const isNew = !node || node.removing;
        if (!node) node = makeNode(id);
        node.removing = false;
        fillNode(node, source);
        node.target = target;
        if (state.view.layout === PlexLayout.Outline && (target.zone === 'child' || target.zone === 'jump')) addExpander(node);
        node.element.classList.toggle('plx-active', target.zone === 'active');
        node.element.classList.toggle('related-thought', !!target.small);
        node.element.dataset.zone = target.zone;
        node.element.style.maxWidth = Math.max(40, target.maxWidth) + 'px';
        if (isNew || !node.current) {
            const from = spawnPoint && target.zone !== 'active' ? spawnPoint : target;
            node.current = { x: from.x, y: from.y, font: target.font * 0.6, opacity: 0 };
            fresh.push(node);
        }
    }
    if (missing.length) debounce('missing', 300, () => invoke('LogPlexDiagnostic', `start: ${missing.length} of ${targets.size} thoughts not in the deck (first ${missing[0]})`));
    // Measure every thought at its final size in one pass.
    for (const node of state.nodes.values()) {
        if (!targets.has(node.id) || !node.target) continue;
        if (node.copy) node.copy.style.fontSize = node.target.font + 'px';
        node.element.style.transform = node.target.align === 'left' ? 'translate(0, -50%)' : 'translate(-50%, -50%)';
    }
    for (const node of state.nodes.values()) {
        if (!targets.has(node.id) || !node.target) continue;
        node.target.w = node.element.offsetWidth;
        node.target.h = node.element.offsetHeight;
        node.target.opacity = 1;
    }
    for (const node of state.nodes.values()) {
        if (!targets.has(node.id)) {
            if (!node.removing) {
                node.removing = true;
                node.element.classList.add('old');
                node.target = { ...node.target, opacity: 0 };
            }
        }
        node.from = { ...node.current };
        if (node.current) applyNode(node);
    }
    updateSelectionClasses();
    renderMoreMarkers();
    animate(speedSeconds);
}

function animate(speedSeconds) {
    if (state.animation) cancelAnimationFrame(state.animation.handle);
    const duration = Math.max(0, (speedSeconds || 0) * 1000);
    const startTime = performance.now();
    const frame = now => {
        const p = duration === 0 ? 1 : Math.min(1, (now - startTime) / duration);
        const e = ease(p);
        for (const node of state.nodes.values()) {
            if (!node.target || !node.from) continue;
            node.current = {
                x: lerp(node.from.x, node.target.x, e),
                y: lerp(node.from.y, node.target.y, e),
                font: lerp(node.from.font, node.target.font, e),
                opacity: lerp(node.from.opacity, node.target.opacity ?? 1, e),
            };
            applyNode(node);
        }
        drawLinks();
        placeGates();
        placeFocusCircle();
        if (p < 1) {
            state.animation.handle = requestAnimationFrame(frame);
        } else {
            state.animation = null;
            finishLayout();
        }
    };
    state.animation = { handle: requestAnimationFrame(frame) };
}

function finishLayout() {
    for (const node of [...state.nodes.values()]) {
        if (node.removing) {
            node.element.remove();
            state.nodes.delete(node.id);
        }
    }
    drawLinks();
    placeGates();
    placeFocusCircle();
    if (state.pendingHighlights.length) {
        const ids = state.pendingHighlights;
        state.pendingHighlights = [];
        ringThoughts(ids);
    }
    reorderSelectionToVisualOrder();
}

// "+N" under a zone that holds more thoughts than fit (scroll the zone with the wheel).
function renderMoreMarkers() {
    state.layer.querySelectorAll('.plx-more').forEach(e => e.remove());
    if (!state.view || state.view.layout === PlexLayout.Outline || state.view.layout === PlexLayout.Mindmap) return;
    for (const zone of ZONES) {
        const more = state.zoneMore?.[zone] ?? 0;
        const before = state.offsets[zone];
        if (more <= 0 && before <= 0) continue;
        const r = state.zoneRects[zone];
        const marker = document.createElement('div');
        marker.className = 'plx-more';
        marker.style.color = rgb(state.view.colors?.thoughtText);
        marker.textContent = [before > 0 ? `▲ ${before}` : '', more > 0 ? `▼ ${more}` : ''].filter(Boolean).join('  ');
        marker.style.left = r.x + r.w / 2 + 'px';
        marker.style.top = (zone === 'parent' ? r.y + 10 : r.y + r.h - 10) + 'px';
        state.layer.appendChild(marker);
    }
}

// ---------------------------------------------------------------------------------------------
// Links

function allLinks() {
    const merged = new Map(state.links);
    for (const [id, link] of state.extraLinks) if (!merged.has(id)) merged.set(id, link);
    return merged;
}

function linkGeometry(link) {
    const a = state.nodes.get(link.idA), b = state.nodes.get(link.idB);
    if (!a || !b || !a.current || !b.current || !a.target?.w || !b.target?.w) return null;
    const ra = boxOf(a), rb = boxOf(b);
    const dx = rb.cx - ra.cx, dy = rb.cy - ra.cy;
    const layout = state.view.layout;
    const opacity = Math.min(a.current.opacity, b.current.opacity);
    if (layout === PlexLayout.Outline || (layout === PlexLayout.Mindmap && rb.left < ra.right && ra.left < rb.right)) {
        // Outline rows, and mind map rows in overlapping columns of a narrow field: an elbow from under the
        // upper row's start to the lower row's left side.
        const [upper, lower, lowerNode] = dy >= 0 ? [ra, rb, b] : [rb, ra, a];
        const gap = lowerNode.element.querySelector('.plx-expander') ? 20 : 2;
        const pa = { x: upper.left + 6, y: upper.bottom }, pb = { x: lower.left - gap, y: lower.cy };
        return { d: `M${pa.x},${pa.y} V${pb.y} H${pb.x}`, pa, pb, vertical: true, opacity, mid: { x: pa.x + 14, y: pb.y } };
    }
    const vertical = layout !== PlexLayout.Mindmap && link.relation !== LinkRelation.Jump && Math.abs(dy) > (ra.h + rb.h) / 2 + 2;
    let pa, pb;
    if (vertical) {
        pa = { x: ra.cx, y: dy > 0 ? ra.bottom : ra.top };
        pb = { x: rb.cx, y: dy > 0 ? rb.top : rb.bottom };
    } else {
        pa = { x: dx > 0 ? ra.right : ra.left, y: ra.cy };
        pb = { x: dx > 0 ? rb.left : rb.right, y: rb.cy };
    }
    let d;
    if (state.options.straightLinks) {
        d = `M${pa.x},${pa.y} L${pb.x},${pb.y}`;
    } else if (vertical) {
        const my = (pa.y + pb.y) / 2;
        d = `M${pa.x},${pa.y} C${pa.x},${my} ${pb.x},${my} ${pb.x},${pb.y}`;
    } else {
        const mx = (pa.x + pb.x) / 2;
        d = `M${pa.x},${pa.y} C${mx},${pa.y} ${mx},${pb.y} ${pb.x},${pb.y}`;
    }
    return { d, pa, pb, vertical, opacity, mid: { x: (pa.x + pb.x) / 2, y: (pa.y + pb.y) / 2 } };
}

function linkElements(id) {
    let elements = state.linkElements.get(id);
    if (!elements) {
        const group = svg('g', { 'data-link-id': id });
        const path = svg('path', { fill: 'none' });
        const arrow = svg('path', {});
        const hit = svg('path', { class: 'plx-link-hit', fill: 'none', stroke: 'transparent', 'stroke-width': '12', 'data-link-id': id });
        const label = svg('text', { class: 'plx-link-label', 'text-anchor': 'middle', 'dominant-baseline': 'middle' });
        group.append(path, arrow, hit, label);
        state.linkGroup.appendChild(group);
        elements = { group, path, arrow, hit, label };
        state.linkElements.set(id, elements);
    }
    return elements;
}

function drawLinks() {
    if (!state.view || !state.linkGroup) return;
    const colors = state.view.colors || {};
    const links = allLinks();
    const seen = new Set();
    for (const [id, link] of links) {
        const geometry = linkGeometry(link);
        if (!geometry) continue;
        seen.add(id);
        const e = linkElements(id);
        const selected = state.selectedLinks.includes(id);
        const color = selected ? rgb(colors.linkHighlighted) : link.color ? rgb(link.color) : rgb(colors.linkNormal);
        const width = (link.thickness > 0 ? link.thickness : 1.5) * (colors.linkThickness || 100) / 100 * (selected ? 1.8 : 1);
        e.group.style.opacity = String(geometry.opacity * (colors.linkOpacity || 100) / 100);
        e.path.setAttribute('d', geometry.d);
        e.path.setAttribute('stroke', color);
        e.path.setAttribute('stroke-width', String(width));
        e.hit.setAttribute('d', geometry.d);
        // Directed links (LinkDirection: IsDirected = 1, DirectionBA = 2) get an arrowhead.
        if (link.direction > 0 && (link.direction & 1)) {
            const toA = (link.direction & 2) !== 0;
            const tip = toA ? geometry.pa : geometry.pb;
            const tail = toA ? geometry.pb : geometry.pa;
            const back = geometry.vertical ? { x: tip.x, y: tip.y + Math.sign(tail.y - tip.y) * 9 } : { x: tip.x + Math.sign(tail.x - tip.x) * 9, y: tip.y };
            const nx = geometry.vertical ? 4 : 0, ny = geometry.vertical ? 0 : 4;
            e.arrow.setAttribute('d', `M${tip.x},${tip.y} L${back.x + nx},${back.y + ny} L${back.x - nx},${back.y - ny} Z`);
            e.arrow.setAttribute('fill', color);
        } else {
            e.arrow.removeAttribute('d');
        }
        e.label.textContent = link.label || '';
        e.label.setAttribute('x', String(geometry.mid.x));
        e.label.setAttribute('y', String(geometry.mid.y - 8));
        e.label.setAttribute('fill', color);
        e.label.setAttribute('stroke', rgb(colors.plexBackgroundCenter));
        drawLinkMetadata(id, e, geometry, color);
    }
    for (const [id, e] of state.linkElements) {
        if (!seen.has(id)) {
            e.group.remove();
            state.linkElements.delete(id);
        }
    }
}

// Notes and attachments of a link (showLinkMetadata): a small mark at the link's middle that
// opens the link's properties.
function drawLinkMetadata(id, elements, geometry, color) {
    const meta = state.linkMetadata.get(id);
    let mark = elements.meta;
    if (!meta || (!meta.hasNotes && !meta.attachmentCount)) {
        mark?.remove();
        elements.meta = null;
        return;
    }
    if (!mark) {
        mark = svg('text', { class: 'plx-link-meta', 'text-anchor': 'middle', 'dominant-baseline': 'middle', 'data-link-meta': id });
        elements.group.appendChild(mark);
        elements.meta = mark;
    }
    mark.textContent = (meta.hasNotes ? '✎' : '') + (meta.attachmentCount ? ` ⎘${meta.attachmentCount}` : '');
    mark.setAttribute('x', String(geometry.mid.x));
    mark.setAttribute('y', String(geometry.mid.y + 9));
    mark.setAttribute('fill', color);
}

// ---------------------------------------------------------------------------------------------
// Gates: the four handles on the active thought (parent above, child below, jump left, sibling
// right). Drag one to another thought to link them, or click it to create a thought there.

function makeGates() {
    state.gates = GATES.map(gate => {
        const element = document.createElement('div');
        element.className = 'plx-gate';
        element.dataset.relation = String(gate.relation);
        element.dataset.side = gate.side;
        state.layer.appendChild(element);
        return { ...gate, element };
    });
}

function gatePoint(node, relation) {
    const box = boxOf(node);
    const gap = 7;
    switch (relation) {
        case LinkRelation.Parent: return { x: box.cx, y: box.top - gap };
        case LinkRelation.Child: return { x: box.cx, y: box.bottom + gap };
        case LinkRelation.Jump: return { x: box.left - gap, y: box.cy };
        default: return { x: box.right + gap, y: box.cy };
    }
}

function placeGates() {
    const active = state.view && state.nodes.get(state.view.activeId);
    const show = !!active && !!active.target?.w && !state.view.readOnly && state.view.layout !== PlexLayout.Outline;
    const colors = state.view?.colors || {};
    for (const gate of state.gates) {
        gate.element.style.display = show ? '' : 'none';
        if (!show) continue;
        const p = gatePoint(active, gate.relation);
        gate.element.style.left = p.x + 'px';
        gate.element.style.top = p.y + 'px';
        gate.element.style.opacity = String(active.current.opacity);
        const lit = gate.element.classList.contains('plx-gate-lit');
        gate.element.style.background = rgb(lit ? colors.gateHighlighted : colors.gateNormal);
        gate.element.style.color = rgb(colors.gateHighlighted);
    }
}

// ---------------------------------------------------------------------------------------------
// Selection, focus and highlights

function updateSelectionClasses() {
    for (const node of state.nodes.values()) node.element.classList.toggle('plx-selected', state.selectedThoughts.includes(node.id));
}

function setSelection(ids, notify) {
    state.selectedThoughts = [...new Set(ids)];
    updateSelectionClasses();
    if (notify) invoke('SelectedThoughtsChanged', state.selectedThoughts);
}

// The selection in the plex's visual order (top to bottom, left to right), sent when it differs
// from the order the thoughts were picked in.
function reorderSelectionToVisualOrder() {
    const placed = state.selectedThoughts.filter(id => state.nodes.get(id)?.current);
    if (placed.length < 2) return;
    const ordered = [...placed].sort((a, b) => {
        const ca = state.nodes.get(a).current, cb = state.nodes.get(b).current;
        return Math.abs(ca.y - cb.y) > 4 ? ca.y - cb.y : ca.x - cb.x;
    });
    if (ordered.join() !== placed.join()) {
        state.selectedThoughts = [...ordered, ...state.selectedThoughts.filter(id => !ordered.includes(id))];
        invoke('ReorderSelectedThoughts', ordered);
    }
}

function placeFocusCircle() {
    const circle = document.getElementById('plex-focus-circle');
    if (!circle) return;
    const id = state.keyboardItem;
    const node = id && state.nodes.get(id);
    if (!node || !node.current || !node.target?.w) {
        circle.style.display = 'none';
        return;
    }
    const box = boxOf(node);
    const size = Math.max(box.w, box.h) + 24;
    Object.assign(circle.style, {
        display: 'block', width: size + 'px', height: size + 'px',
        left: box.cx - size / 2 + 'px', top: box.cy - size / 2 + 'px',
        borderColor: rgb(state.view.colors?.thoughtHighlightOutline),
    });
}

function ringThoughts(ids) {
    for (const id of ids) {
        const node = state.nodes.get(id);
        if (!node?.current) continue;
        const box = boxOf(node);
        const size = Math.max(box.w, box.h) * 1.6 + 20;
        const ring = document.createElement('div');
        ring.className = 'plx-new-ring';
        Object.assign(ring.style, { width: size + 'px', height: size + 'px', left: box.cx - size / 2 + 'px', top: box.cy - size / 2 + 'px' });
        state.layer.appendChild(ring);
        setTimeout(() => ring.remove(), 1200);
    }
}

function applyColors() {
    const colors = state.view?.colors || {};
    state.field.style.setProperty('--plx-selection', rgb(colors.thoughtSelectionOutline));
    state.field.style.setProperty('--plx-highlight', rgb(colors.thoughtHighlightOutline));
}

// ---------------------------------------------------------------------------------------------
// Indicators (tags, notes, events, private) shown by showExtraLinks

function renderIndicators(node) {
    const holder = node.copy?.querySelector('.indicator-icons');
    if (!holder) return;
    holder.replaceChildren();
    const list = state.indicators.get(node.id);
    if (!list) return;
    for (const indicator of list) {
        const isTag = indicator.indicatorType === 'tag';
        const iconMode = isTag ? state.options.tagIcon : 'AlwaysShow';
        const textMode = isTag ? state.options.tagText : 'DoNotShow';
        if (iconMode === 'DoNotShow' && textMode === 'DoNotShow') continue;
        const item = document.createElement('span');
        item.className = 'plx-indicator indicator-with-label';
        item.dataset.indicatorType = indicator.indicatorType;
        item.dataset.indicatorId = indicator.indicatorId;
        item.dataset.thoughtId = node.id;
        item.title = indicator.name || '';
        if (indicator.backColorCss) item.style.background = indicator.backColorCss;
        if (indicator.foreColorCss) item.style.color = indicator.foreColorCss;
        if (iconMode !== 'DoNotShow' && indicator.imageAddress) {
            const image = document.createElement('img');
            image.className = 'indicator-icon' + (iconMode === 'ShowOnHover' ? ' plx-on-hover' : '');
            image.src = indicator.imageAddress;
            image.alt = '';
            item.appendChild(image);
        }
        if (textMode !== 'DoNotShow') {
            const text = document.createElement('span');
            text.className = 'indicator-label' + (textMode === 'ShowOnHover' ? ' plx-on-hover' : '');
            text.textContent = indicator.label || indicator.name || '';
            item.appendChild(text);
        }
        holder.appendChild(item);
    }
}

// ---------------------------------------------------------------------------------------------
// Zone ranges (the normal layout reports how many thoughts of each zone it shows)

function reportZoneRanges(isScroll) {
    const view = state.view;
    if (!view || view.layout !== PlexLayout.Normal || !state.zoneCounts) return;
    const ranges = { activeThoughtId: view.activeId };
    for (const zone of ZONES) {
        ranges[zone + 'Start'] = state.offsets[zone];
        ranges[zone + 'End'] = state.offsets[zone] + (state.zoneShown[zone] || 0);
        ranges[zone + 'Count'] = state.zoneCounts[zone] || 0;
    }
    const key = JSON.stringify(ranges);
    if (!isScroll && key === state.lastReported) return;
    state.lastReported = key;
    invoke('SetNormalViewZoneRangesAndRelayout', ranges, !!isScroll, view.orderedJobId || 0);
}

function zoneAt(point) {
    for (const zone of ZONES) {
        const r = state.zoneRects[zone];
        if (r && point.x >= r.x && point.x <= r.x + r.w && point.y >= r.y && point.y <= r.y + r.h) return zone;
    }
    return null;
}

// Where in a zone's list a thought dropped at the point goes (an index into the whole zone).
function dropIndexInZone(zone, point, draggedId) {
    const members = [...state.nodes.values()]
        .filter(n => n.target?.zone === zone && n.id !== draggedId && !n.removing)
        .sort((a, b) => a.target.index - b.target.index);
    for (const node of members) {
        const c = node.target;
        const sameRow = Math.abs(point.y - c.y) < metrics().rowStep / 2;
        const before = (zone === 'jump' || zone === 'sibling') ? point.y < c.y : (sameRow ? point.x < c.x : (zone === 'child' ? point.y < c.y : point.y > c.y));
        if (before) return c.index;
    }
    return members.length ? members[members.length - 1].target.index + 1 : 0;
}

// ---------------------------------------------------------------------------------------------
// Pointer handling: clicks, drags of thoughts and gates, marquee selection, links

function targetOf(element) {
    if (!element || !state.field.contains(element)) return { kind: 'none' };
    const gate = element.closest('.plx-gate');
    if (gate) return { kind: 'gate', relation: Number(gate.dataset.relation), element: gate };
    const linkMeta = element.closest('[data-link-meta]');
    if (linkMeta) return { kind: 'link-meta', id: linkMeta.getAttribute('data-link-meta') };
    const link = element.closest('.plx-link-hit');
    if (link) return { kind: 'link', id: link.getAttribute('data-link-id') };
    const expander = element.closest('.plx-expander');
    if (expander) return { kind: 'expander', id: expander.dataset.id };
    const indicator = element.closest('.plx-indicator');
    if (indicator) return { kind: 'indicator', type: indicator.dataset.indicatorType, id: indicator.dataset.indicatorId, thoughtId: indicator.dataset.thoughtId };
    const thought = element.closest('.plx-th');
    if (thought) return { kind: 'thought', id: thought.dataset.id, icon: !!element.closest('.tht-icon'), element: thought };
    return { kind: 'background' };
}

function thoughtAtPoint(clientX, clientY, exceptId) {
    for (const element of document.elementsFromPoint(clientX, clientY)) {
        const thought = element.closest?.('.plx-th');
        if (thought && thought.dataset.id !== exceptId && state.field.contains(thought)) return thought.dataset.id;
    }
    return null;
}

function onPointerDown(e) {
    if (!state.view || (e.pointerType === 'mouse' && e.button !== 0)) return;
    // While a link from the radial menu waits for its target, the press picks it (onPointerUp).
    if (state.linking?.fromQuadrant && !state.linking.done) {
        e.preventDefault();
        return;
    }
    const target = targetOf(e.target);
    if (target.kind === 'none') return;
    state.container?.focus({ preventScroll: true });
    const press = { target, pointerId: e.pointerId, pointerType: e.pointerType, startX: e.clientX, startY: e.clientY, moved: false, modifiers: { ctrl: e.ctrlKey || e.metaKey, shift: e.shiftKey, alt: e.altKey } };
    state.press = press;
    if (target.kind === 'thought' || target.kind === 'gate') e.preventDefault();
    if (e.pointerType === 'touch' && (target.kind === 'thought' || target.kind === 'background')) {
        press.longPress = setTimeout(() => {
            if (state.press !== press || press.moved) return;
            press.consumed = true;
            invoke('FireHapticClick');
            openContextMenu(target, e.clientX, e.clientY);
        }, LONG_PRESS_MS);
    }
}

function onPointerMove(e) {
    const press = state.press;
    if (press && press.pointerId === e.pointerId) {
        const distance = Math.hypot(e.clientX - press.startX, e.clientY - press.startY);
        if (!press.moved && distance > (press.pointerType === 'touch' ? 10 : DRAG_THRESHOLD) && !press.consumed) {
            press.moved = true;
            clearTimeout(press.longPress);
            beginDrag(press);
        }
        if (press.moved) continueDrag(press, e);
        return;
    }
    if (state.linking && !state.linking.done) updateLinkPreview(fieldPoint(e.clientX, e.clientY), thoughtAtPoint(e.clientX, e.clientY, state.linking.sourceId));
}

function onPointerUp(e) {
    if (state.linking && !state.press) {
        finishQuadrantLinking(e);
        return;
    }
    const press = state.press;
    if (!press || press.pointerId !== e.pointerId) return;
    state.press = null;
    clearTimeout(press.longPress);
    if (press.consumed) return;
    if (press.moved) endDrag(press, e);
    else click(press.target, press.modifiers, e);
}

function click(target, modifiers, e) {
    const view = state.view;
    switch (target.kind) {
        case 'thought': {
            if (modifiers.ctrl || modifiers.shift) {
                const has = state.selectedThoughts.includes(target.id);
                const ids = modifiers.ctrl && has ? state.selectedThoughts.filter(id => id !== target.id) : [...state.selectedThoughts, target.id];
                setSelection(ids, true);
                return;
            }
            if (target.id === view.activeId && target.icon) {
                invoke('OpenThoughtAttachment', target.id, e.clientX, e.clientY);
                return;
            }
            state.spawnFrom = target.id;
            invoke('ActivateThought', target.id);
            return;
        }
        case 'gate':
            startLinkPreview(view.activeId, target.relation, gatePoint(state.nodes.get(view.activeId), target.relation));
            finishLink(null, fieldPoint(e.clientX, e.clientY));
            return;
        case 'link': {
            const ids = modifiers.ctrl
                ? (state.selectedLinks.includes(target.id) ? state.selectedLinks.filter(id => id !== target.id) : [...state.selectedLinks, target.id])
                : [target.id];
            state.selectedLinks = ids;
            drawLinks();
            invoke('ActivateLink', ids);
            invoke('ShowLinkDialog', ids);
            return;
        }
        case 'link-meta':
            invoke('ShowLinkProperties', target.id);
            return;
        case 'expander':
            invoke(state.view.graph?.nodes?.[target.id]?.children?.length ? 'CollapseThought' : 'ExpandThought', target.id);
            return;
        case 'indicator':
            if (target.type === 'note') invoke('ShowNotesDialog', target.thoughtId, false);
            else if (target.type === 'tag') invoke('ActivateThought', target.id);
            return;
        case 'background':
            if (state.selectedThoughts.length) setSelection([], true);
            if (state.selectedLinks.length) {
                state.selectedLinks = [];
                drawLinks();
                invoke('ActivateLink', []);
            }
            if (state.keyboardItem) {
                state.keyboardItem = null;
                placeFocusCircle();
                invoke('SetKeyboardNavItemByIdAsync', null);
            }
            invoke('ExitEditModeRequested');
            return;
    }
}

function beginDrag(press) {
    const target = press.target;
    if (target.kind === 'thought' && !state.view.readOnly) {
        const node = state.nodes.get(target.id);
        if (!node) return;
        press.drag = { kind: 'thought', node, sourceZone: node.target.zone };
        node.element.classList.add('plx-dragging');
        if (press.pointerType === 'touch') invoke('FireHapticClick');
        for (const zone of ZONES) state.field.querySelector(`.zone-div[data-zone="${zone}"]`)?.classList.add('thought-drag');
    } else if (target.kind === 'gate' && !state.view.readOnly) {
        press.drag = { kind: 'gate' };
        startLinkPreview(state.view.activeId, target.relation, gatePoint(state.nodes.get(state.view.activeId), target.relation));
    } else if (target.kind === 'background') {
        const marquee = document.createElement('div');
        marquee.className = 'plx-marquee';
        state.layer.appendChild(marquee);
        press.drag = { kind: 'marquee', marquee, origin: fieldPoint(press.startX, press.startY) };
    }
}

function continueDrag(press, e) {
    const drag = press.drag;
    if (!drag) return;
    const point = fieldPoint(e.clientX, e.clientY);
    if (drag.kind === 'thought') {
        const node = drag.node;
        node.current = { ...node.current, x: point.x, y: point.y };
        node.from = { ...node.current };
        applyNode(node);
        drawLinks();
        const over = thoughtAtPoint(e.clientX, e.clientY, node.id);
        setDropTarget(over, over ? null : zoneAt(point));
    } else if (drag.kind === 'gate') {
        updateLinkPreview(point, thoughtAtPoint(e.clientX, e.clientY, state.view.activeId));
    } else if (drag.kind === 'marquee') {
        const o = drag.origin;
        Object.assign(drag.marquee.style, {
            left: Math.min(o.x, point.x) + 'px', top: Math.min(o.y, point.y) + 'px',
            width: Math.abs(point.x - o.x) + 'px', height: Math.abs(point.y - o.y) + 'px',
        });
        drag.rect = { left: Math.min(o.x, point.x), top: Math.min(o.y, point.y), right: Math.max(o.x, point.x), bottom: Math.max(o.y, point.y) };
    }
}

function setDropTarget(thoughtId, zone) {
    for (const node of state.nodes.values()) node.element.classList.toggle('plx-drop-target', node.id === thoughtId);
    for (const z of ZONES) state.field.querySelector(`.zone-div[data-zone="${z}"]`)?.classList.toggle('hovered', z === zone);
    state.dropTarget = { thoughtId, zone };
}

function endDrag(press, e) {
    const drag = press.drag;
    if (!drag) return;
    const point = fieldPoint(e.clientX, e.clientY);
    if (drag.kind === 'thought') {
        const node = drag.node;
        node.element.classList.remove('plx-dragging');
        const { thoughtId, zone } = state.dropTarget || {};
        setDropTarget(null, null);
        for (const z of ZONES) state.field.querySelector(`.zone-div[data-zone="${z}"]`)?.classList.remove('thought-drag');
        state.dropTarget = null;
        if (thoughtId) {
            // Dropped on another thought: it becomes that thought's child; with Ctrl held it keeps
            // its other parents, else it moves.
            invoke('LinkThoughts', thoughtId, node.id, LinkRelation.Child, !press.modifiers.ctrl && !e.ctrlKey && !e.metaKey, null, null);
        } else if (zone && state.view.layout !== PlexLayout.Outline) {
            const sourceZone = drag.sourceZone === 'active' ? '' : drag.sourceZone;
            const dropIndex = zone === sourceZone ? dropIndexInZone(zone, point, node.id) : -1;
            invoke('OnThoughtDroppedInZone', node.id, zone, sourceZone, dropIndex);
        } else if (state.view.layout === PlexLayout.Outline) {
            dropInOutline(node, point);
        }
        // Back to its place until the plex is redrawn with the change.
        animate(state.view.speed || 0.3);
    } else if (drag.kind === 'gate') {
        finishLink(thoughtAtPoint(e.clientX, e.clientY, state.view.activeId), point);
    } else if (drag.kind === 'marquee') {
        drag.marquee.remove();
        const r = drag.rect;
        if (!r) return;
        const inside = [...state.nodes.values()].filter(n => {
            if (n.removing || !n.current) return false;
            const b = boxOf(n);
            return b.right >= r.left && b.left <= r.right && b.bottom >= r.top && b.top <= r.bottom;
        }).map(n => n.id);
        const ids = press.modifiers.ctrl || press.modifiers.shift ? [...state.selectedThoughts, ...inside] : inside;
        setSelection(ids, true);
        reorderSelectionToVisualOrder();
    }
}

// Outline: dropped on the middle of a row it becomes that thought's child; between rows it moves
// to that place among its group (the rows with the same parent and relation).
function dropInOutline(node, point) {
    const rows = [...state.nodes.values()].filter(n => n !== node && !n.removing && n.target).sort((a, b) => a.target.y - b.target.y);
    const m = metrics();
    const row = rows.find(n => Math.abs(n.target.y - point.y) < m.rowStep * 0.45);
    if (!row) return;
    const offset = point.y - row.target.y;
    if (Math.abs(offset) < m.rowStep * 0.15 && row.id !== node.id) {
        invoke('LinkThoughts', row.id, node.id, LinkRelation.Child, true, null, null);
        return;
    }
    const group = row.target.zone === 'active' ? 'child' : row.target.zone;
    const index = row.target.index + (offset > 0 ? 1 : 0);
    invoke('OnThoughtReorderedInOutline', node.id, row.target.parentId || state.view.activeId, group, index);
}

function openContextMenu(target, clientX, clientY) {
    const point = { x: clientX, y: clientY };
    switch (target.kind) {
        case 'thought':
            if (target.icon) invoke('ShowContextMenuForThoughtIcon', point, target.id);
            else invoke('ShowContextMenuForThought', point, target.id, state.view.activeId, state.nodes.get(target.id)?.target?.zone ?? '');
            return true;
        case 'link':
        case 'link-meta':
            invoke('ShowContextMenuForLink', point, target.id);
            return true;
        case 'indicator':
            if (target.type === 'tag') invoke('ShowContextMenuForTag', point, target.thoughtId, target.id);
            else invoke('ShowContextMenuForThought', point, target.thoughtId, state.view.activeId, '');
            return true;
        case 'background':
            invoke('ShowContextMenuForPlex', point);
            return true;
    }
    return false;
}

function onContextMenu(e) {
    if (!state.view) return;
    if (state.press?.consumed) {
        e.preventDefault();
        return;
    }
    if (openContextMenu(targetOf(e.target), e.clientX, e.clientY)) e.preventDefault();
}

function onDoubleClick(e) {
    const target = targetOf(e.target);
    if (target.kind === 'background') invoke('OnPlexBackgroundDoubleClick');
    else if (target.kind === 'link') invoke('ShowLinkProperties', target.id);
}

function onAuxClick(e) {
    if (e.button === 1 && targetOf(e.target).kind === 'background') {
        e.preventDefault();
        invoke('OnPlexBackgroundMiddleClick');
    }
}

function onPointerOver(e) {
    if (state.options.touch || e.pointerType === 'touch' || state.press) return;
    const target = targetOf(e.target);
    let id = null, type = EntityType.None;
    if (target.kind === 'thought') { id = target.id; type = EntityType.Thought; }
    else if (target.kind === 'link') { id = target.id; type = EntityType.Link; }
    else if (target.kind === 'gate') target.element.classList.add('plx-gate-lit');
    for (const gate of state.gates) if (gate.element !== target.element) gate.element.classList.remove('plx-gate-lit');
    placeGates();
    // A truncated name shows in full while the pointer is on it.
    for (const node of state.nodes.values()) {
        const on = node.id === id;
        node.element.classList.toggle('plx-expanded-name', on && !state.options.expandsVertically);
        node.copy?.classList.toggle('multiline-wrap', on && state.options.expandsVertically && node.copy.scrollWidth > node.copy.clientWidth);
    }
    if (id === state.hoverId) return;
    state.hoverId = id;
    if (target.kind === 'indicator' && target.type === 'note') invoke('ShowNotesDialog', target.thoughtId, true);
    debounce('hover', 60, () => invoke('SetHoverItemByIdAsync', id, type));
}

function onWheel(e) {
    const view = state.view;
    if (!view) return;
    if (view.layout === PlexLayout.Outline) {
        const max = Math.max(0, state.outlineRows * metrics().rowStep * 0.85 + (state.outlineTop || 0) - fieldSize().h + 40);
        state.outlineScroll = Math.min(max, Math.max(0, (state.outlineScroll || 0) + e.deltaY));
        relayout(0);
        e.preventDefault();
        return;
    }
    if (view.layout !== PlexLayout.Normal) return;
    const zone = zoneAt(fieldPoint(e.clientX, e.clientY));
    if (!zone) return;
    const count = state.zoneCounts?.[zone] ?? 0;
    const shown = state.zoneShown?.[zone] ?? 0;
    if (count <= shown) return;
    e.preventDefault();
    const step = zone === 'parent' || zone === 'child' ? Math.max(1, Math.floor(state.zoneRects[zone].w / metrics().columnWidth)) : 1;
    const offset = Math.min(count - shown, Math.max(0, state.offsets[zone] + Math.sign(e.deltaY) * step));
    if (offset === state.offsets[zone]) return;
    state.offsets[zone] = offset;
    reportZoneRanges(true);
}

// ---------------------------------------------------------------------------------------------
// Link preview: a line from a gate (or from the radial menu) that follows the pointer until a
// target is chosen; LinkThoughts with no target opens the create-thought dialog there.

function startLinkPreview(sourceId, relation, from) {
    endLinkPreview();
    const line = svg('path', { fill: 'none', 'stroke-width': '2', 'stroke-dasharray': '6 5' });
    line.setAttribute('stroke', rgb(state.view?.colors?.gateHighlighted));
    state.hintSvg.appendChild(line);
    state.linking = { sourceId, relation, from, line };
    updateLinkPreview(from, null);
}

function updateLinkPreview(point, overId) {
    const linking = state.linking;
    if (!linking) return;
    const over = overId && state.nodes.get(overId);
    const to = over ? { x: boxOf(over).cx, y: boxOf(over).cy } : point;
    linking.line.setAttribute('d', `M${linking.from.x},${linking.from.y} L${to.x},${to.y}`);
    for (const node of state.nodes.values()) node.element.classList.toggle('plx-drop-target', node.id === overId);
}

function finishLink(targetId, point) {
    const linking = state.linking;
    if (!linking) return;
    for (const node of state.nodes.values()) node.element.classList.remove('plx-drop-target');
    const client = clientPoint(point.x, point.y);
    if (targetId) {
        endLinkPreview();
        invoke('LinkThoughts', linking.sourceId, targetId, linking.relation, false, null, null);
    } else {
        // The preview stays until PlexControl ends it (endDragLinkPreview) when the dialog closes.
        linking.line.setAttribute('d', `M${linking.from.x},${linking.from.y} L${point.x},${point.y}`);
        linking.done = true;
        invoke('LinkThoughts', linking.sourceId, null, linking.relation, false, client.x, client.y);
    }
}

function finishQuadrantLinking(e) {
    const linking = state.linking;
    if (!linking || linking.done || !linking.fromQuadrant) return;
    finishLink(thoughtAtPoint(e.clientX, e.clientY, linking.sourceId), fieldPoint(e.clientX, e.clientY));
}

function endLinkPreview() {
    state.linking?.line.remove();
    state.linking = null;
}

// ---------------------------------------------------------------------------------------------
// Keyboard: arrows move a highlight between the thoughts, Enter activates it, Space expands or
// collapses it, Escape clears it.

function nearestInDirection(fromId, key) {
    const from = state.nodes.get(fromId);
    if (!from?.current) return null;
    const origin = boxOf(from);
    let best = null, bestScore = Infinity;
    for (const node of state.nodes.values()) {
        if (node.id === fromId || node.removing || !node.current) continue;
        const b = boxOf(node);
        const dx = b.cx - origin.cx, dy = b.cy - origin.cy;
        const along = key === 'ArrowUp' ? -dy : key === 'ArrowDown' ? dy : key === 'ArrowLeft' ? -dx : dx;
        const across = key === 'ArrowUp' || key === 'ArrowDown' ? Math.abs(dx) : Math.abs(dy);
        if (along <= 2) continue;
        const score = along + across * 2;
        if (score < bestScore) { bestScore = score; best = node.id; }
    }
    return best;
}

function onKeyDown(e) {
    if (!state.view || state.options.dialogShowing || state.options.searchShowing || isEditable(e.target)) return;
    if (e.ctrlKey || e.metaKey || e.altKey) return;
    const current = state.keyboardItem || state.view.activeId;
    if (e.key.startsWith('Arrow')) {
        const next = nearestInDirection(current, e.key);
        if (!next) return;
        e.preventDefault();
        state.keyboardItem = next;
        placeFocusCircle();
        invoke('SetKeyboardNavItemByIdAsync', next);
    } else if (e.key === 'Enter' && state.keyboardItem) {
        e.preventDefault();
        const id = state.keyboardItem;
        state.keyboardItem = null;
        placeFocusCircle();
        state.spawnFrom = id;
        invoke('ActivateThought', id);
    } else if (e.key === ' ' && state.keyboardItem) {
        e.preventDefault();
        invoke('ToggleExpandCollapseFocusedThoughtAsync');
    } else if (e.key === 'Escape') {
        if (state.linking) endLinkPreview();
        if (state.keyboardItem) {
            state.keyboardItem = null;
            placeFocusCircle();
            invoke('SetKeyboardNavItemByIdAsync', null);
        }
    }
}

// ---------------------------------------------------------------------------------------------
// Drag hints used by the guided tours

function hintArrow(from, to, loop) {
    const colors = state.view?.colors || {};
    const group = svg('g', { class: 'plx-drag-hint' });
    const path = svg('path', { d: `M${from.x},${from.y} L${to.x},${to.y}`, fill: 'none', 'stroke-width': '3', 'stroke-dasharray': '7 7', 'stroke-linecap': 'round' });
    path.setAttribute('stroke', rgb(colors.gateHighlighted));
    path.style.animation = 'dragHintDash 0.6s linear infinite';
    const angle = Math.atan2(to.y - from.y, to.x - from.x);
    const head = svg('path', {
        d: `M${to.x},${to.y} L${to.x - 12 * Math.cos(angle - 0.45)},${to.y - 12 * Math.sin(angle - 0.45)} L${to.x - 12 * Math.cos(angle + 0.45)},${to.y - 12 * Math.sin(angle + 0.45)} Z`,
    });
    head.setAttribute('fill', rgb(colors.gateHighlighted));
    group.append(path, head);
    if (loop) {
        const dot = svg('circle', { r: '6' });
        dot.setAttribute('fill', rgb(colors.gateHighlighted));
        const motion = svg('animateMotion', { dur: '1.6s', repeatCount: 'indefinite', path: `M${from.x},${from.y} L${to.x},${to.y}` });
        dot.appendChild(motion);
        group.appendChild(dot);
    }
    state.hintSvg.appendChild(group);
}

// ---------------------------------------------------------------------------------------------
// Pinned and past thought lists (strips along the top and bottom of the plex)

function wireListScroll(containerSelector, listSelector, prefix) {
    const container = document.querySelector(containerSelector);
    if (!container || container.dataset.plxWired) return;
    container.dataset.plxWired = '1';
    const list = container.querySelector(listSelector);
    container.querySelector(`.${prefix}-scroll-left`)?.addEventListener('click', () => list?.scrollBy({ left: -200, behavior: 'smooth' }));
    container.querySelector(`.${prefix}-scroll-right`)?.addEventListener('click', () => list?.scrollBy({ left: 200, behavior: 'smooth' }));
    list?.addEventListener('wheel', e => {
        if (Math.abs(e.deltaY) > Math.abs(e.deltaX)) {
            list.scrollLeft += e.deltaY;
            e.preventDefault();
        }
    }, { passive: false });
    list?.addEventListener('scroll', () => syncList(container, list, prefix));
}

function syncList(container, list, prefix) {
    if (!container || !list) return;
    const overflowing = list.scrollWidth > list.clientWidth + 1;
    const buttons = container.querySelector(`.${prefix}-scroll-buttons`);
    if (buttons) buttons.style.display = overflowing ? '' : 'none';
}

function pinId(element) {
    return element.querySelector('[id^="tht-"]')?.id.slice(4) ?? null;
}

// Pins are reordered by dragging one along the strip; the new order goes to ReorderPinnedThoughts
// (the strip itself is redrawn by PlexControl from the saved order).
function wirePinReorder(list) {
    if (!list || list.dataset.plxReorder) return;
    list.dataset.plxReorder = '1';
    let drag = null;
    const items = () => [...list.children].filter(child => pinId(child));
    list.addEventListener('pointerdown', e => {
        if (e.button !== 0) return;
        const item = items().find(child => child.contains(e.target));
        if (item) drag = { item, x: e.clientX, moved: false, pointerId: e.pointerId };
    });
    list.addEventListener('pointermove', e => {
        if (!drag || drag.pointerId !== e.pointerId) return;
        if (!drag.moved && Math.abs(e.clientX - drag.x) > DRAG_THRESHOLD) {
            drag.moved = true;
            drag.item.style.opacity = '0.5';
            drag.line = document.createElement('div');
            drag.line.className = 'plx-drop-line';
            Object.assign(drag.line.style, { width: '2px', height: '1.2rem', position: 'fixed' });
            document.body.appendChild(drag.line);
        }
        if (!drag.moved) return;
        const others = items().filter(child => child !== drag.item);
        const before = others.find(child => { const b = child.getBoundingClientRect(); return e.clientX < b.left + b.width / 2; });
        drag.before = before ?? null;
        const box = (before ?? others[others.length - 1])?.getBoundingClientRect();
        if (box) Object.assign(drag.line.style, { left: (before ? box.left - 3 : box.right + 2) + 'px', top: box.top + 'px' });
    });
    const end = e => {
        if (!drag || drag.pointerId !== e.pointerId) return;
        const finished = drag;
        drag = null;
        if (!finished.moved) return;
        finished.item.style.opacity = '';
        finished.line?.remove();
        // The click that follows the drag must not open the pin.
        list.addEventListener('click', ev => { ev.stopPropagation(); ev.preventDefault(); }, { capture: true, once: true });
        const order = items().filter(child => child !== finished.item);
        const at = finished.before ? order.indexOf(finished.before) : order.length;
        order.splice(at, 0, finished.item);
        invoke('ReorderPinnedThoughts', order.map(pinId));
    };
    list.addEventListener('pointerup', end);
    list.addEventListener('pointercancel', end);
}

// ---------------------------------------------------------------------------------------------
// Wallpaper and backimator

function startBackimator() {
    if (!state.field || !state.options.backimator) return;
    if (!state.backimator) {
        state.backimator = new Backimator(state.field, state.backimatorSettings);
        state.backimator.start();
    } else {
        state.backimator.update(state.backimatorSettings);
    }
}

function stopBackimator() {
    state.backimator?.stop();
    state.backimator = null;
}

// ---------------------------------------------------------------------------------------------

function onFieldResized() {
    if (!state.field) return;
    const size = fieldSize();
    const previous = state.fieldSize;
    state.fieldSize = size;
    if (previous && Math.abs(previous.w - size.w) < 1 && Math.abs(previous.h - size.h) < 1) return;
    debounce('resize', 80, () => plexAnimator.onResize());
}

// Unbinds from the #field: listeners, timers, layers and what was drawn.
function tearDown() {
    for (const remove of state.listeners) remove();
    state.listeners = [];
    for (const timer of Object.values(state.timers)) clearTimeout(timer);
    state.timers = {};
    if (state.animation) cancelAnimationFrame(state.animation.handle);
    state.animation = null;
    state.resizeObserver?.disconnect();
    stopBackimator();
    state.svg?.remove();
    state.layer?.remove();
    state.hintSvg?.remove();
    Object.assign(state, {
        dotNet: null, field: null, deck: null, container: null, layer: null, svg: null, linkGroup: null, hintSvg: null,
        view: null, press: null, linking: null, gates: [], lastReported: null, fieldSize: null, lastLaidOutSize: null,
    });
    state.nodes.clear();
    state.linkElements.clear();
    state.links.clear();
    state.extraLinks.clear();
    state.indicators.clear();
}

export const plexAnimator = {
    // Binds to the #field and #deck PlexControl rendered; dotNetRef receives the callbacks.
    init(dotNetRef, backimatorSettings) {
        const field = document.getElementById('field');
        if (state.field && state.field !== field) tearDown();
        state.dotNet = dotNetRef;
        state.backimatorSettings = backimatorSettings;
        if (state.field === field) return;
        installStyle();
        state.field = field;
        state.deck = document.getElementById('deck');
        state.container = field.closest('[tabindex]') || field;
        state.svg = svg('svg', { class: 'plx-links' });
        state.linkGroup = svg('g');
        state.svg.appendChild(state.linkGroup);
        state.layer = document.createElement('div');
        state.layer.className = 'plx-layer';
        state.hintSvg = svg('svg', { class: 'plx-hints' });
        field.append(state.svg, state.layer, state.hintSvg);
        makeGates();
        listen(field, 'pointerdown', onPointerDown);
        listen(document, 'pointermove', onPointerMove);
        listen(document, 'pointerup', onPointerUp);
        listen(document, 'pointercancel', e => { if (state.press?.pointerId === e.pointerId) onPointerUp(e); });
        listen(field, 'contextmenu', onContextMenu);
        listen(field, 'dblclick', onDoubleClick);
        listen(field, 'auxclick', onAuxClick);
        listen(field, 'pointerover', onPointerOver);
        listen(field, 'pointerleave', () => { if (state.hoverId) { state.hoverId = null; invoke('SetHoverItemByIdAsync', null, EntityType.None); } });
        listen(field, 'wheel', onWheel, { passive: false });
        listen(state.container, 'keydown', onKeyDown);
        // The splitter bar next to the plex gets the plex's splitter menu.
        const bar = state.container.parentElement?.nextElementSibling;
        if (bar) listen(bar, 'contextmenu', e => { e.preventDefault(); invoke('ShowContextMenuForPlexSplitter', { x: e.clientX, y: e.clientY }); });
        state.resizeObserver = new ResizeObserver(onFieldResized);
        state.resizeObserver.observe(field);
        state.fieldSize = fieldSize();
    },

    // Lays out the graph PlexControl sends after each render and animates to it.
    start(orderedJobId, graph, isScrollEvent, zoneRanges, activeThoughtId, focusedItemId, isKeyboardNav, links, layout, animationSpeed, colors, isReadOnly, rowHeightPixels, thoughtFontSize) {
        if (!state.field) return;
        const previous = state.view;
        const activeChanged = previous?.activeId !== activeThoughtId;
        if (activeChanged) {
            state.offsets = { parent: 0, child: 0, jump: 0, sibling: 0 };
            state.extraLinks.clear();
            state.indicators.clear();
            state.linkMetadata.clear();
            state.expand = null;
            state.outlineScroll = 0;
            state.keyboardItem = null;
        } else if (!isScrollEvent) {
            state.expand = state.expand && document.getElementById('expand-deck')?.children.length ? state.expand : null;
        }
        state.view = {
            orderedJobId, graph, activeId: activeThoughtId, focusedId: focusedItemId, layout, speed: animationSpeed,
            colors: colors || {}, readOnly: !!isReadOnly, rowHeight: rowHeightPixels, fontSize: thoughtFontSize,
        };
        if (isKeyboardNav && focusedItemId && focusedItemId !== activeThoughtId) state.keyboardItem = focusedItemId;
        state.links = new Map((links || []).map(link => [link.id, link]));
        applyColors();
        // A newly active thought spreads its neighbours out from where it was.
        const spawnNode = activeChanged ? state.nodes.get(activeThoughtId) ?? state.nodes.get(state.spawnFrom) : null;
        const spawnPoint = spawnNode?.current ? { x: spawnNode.current.x, y: spawnNode.current.y } : null;
        state.spawnFrom = null;
        relayout(animationSpeed, spawnPoint);
        // Every start reports its ranges, unchanged ones too: an activation waits for the report
        // before it builds its final layout (PlexControl skips the relayout for unchanged ranges).
        state.lastReported = null;
        reportZoneRanges(false);
        plexAnimator.requestExtraLinks();
        const linkIds = [...state.links.keys()];
        if (linkIds.length) debounce('linkMetadata', 150, () => invoke('RequestLinkMetadata', linkIds.join(',')));
    },

    // Re-lays out the current graph for the new size (without animation).
    onResize() {
        if (!state.field) return;
        const wasEmpty = !state.lastLaidOutSize || state.lastLaidOutSize.w < 10 || state.lastLaidOutSize.h < 10;
        state.lastLaidOutSize = fieldSize();
        if (state.view) {
            relayout(0);
            if (wasEmpty && state.lastLaidOutSize.w >= 10 && state.view.layout === PlexLayout.Normal) invoke('InvalidateZoneRangesAndRefresh');
            else reportZoneRanges(false);
        }
        invoke('OnPlexResized');
    },

    // From a PlexControl being disposed: its #field has left the page by then. A plex that
    // replaced it (and is still on the page) keeps running.
    cleanUp() {
        const field = state.field;
        let tries = 0;
        const check = () => {
            if (state.field !== field) return;
            if (!field?.isConnected) tearDown();
            else if (tries++ < 20) setTimeout(check, 100);
        };
        check();
    },

    // Asks PlexControl for the links among, and the indicators of, the thoughts on screen.
    requestExtraLinks() {
        debounce('extraLinks', 120, () => {
            if (!state.view) return;
            const ids = [...state.nodes.keys()].filter(id => !state.nodes.get(id).removing);
            if (ids.length) invoke('RequestExtraLinks', state.view.activeId, ids.join(','));
        });
    },

    showExtraLinks(rowHeightPixels, activeThoughtId, links, indicatorLists) {
        if (!state.view || activeThoughtId !== state.view.activeId) return;
        state.extraLinks = new Map((links || []).map(link => [link.id, link]));
        state.indicators = new Map((indicatorLists || []).map(list => [list.thtId, list.indicators || []]));
        for (const node of state.nodes.values()) renderIndicators(node);
        drawLinks();
    },

    showLinkMetadata(metadata) {
        state.linkMetadata = new Map((metadata || []).map(m => [m.linkId, m]));
        drawLinks();
    },

    // The related thoughts of a thought, from PlexControlHelper's #expand-deck.
    showExpandResults(thoughtId, links) {
        const deck = document.getElementById('expand-deck');
        if (!deck || !state.view) return;
        const ids = [...deck.querySelectorAll('[id^="tht-"]')].map(e => e.id.slice(4));
        state.expand = { thtId: thoughtId, ids };
        for (const link of links || []) if (!state.links.has(link.id)) state.extraLinks.set(link.id, link);
        relayout(state.view.speed);
    },

    publishGraphLinkDeletionToCommandStudio(deletedLinkIdsJson) {
        let ids = [];
        try { ids = JSON.parse(deletedLinkIdsJson) || []; } catch { return; }
        for (const id of ids) {
            state.links.delete(id);
            state.extraLinks.delete(id);
        }
        state.selectedLinks = state.selectedLinks.filter(id => !ids.includes(id));
        drawLinks();
    },

    getThoughtElementId(thoughtId) {
        return state.nodes.has(thoughtId) && !state.nodes.get(thoughtId).removing ? 'plx_th_' + thoughtId : null;
    },

    getThoughtScreenCenter(thoughtId) {
        const element = state.nodes.get(thoughtId)?.element;
        if (!element) return null;
        const box = element.getBoundingClientRect();
        return { x: box.left + box.width / 2, y: box.top + box.height / 2 };
    },

    getThoughtIconScreenCenter(thoughtId) {
        const icon = state.nodes.get(thoughtId)?.element.querySelector('.tht-icon');
        if (!icon) return null;
        const box = icon.getBoundingClientRect();
        return { x: box.left + box.width / 2, y: box.top + box.height / 2 };
    },

    setSelectedThoughtIds(ids) {
        state.selectedThoughts = (ids || []).map(String);
        updateSelectionClasses();
    },

    setSelectedLinkIds(ids) {
        state.selectedLinks = (ids || []).map(String);
        drawLinks();
    },

    // Thoughts created a moment ago get a shrinking ring once they are in place.
    highlightNewThoughts(...thoughtIds) {
        state.pendingHighlights.push(...thoughtIds);
    },

    highlightThoughts(thoughtIds) {
        plexAnimator.removeHighlights();
        state.highlighted = thoughtIds || [];
        for (const id of state.highlighted) state.nodes.get(id)?.element.classList.add('plx-hint-target');
    },

    removeHighlights() {
        for (const id of state.highlighted) state.nodes.get(id)?.element.classList.remove('plx-hint-target');
        state.highlighted = [];
    },

    // An animated arrow from a thought's gate to another thought (fromId's gate `relation`).
    showDragHint(fromThoughtId, relation, toThoughtId, loop) {
        plexAnimator.removeDragHint();
        const from = state.nodes.get(fromThoughtId), to = state.nodes.get(toThoughtId);
        if (!from?.current || !to?.current) return;
        hintArrow(gatePoint(from, relation), { x: boxOf(to).cx, y: boxOf(to).cy }, loop);
        to.element.classList.add('plx-hint-target');
        state.highlighted.push(toThoughtId);
    },

    // An arrow pulling out of a gate of the thought (the active one when null), `length` pixels
    // long, turned by `angleDegrees` from the gate's own direction.
    showGateDragArrow(thoughtId, relation, angleDegrees, length) {
        plexAnimator.removeDragHint();
        const node = state.nodes.get(thoughtId || state.view?.activeId);
        if (!node?.current) return;
        const from = gatePoint(node, relation);
        const base = relation === LinkRelation.Parent ? -90 : relation === LinkRelation.Child ? 90 : relation === LinkRelation.Jump ? 180 : 0;
        const angle = (base + (angleDegrees || 0)) * Math.PI / 180;
        hintArrow(from, { x: from.x + Math.cos(angle) * (length || 120), y: from.y + Math.sin(angle) * (length || 120) }, true);
    },

    removeDragHint() {
        state.hintSvg?.querySelectorAll('.plx-drag-hint').forEach(e => e.remove());
        plexAnimator.removeHighlights();
    },

    showGateHighlights() {
        for (const gate of state.gates) gate.element.classList.add('plx-gate-pulse');
    },

    removeGateHighlights() {
        for (const gate of state.gates) gate.element.classList.remove('plx-gate-pulse');
    },

    // From the radial menu: a link line starts at the menu's point and follows the pointer; the
    // next press on a thought links to it, elsewhere opens the create-thought dialog there.
    startLinkingFromQuadrant(relation, point, thoughtId) {
        if (!state.field) return;
        const node = state.nodes.get(thoughtId);
        const from = node?.current ? gatePoint(node, relation) : fieldPoint(point.x, point.y);
        startLinkPreview(thoughtId, relation, from);
        state.linking.fromQuadrant = true;
    },

    endDragLinkPreview() {
        endLinkPreview();
    },

    crossfadeWallpaper(newWallpaperCss, durationMs) {
        const field = state.field;
        if (!field) return;
        const old = getComputedStyle(field);
        const fade = document.createElement('div');
        fade.className = 'plx-wallpaper-fade';
        Object.assign(fade.style, {
            backgroundImage: old.backgroundImage, backgroundColor: old.backgroundColor, backgroundSize: old.backgroundSize,
            backgroundPosition: old.backgroundPosition, opacity: '1', transition: `opacity ${durationMs || 500}ms ease`,
        });
        field.insertBefore(fade, field.firstChild);
        field.style.backgroundImage = newWallpaperCss;
        requestAnimationFrame(() => requestAnimationFrame(() => { fade.style.opacity = '0'; }));
        setTimeout(() => fade.remove(), (durationMs || 500) + 100);
    },

    setIsBackimatorEnabled(enabled) {
        state.options.backimator = !!enabled;
        if (enabled) startBackimator(); else stopBackimator();
    },

    reinitializeBackimator(settings) {
        state.backimatorSettings = settings;
        if (state.options.backimator) {
            stopBackimator();
            startBackimator();
        }
    },

    enablePresentationMode() {
        state.field?.classList.add('plx-presenting');
        document.documentElement.requestFullscreen?.().catch(() => { });
    },

    disablePresentationMode() {
        state.field?.classList.remove('plx-presenting');
        if (document.fullscreenElement) document.exitFullscreen?.().catch(() => { });
    },

    initPinnedThoughtsList() {
        wireListScroll('.pinned-thoughts-list-container', '.pinned-thoughts-list', 'pinned-thoughts-list');
        wirePinReorder(document.querySelector('.pinned-thoughts-list'));
    },

    initPastThoughtsList() {
        wireListScroll('.past-thoughts-list-container', '.past-thoughts-list', 'past-thoughts-list');
    },

    // After either strip re-renders: scroll buttons only when the strip overflows.
    syncAccessoryLists() {
        for (const prefix of ['pinned-thoughts-list', 'past-thoughts-list']) {
            const container = document.querySelector(`.${prefix}-container`);
            syncList(container, container?.querySelector(`.${prefix}`), prefix);
        }
    },

    resetPastThoughtsListScroll() {
        const list = document.querySelector('.past-thoughts-list');
        if (list) list.scrollLeft = 0;
    },

    setIsStraightLinksEnabled(enabled) { state.options.straightLinks = !!enabled; drawLinks(); },
    setIsTouchDevice(isTouch) { state.options.touch = !!isTouch; },
    setIsForceLayoutGatherEnabled(enabled) { state.options.gather = !!enabled; },
    setIsSearchUIShowing(showing) { state.options.searchShowing = !!showing; },
    setIsDialogShowing(showing) { state.options.dialogShowing = !!showing; },
    setListOverlayExpandsVertically(vertically) { state.options.expandsVertically = !!vertically; },

    setTagTextVisibility(visibility) {
        if (state.options.tagText === visibility) return;
        state.options.tagText = visibility;
        for (const node of state.nodes.values()) renderIndicators(node);
    },

    setTagIconVisibility(visibility) {
        if (state.options.tagIcon === visibility) return;
        state.options.tagIcon = visibility;
        for (const node of state.nodes.values()) renderIndicators(node);
    },

    setMinColumnWidth(width) {
        state.options.minColumnWidth = Number(width) || 200;
        if (state.view) { relayout(0); reportZoneRanges(false); }
    },

    setThoughtSpacing(spacing) {
        state.options.spacing = Number(spacing) || 100;
        if (state.view) { relayout(0); reportZoneRanges(false); }
    },
};
