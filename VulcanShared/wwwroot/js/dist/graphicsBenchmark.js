// The graphics benchmark page's drawing: each frame draws the chosen number of moving cubic curves
// on the canvas with the chosen renderer (Canvas 2D) and shows the frames per second.
let state = null;

function makeCurves(count, width, height) {
  const curves = new Float32Array(count * 8);
  for (let i = 0; i < curves.length; i += 2) {
    curves[i] = Math.random() * width;
    curves[i + 1] = Math.random() * height;
  }
  return curves;
}

function drawFrame(time) {
  if (!state || !state.running) return;
  const { canvas, context, curves, count } = state;
  const width = canvas.clientWidth, height = canvas.clientHeight;
  if (canvas.width !== width || canvas.height !== height) {
    canvas.width = width;
    canvas.height = height;
  }
  context.fillStyle = '#000';
  context.fillRect(0, 0, width, height);
  const sway = Math.sin(time / 500) * 40;
  context.lineWidth = 1;
  for (let i = 0; i < count; i++) {
    const c = i * 8;
    context.strokeStyle = `hsl(${(i * 37 + time / 20) % 360}, 80%, 60%)`;
    context.beginPath();
    context.moveTo(curves[c], curves[c + 1]);
    context.bezierCurveTo(curves[c + 2] + sway, curves[c + 3], curves[c + 4] - sway, curves[c + 5], curves[c + 6], curves[c + 7]);
    context.stroke();
  }
  state.frames++;
  if (time - state.since >= 1000) {
    if (state.fpsDisplay) state.fpsDisplay.textContent = `FPS: ${(state.frames * 1000 / (time - state.since)).toFixed(1)}`;
    state.frames = 0;
    state.since = time;
  }
  state.frame = requestAnimationFrame(drawFrame);
}

export const graphicsBenchmark = {
  /** Prepares the run; false when the canvas or the renderer is not available. */
  initialize(canvasId, renderer, curveCount, fpsDisplayId, rendererInfoId) {
    graphicsBenchmark.destroy();
    const canvas = document.getElementById(canvasId);
    const context = renderer === 'canvas2d' && canvas ? canvas.getContext('2d') : null;
    if (!context) return false;
    canvas.width = canvas.clientWidth;
    canvas.height = canvas.clientHeight;
    state = {
      canvas, context, count: curveCount, curves: makeCurves(curveCount, canvas.width, canvas.height),
      fpsDisplay: document.getElementById(fpsDisplayId), running: false, frames: 0, since: 0, frame: 0,
    };
    const info = document.getElementById(rendererInfoId);
    if (info) info.textContent = `Canvas 2D, ${curveCount.toLocaleString()} curves, ${canvas.width}x${canvas.height}`;
    return true;
  },

  start() {
    if (!state || state.running) return;
    state.running = true;
    state.frames = 0;
    state.since = performance.now();
    state.frame = requestAnimationFrame(drawFrame);
  },

  stop() {
    if (!state) return;
    state.running = false;
    cancelAnimationFrame(state.frame);
  },

  destroy() {
    graphicsBenchmark.stop();
    state = null;
  },
};
