// The radial menu (RadialMenu, for touch): opened under the finger, it follows the finger until it
// is lifted; lifting it in the top, bottom, left or right quarter of the ring picks that quarter,
// lifting it in the centre circle (or outside the ring) closes the menu without a pick.
// VenusJS.RadialMenuJSInvoke* calls the members of `radialMenu`.

let dotNet = null;
let active = false;

const QUARTER_METHODS = {
    top: 'TopQuadrantSelected',
    bottom: 'BottomQuadrantActivated',
    left: 'LeftQuadrantActivated',
    right: 'RightQuadrantActivated',
};

function quarterAt(x, y) {
    const ring = document.getElementById('radial-menu');
    if (!ring) return null;
    const box = ring.getBoundingClientRect();
    const dx = x - (box.left + box.width / 2), dy = y - (box.top + box.height / 2);
    const distance = Math.hypot(dx, dy);
    // The centre circle is a third of the ring's width across.
    if (distance < box.width / 6 || distance > box.width / 2) return null;
    if (Math.abs(dx) > Math.abs(dy)) return dx > 0 ? 'right' : 'left';
    return dy > 0 ? 'bottom' : 'top';
}

function mark(quarter) {
    const ring = document.getElementById('radial-menu');
    if (!ring) return;
    ring.dataset.quarter = quarter ?? '';
    const angle = { top: 0, right: 90, bottom: 180, left: 270 }[quarter];
    ring.style.background = quarter
        ? `conic-gradient(from ${angle - 45}deg, rgb(127 127 127 / 30%) 0deg 90deg, transparent 90deg 360deg)`
        : '';
}

function onMove(e) {
    if (active) mark(quarterAt(e.clientX, e.clientY));
}

function onUp(e) {
    if (!active) return;
    // A tap that opened the menu ends here too; the menu stays until the next release.
    if (performance.now() - radialMenu.openedAt < 250 && !quarterAt(e.clientX, e.clientY)) return;
    const quarter = quarterAt(e.clientX, e.clientY);
    radialMenu.deactivateMenu();
    dotNet?.invokeMethodAsync(quarter ? QUARTER_METHODS[quarter] : 'MenuClosedWithoutQuadrantSelected').catch(() => { });
}

export const radialMenu = {
    openedAt: 0,

    init(dotNetRef) {
        dotNet = dotNetRef;
        if (window._radialMenuWired) return;
        window._radialMenuWired = true;
        document.addEventListener('pointermove', onMove, true);
        document.addEventListener('pointerup', onUp, true);
    },

    activateMenu() {
        if (!active) radialMenu.openedAt = performance.now();
        active = true;
    },

    deactivateMenu() {
        active = false;
        mark(null);
    },
};
