// The backimator: coloured trails drifting slowly behind a view (the plex, the cards view, the
// about dialog), drawn on a canvas laid under the view's content. BrainSettings.BackimatorSettings
// (sent camel-cased) sets it up: waves (points that wander and leave trails) or circles (rings of
// points that turn and swell), five ARGB trail colours, pace, friction, drift, blur and fade-in.
// VulcanJS.StandaloneBackimatorInvoke* calls standaloneBackimator.start/stop by container id;
// plexAnimator.js uses the Backimator class for the plex's own background.

const FRAME_MS = 1000 / 60;

// ARGB int (signed, as C# sends it) to a CSS colour with the given alpha.
function argbToCss(argb, alpha) {
    const c = argb >>> 0;
    return `rgba(${(c >>> 16) & 255}, ${(c >>> 8) & 255}, ${c & 255}, ${alpha})`;
}

function num(value, fallback) {
    return typeof value === 'number' && isFinite(value) ? value : fallback;
}

// One wandering point for the wave type, or one ring centre for the circle type.
class Walker {
    constructor(width, height, index) {
        this.x = Math.random() * width;
        this.y = Math.random() * height;
        this.vx = 0;
        this.vy = 0;
        this.index = index;
        this.history = [];
        this.target = { x: this.x, y: this.y };
        this.age = 0;
    }
}

export class Backimator {
    constructor(container, settings) {
        this.container = container;
        this.settings = settings || {};
        this.canvas = document.createElement('canvas');
        this.canvas.className = 'backimator-canvas';
        Object.assign(this.canvas.style, {
            position: 'absolute', left: '0', top: '0', width: '100%', height: '100%',
            pointerEvents: 'none', zIndex: '0', opacity: '0',
        });
        this.context = this.canvas.getContext('2d');
        this.walkers = [];
        this.frame = 0;
        this.rotation = 0;
        this.running = false;
        this.lastTime = 0;
        this.tick = this.tick.bind(this);
    }

    start() {
        if (this.running) return;
        this.running = true;
        // Under the view's own content: first child of the container.
        this.container.insertBefore(this.canvas, this.container.firstChild);
        this.resize();
        const fade = num(this.settings.fadeInDuration, 600);
        this.canvas.style.transition = `opacity ${fade}ms ease-in`;
        requestAnimationFrame(() => { this.canvas.style.opacity = '1'; });
        this.observer = new ResizeObserver(() => this.resize());
        this.observer.observe(this.container);
        this.lastTime = performance.now();
        this.handle = requestAnimationFrame(this.tick);
    }

    stop() {
        this.running = false;
        if (this.handle) cancelAnimationFrame(this.handle);
        this.observer?.disconnect();
        this.canvas.remove();
    }

    // New settings take effect at once; the walkers start over.
    update(settings) {
        this.settings = settings || {};
        this.walkers = [];
        this.resize();
    }

    resize() {
        const w = Math.max(1, this.container.clientWidth);
        const h = Math.max(1, this.container.clientHeight);
        if (this.canvas.width !== w || this.canvas.height !== h) {
            this.canvas.width = w;
            this.canvas.height = h;
        }
        const count = Math.max(1, Math.min(12, Math.round(num(this.settings.waveCount, 3))));
        while (this.walkers.length < count) this.walkers.push(new Walker(w, h, this.walkers.length));
        this.walkers.length = count;
    }

    colors() {
        const s = this.settings;
        return [s.trailColor1, s.trailColor2, s.trailColor3, s.trailColor4, s.trailColor5]
            .map(c => (typeof c === 'number' ? c : 0xFF3FA9F5));
    }

    tick(now) {
        if (!this.running) return;
        const steps = Math.min(4, Math.max(1, Math.round((now - this.lastTime) / FRAME_MS)));
        this.lastTime = now;
        for (let i = 0; i < steps; i++) this.step();
        this.draw();
        this.handle = requestAnimationFrame(this.tick);
    }

    // Moves every walker one frame: towards a target that changes every changeTime seconds, with
    // friction, a speed limit, squareness (moves snap to the axes) and a steady drift.
    step() {
        const s = this.settings;
        const w = this.canvas.width, h = this.canvas.height;
        const pace = num(s.pace, 1), friction = num(s.friction, 0.9), maxVelocity = num(s.maxVelocity, 2) * pace;
        const changeFrames = Math.max(1, num(s.changeTime, 10) * 60 / Math.max(0.1, pace));
        const squareness = Math.min(1, Math.max(0, num(s.squareness, 0)));
        const interval = Math.max(1, Math.round(num(s.historyInterval, 2)));
        const maxHistory = Math.max(2, Math.round(num(s.maxHistory, 30)));
        const circle = s.waveType === 1;
        const driftX = circle ? num(s.circleXDrift, 0) : num(s.xDrift, 0);
        const driftY = circle ? num(s.circleYDrift, 0) : num(s.yDrift, 0);
        this.frame++;
        this.rotation += num(s.circleRotation, 0) * 0.01 * pace;
        for (const walker of this.walkers) {
            if (walker.age++ % Math.round(changeFrames) === 0)
                walker.target = { x: Math.random() * w, y: Math.random() * h };
            let ax = (walker.target.x - walker.x) * 0.0008 * pace;
            let ay = (walker.target.y - walker.y) * 0.0008 * pace;
            if (squareness > 0) {
                if (Math.abs(ax) > Math.abs(ay)) ay *= 1 - squareness; else ax *= 1 - squareness;
            }
            walker.vx = (walker.vx + ax) * friction + driftX * 0.05;
            walker.vy = (walker.vy + ay) * friction + driftY * 0.05;
            const speed = Math.hypot(walker.vx, walker.vy);
            if (speed > maxVelocity) { walker.vx *= maxVelocity / speed; walker.vy *= maxVelocity / speed; }
            walker.x = (walker.x + walker.vx + w) % w;
            walker.y = (walker.y + walker.vy + h) % h;
            if (this.frame % interval === 0) {
                const last = walker.history[walker.history.length - 1];
                // A wrap around the edge starts a new trail piece instead of a line across.
                if (last && (Math.abs(last.x - walker.x) > w / 2 || Math.abs(last.y - walker.y) > h / 2)) walker.history = [];
                walker.history.push({ x: walker.x, y: walker.y, rotation: this.rotation });
                if (walker.history.length > maxHistory) walker.history.shift();
            }
        }
    }

    draw() {
        const s = this.settings;
        const ctx = this.context;
        const colors = this.colors();
        const alpha = Math.min(1, Math.max(0, num(s.trailAlpha, 0.5)));
        ctx.clearRect(0, 0, this.canvas.width, this.canvas.height);
        ctx.lineWidth = Math.max(0.5, num(s.trailWidth, 2));
        ctx.lineCap = 'round';
        ctx.lineJoin = 'round';
        const blur = num(s.trailBlur, 0) + num(s.mainBlur, 0);
        ctx.filter = blur > 0 ? `blur(${blur}px)` : 'none';
        for (const walker of this.walkers) {
            const color = colors[walker.index % colors.length];
            if (s.waveType === 1) this.drawCircles(ctx, walker, color, alpha);
            else this.drawWave(ctx, walker, color, alpha);
        }
    }

    drawWave(ctx, walker, color, alpha) {
        const points = walker.history;
        for (let i = 1; i < points.length; i++) {
            ctx.strokeStyle = argbToCss(color, alpha * i / points.length);
            ctx.beginPath();
            ctx.moveTo(points[i - 1].x, points[i - 1].y);
            ctx.lineTo(points[i].x, points[i].y);
            ctx.stroke();
        }
    }

    // A ring of circleSlices points around each remembered centre; older rings are fainter and,
    // with circleExpand, wider; circleDeform squeezes the ring, circleTrailRotation turns old rings.
    drawCircles(ctx, walker, color, alpha) {
        const s = this.settings;
        const slices = Math.max(3, Math.round(num(s.circleSlices, 6)));
        const radius = num(s.circleRadius, 100);
        const deform = num(s.circleDeform, 0);
        const expand = num(s.circleExpand, 0);
        const trailRotation = num(s.circleTrailRotation, 0);
        const points = walker.history;
        points.forEach((centre, i) => {
            const age = points.length - 1 - i;
            const r = radius * (1 + expand * age * 0.02);
            ctx.strokeStyle = argbToCss(color, alpha * (i + 1) / points.length);
            ctx.beginPath();
            for (let k = 0; k <= slices; k++) {
                const angle = centre.rotation + trailRotation * age * 0.01 + k * 2 * Math.PI / slices;
                const squeeze = 1 + deform * 0.01 * Math.sin(angle * 2);
                const x = centre.x + Math.cos(angle) * r * squeeze;
                const y = centre.y + Math.sin(angle) * r / squeeze;
                if (k === 0) ctx.moveTo(x, y); else ctx.lineTo(x, y);
            }
            ctx.stroke();
        });
    }
}

// Running backimators by container id.
const running = new Map();

export const standaloneBackimator = {
    // Starts the backimator under the content of the element with the given id; a second start
    // on the same element only takes the new settings.
    start(containerId, settings) {
        const container = document.getElementById(containerId);
        if (!container) return;
        const current = running.get(containerId);
        if (current && current.container === container) {
            current.update(settings);
            return;
        }
        current?.stop();
        if (getComputedStyle(container).position === 'static') container.style.position = 'relative';
        const backimator = new Backimator(container, settings);
        running.set(containerId, backimator);
        backimator.start();
    },

    stop(containerId) {
        running.get(containerId)?.stop();
        running.delete(containerId);
    },
};
