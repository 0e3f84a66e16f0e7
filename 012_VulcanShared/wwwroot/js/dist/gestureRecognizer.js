// Horizontal swipes for DekuContainer (VulcanJS.GestureRecognizerJSInvoke*), plainest working
// form: a mostly horizontal swipe of at least 80px calls OnSwipeLeft or OnSwipeRight.
let handlers = null;

export const gestureRecognizer = {
    init(ref) {
        gestureRecognizer.cleanup();
        let start = null;
        const down = e => { start = { x: e.touches[0].clientX, y: e.touches[0].clientY }; };
        const up = e => {
            if (!start) return;
            const dx = e.changedTouches[0].clientX - start.x, dy = e.changedTouches[0].clientY - start.y;
            start = null;
            if (Math.abs(dx) < 80 || Math.abs(dx) < 2 * Math.abs(dy)) return;
            ref.invokeMethodAsync(dx < 0 ? 'OnSwipeLeft' : 'OnSwipeRight');
        };
        document.addEventListener('touchstart', down, { passive: true });
        document.addEventListener('touchend', up, { passive: true });
        handlers = { down, up };
    },
    cleanup() {
        if (!handlers) return;
        document.removeEventListener('touchstart', handlers.down);
        document.removeEventListener('touchend', handlers.up);
        handlers = null;
    },
};
