// Horizontal swipes for DekuContainer (VulcanJS.GestureRecognizerJSInvoke*): a swipe to the right
// (OnSwipeRight) goes back, to the left (OnSwipeLeft) forward. A swipe is a mostly horizontal touch
// move of at least 80px, or a two-finger trackpad swipe (horizontal wheel deltas adding up to 150px in
// one gesture). Swipes over content that can itself scroll that way scroll it instead.
const touchDistance = 80;
const wheelDistance = 150;
const wheelGestureGapMs = 250;
let handlers = null;

// True when an element under the pointer can still scroll in the swipe's direction (dx > 0: content moves right).
function scrollsHorizontally(target, dx) {
    for (let el = target instanceof Element ? target : null; el && el !== document.body; el = el.parentElement) {
        if (el.scrollWidth <= el.clientWidth + 1 || !/(auto|scroll)/.test(getComputedStyle(el).overflowX)) continue;
        if (dx > 0 ? el.scrollLeft > 0 : el.scrollLeft + el.clientWidth < el.scrollWidth - 1) return true;
    }
    return false;
}

export const gestureRecognizer = {
    init(ref) {
        gestureRecognizer.cleanup();
        const swipe = dx => ref.invokeMethodAsync(dx > 0 ? 'OnSwipeRight' : 'OnSwipeLeft')
            .catch(error => console.error(`gestureRecognizer: swipe failed: ${error?.message ?? error}`));

        let start = null;
        const down = e => {
            start = e.touches.length === 1 ? { x: e.touches[0].clientX, y: e.touches[0].clientY, target: e.target } : null;
        };
        const up = e => {
            if (!start) return;
            const dx = e.changedTouches[0].clientX - start.x, dy = e.changedTouches[0].clientY - start.y;
            const target = start.target;
            start = null;
            if (Math.abs(dx) < touchDistance || Math.abs(dx) < 2 * Math.abs(dy) || scrollsHorizontally(target, dx)) return;
            swipe(dx);
        };

        // One trackpad gesture is a run of wheel events with no gap longer than wheelGestureGapMs; it
        // swipes at most once.
        let gesture = null;
        const wheel = e => {
            const now = Date.now();
            if (!gesture || now - gesture.last > wheelGestureGapMs) gesture = { dx: 0, dy: 0, done: false };
            gesture.last = now;
            gesture.dx -= e.deltaX;
            gesture.dy -= e.deltaY;
            if (gesture.done || e.ctrlKey || Math.abs(gesture.dx) < wheelDistance || Math.abs(gesture.dx) < 2 * Math.abs(gesture.dy)) return;
            if (scrollsHorizontally(e.target, gesture.dx)) return;
            gesture.done = true;
            swipe(gesture.dx);
        };

        document.addEventListener('touchstart', down, { passive: true });
        document.addEventListener('touchend', up, { passive: true });
        document.addEventListener('wheel', wheel, { passive: true });
        handlers = { down, up, wheel };
    },
    cleanup() {
        if (!handlers) return;
        document.removeEventListener('touchstart', handlers.down);
        document.removeEventListener('touchend', handlers.up);
        document.removeEventListener('wheel', handlers.wheel);
        handlers = null;
    },
};
