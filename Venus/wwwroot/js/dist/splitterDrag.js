// Splitter (Venus): dragging the bar between two panes, and watching the container's size.
// During a drag this module owns the pointer and the panes' sizes (live) or the indicator line
// (not live); on release it reports the final position (percent of the first pane) and whether a
// pane was maximized by dragging the bar against an edge. VenusJS.SplitterDragInvoke* calls the
// members of `SplitterDragModule`.

// How far past a pane's minimum the bar must be pulled to maximize the other pane.
const MAXIMIZE_PULL_PX = 48;
const observed = new Map();

function paneStyle(percent, barOffset, animationMs) {
    return `flex: 0 0 calc(${percent}% - ${barOffset}px); overflow: hidden; transition: ${animationMs ? `flex ${animationMs}ms ease-out` : 'none'};`;
}

// Sizes both visual panes for a logical position (first pane's percent) or maximized pane.
function applyPanes(first, second, position, flip, maximized, barSize, transparentBar, borderSize, animationMs) {
    let visualFirst = flip ? 100 - position : position;
    let offsetFirst = transparentBar ? 0 : visualFirst / 100 * barSize;
    let offsetSecond = transparentBar ? 0 : (100 - visualFirst) / 100 * barSize;
    if (maximized !== 'none') {
        const firstIsMax = (maximized === 'first') !== flip;
        visualFirst = firstIsMax ? 100 : 0;
        offsetFirst = offsetSecond = borderSize || 0;
    }
    first.style.cssText = paneStyle(visualFirst, offsetFirst, animationMs);
    second.style.cssText = paneStyle(100 - visualFirst, offsetSecond, animationMs);
}

function clampPosition(position, size, minFirstPx, minSecondPx) {
    if (size <= 0) return position;
    const low = Math.min(100, minFirstPx / size * 100), high = Math.max(0, 100 - minSecondPx / size * 100);
    return low > high ? position : Math.min(high, Math.max(low, position));
}

export const SplitterDragModule = {
    startDrag(dotNetRef, container, first, second, splitter, pointerId, clientX, clientY, isHorizontal, flip, position,
        barSize, minFirstPx, minSecondPx, allowMaximizeFirst, allowMaximizeSecond, maximizedBorderSize, maximized,
        liveResize, indicator, animationMs, transparentBar) {
        const box = container.getBoundingClientRect();
        const size = isHorizontal ? box.width : box.height;
        const origin = isHorizontal ? box.left : box.top;
        let finalPosition = position;
        let finalMaximized = maximized;
        try { splitter.setPointerCapture(pointerId); } catch { }

        const move = e => {
            if (e.pointerId !== pointerId || size <= 0) return;
            const along = (isHorizontal ? e.clientX : e.clientY) - origin;
            const visual = Math.min(100, Math.max(0, along / size * 100));
            const logical = flip ? 100 - visual : visual;
            const firstPx = logical / 100 * size, secondPx = size - firstPx;
            finalMaximized = 'none';
            if (allowMaximizeSecond && firstPx < minFirstPx - MAXIMIZE_PULL_PX) finalMaximized = 'second';
            else if (allowMaximizeFirst && secondPx < minSecondPx - MAXIMIZE_PULL_PX) finalMaximized = 'first';
            finalPosition = clampPosition(logical, size, minFirstPx, minSecondPx);
            if (liveResize) {
                applyPanes(first, second, finalPosition, flip, finalMaximized, barSize, transparentBar, maximizedBorderSize, 0);
            } else if (indicator) {
                indicator.classList.remove('hidden');
                const shown = finalMaximized === 'none' ? (flip ? 100 - finalPosition : finalPosition) : ((finalMaximized === 'first') !== flip ? 100 : 0);
                indicator.style[isHorizontal ? 'left' : 'top'] = shown + '%';
            }
        };
        const up = e => {
            if (e.pointerId !== pointerId) return;
            splitter.removeEventListener('pointermove', move);
            splitter.removeEventListener('pointerup', up);
            splitter.removeEventListener('pointercancel', up);
            try { splitter.releasePointerCapture(pointerId); } catch { }
            indicator?.classList.add('hidden');
            applyPanes(first, second, finalPosition, flip, finalMaximized, barSize, transparentBar, maximizedBorderSize, animationMs);
            dotNetRef.invokeMethodAsync('OnDragEndFromJs', finalPosition, finalMaximized).catch(() => { });
        };
        splitter.addEventListener('pointermove', move);
        splitter.addEventListener('pointerup', up);
        splitter.addEventListener('pointercancel', up);
    },

    // Reports the container's size as it changes (both sides in Auto orientation, else the side
    // along the splitter), so the Splitter can switch orientation and keep its minimums.
    observeSplitterResize(container, first, second, splitter, isAuto, threshold, orientation, position, minFirstPx,
        minSecondPx, barSize, transparentBar, flip, maximized, dotNetRef, autoOrientationCallback, positionConstrainedCallback) {
        SplitterDragModule.unobserveResize(container);
        const entry = {
            first, second, isAuto, orientation, position, minFirstPx, minSecondPx, barSize, transparentBar, flip, maximized,
            dotNetRef, autoOrientationCallback, positionConstrainedCallback, frame: 0,
        };
        entry.observer = new ResizeObserver(() => {
            cancelAnimationFrame(entry.frame);
            entry.frame = requestAnimationFrame(() => {
                const box = container.getBoundingClientRect();
                if (entry.isAuto) dotNetRef.invokeMethodAsync('OnContainerResizedBoth', box.width, box.height).catch(() => { });
                else dotNetRef.invokeMethodAsync('OnContainerResized', entry.orientation === 'vertical' ? box.height : box.width).catch(() => { });
            });
        });
        entry.observer.observe(container);
        observed.set(container, entry);
    },

    // The Splitter's parameters changed: a position below a pane's minimum is moved up to it and
    // reported back, unless the position is forced.
    updateSplitterState(container, isAuto, position, minFirstPx, minSecondPx, flip, maximized, orientation, forcePosition) {
        const entry = observed.get(container);
        if (!entry) return;
        Object.assign(entry, { isAuto, position, minFirstPx, minSecondPx, flip, maximized });
        if (orientation) entry.orientation = orientation;
        if (forcePosition || maximized !== 'none') return;
        const box = container.getBoundingClientRect();
        const horizontal = entry.isAuto ? box.width - box.height > 0 : entry.orientation !== 'vertical';
        const constrained = clampPosition(position, horizontal ? box.width : box.height, minFirstPx, minSecondPx);
        if (Math.abs(constrained - position) > 0.01) {
            entry.position = constrained;
            entry.dotNetRef.invokeMethodAsync(entry.positionConstrainedCallback, constrained).catch(() => { });
        }
    },

    unobserveResize(container) {
        const entry = observed.get(container);
        if (!entry) return;
        entry.observer.disconnect();
        cancelAnimationFrame(entry.frame);
        observed.delete(container);
    },
};
