// The user action bar (the floating toolbar at the bottom, UserActionBar): a long press on a
// button enters reorder mode, in which buttons are dragged to a new place and removed with their
// cross; the bar fades out at an edge where its buttons overflow. VulcanJS.UserActionBarInvoke*
// calls the members of `userActionBar`.

const LONG_PRESS_MS = 600;
let dotNet = null;
let press = null;
let drag = null;

const bar = () => document.getElementById('bottom-toolbar-section');
const buttons = () => [...(bar()?.querySelectorAll('[data-button-index]') ?? [])];
const call = (method, ...args) => dotNet?.invokeMethodAsync(method, ...args).catch(() => { });

function onPointerDown(e) {
    const button = e.target.closest?.('[data-button-index]');
    if (!button || !bar()?.contains(button)) return;
    if (bar().classList.contains('reorder-mode')) {
        if (e.target.closest('.remove-button')) return;
        drag = { button, from: Number(button.dataset.buttonIndex), x: e.clientX, pointerId: e.pointerId, moved: false };
        return;
    }
    press = { button, timer: setTimeout(() => { press = null; userActionBar.enterReorderMode(); }, LONG_PRESS_MS), x: e.clientX, y: e.clientY };
}

function onPointerMove(e) {
    if (press && Math.hypot(e.clientX - press.x, e.clientY - press.y) > 8) {
        clearTimeout(press.timer);
        press = null;
    }
    if (!drag || drag.pointerId !== e.pointerId) return;
    if (!drag.moved && Math.abs(e.clientX - drag.x) > 6) drag.moved = true;
    if (!drag.moved) return;
    drag.button.style.transform = `translateX(${e.clientX - drag.x}px)`;
    drag.button.style.zIndex = '30';
    const others = buttons().filter(b => b !== drag.button);
    const before = others.findIndex(b => { const box = b.getBoundingClientRect(); return e.clientX < box.left + box.width / 2; });
    drag.to = before < 0 ? others.length : before;
}

function onPointerUp(e) {
    if (press) {
        clearTimeout(press.timer);
        press = null;
    }
    if (!drag || drag.pointerId !== e.pointerId) return;
    const finished = drag;
    drag = null;
    finished.button.style.transform = '';
    finished.button.style.zIndex = '';
    if (finished.moved && finished.to !== undefined && finished.to !== finished.from) call('ReorderButtons', finished.from, finished.to);
}

// A long press counts as the press that opened reorder mode, not as a click on the button.
function onContextMenu(e) {
    if (e.target.closest?.('#bottom-toolbar-section')) e.preventDefault();
}

export const userActionBar = {
    init(dotNetRef) {
        dotNet = dotNetRef;
        if (window._userActionBarWired) return;
        window._userActionBarWired = true;
        document.addEventListener('pointerdown', onPointerDown);
        document.addEventListener('pointermove', onPointerMove);
        document.addEventListener('pointerup', onPointerUp);
        document.addEventListener('pointercancel', onPointerUp);
        document.addEventListener('contextmenu', onContextMenu);
        window.addEventListener('resize', () => userActionBar.updateToolbarMask());
    },

    // In reorder mode: the crosses remove their buttons.
    setupButtonEvents() {
        for (const cross of bar()?.querySelectorAll('.remove-button[data-remove-index]') ?? []) {
            if (cross.dataset.wired) continue;
            cross.dataset.wired = '1';
            cross.addEventListener('click', e => {
                e.stopPropagation();
                call('RemoveButton', Number(cross.dataset.removeIndex));
            }, { capture: true });
        }
    },

    // The bar's edges fade where buttons are scrolled out of sight.
    updateToolbarMask() {
        const element = bar();
        if (!element) return;
        if (!element.dataset.maskWired) {
            element.dataset.maskWired = '1';
            element.addEventListener('scroll', () => userActionBar.updateToolbarMask());
        }
        const hiddenLeft = element.scrollLeft > 1;
        const hiddenRight = element.scrollLeft + element.clientWidth < element.scrollWidth - 1;
        const mask = hiddenLeft || hiddenRight
            ? `linear-gradient(to right, ${hiddenLeft ? 'transparent 0, black 24px' : 'black 0'}, ${hiddenRight ? 'black calc(100% - 24px), transparent 100%' : 'black 100%'})`
            : '';
        element.style.maskImage = mask;
        element.style.webkitMaskImage = mask;
    },

    enterReorderMode() {
        call('OnEnteredReorderMode');
    },

    exitReorderMode() {
        call('ExitReorderMode', true);
    },
};
