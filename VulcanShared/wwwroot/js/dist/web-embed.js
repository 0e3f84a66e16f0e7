// Keeps a native web view placed over its placeholder element: reports the element's rectangle
// (PositionWebEmbed) and the page zoom (UpdateZoomLevel) to the WebEmbedControl whenever they
// change, until tracking stops.
const tracked = new Map();
let dotNetHelper = null;

function report(id) {
  const entry = tracked.get(id);
  const element = document.getElementById(id);
  if (!entry || !element || !dotNetHelper) return;
  const rect = element.getBoundingClientRect();
  const key = [rect.left, rect.top, rect.width, rect.height].join(',');
  if (key !== entry.lastRect) {
    entry.lastRect = key;
    dotNetHelper.invokeMethodAsync('PositionWebEmbed', rect.left, rect.top, rect.width, rect.height).catch(() => {});
  }
  if (window.devicePixelRatio !== entry.lastZoom) {
    entry.lastZoom = window.devicePixelRatio;
    dotNetHelper.invokeMethodAsync('UpdateZoomLevel', window.devicePixelRatio).catch(() => {});
  }
}

export const webEmbedHelper = {
  setDotNetHelper(helper) {
    dotNetHelper = helper;
  },

  startTracking(id) {
    webEmbedHelper.stopTracking(id);
    const entry = { lastRect: '', lastZoom: 0 };
    const update = () => report(id);
    entry.update = update;
    entry.resizeObserver = new ResizeObserver(update);
    const element = document.getElementById(id);
    if (element) entry.resizeObserver.observe(element);
    window.addEventListener('resize', update);
    window.addEventListener('scroll', update, true);
    entry.interval = setInterval(update, 250);
    tracked.set(id, entry);
    update();
  },

  stopTracking(id) {
    const entry = tracked.get(String(id));
    if (!entry) return;
    entry.resizeObserver.disconnect();
    window.removeEventListener('resize', entry.update);
    window.removeEventListener('scroll', entry.update, true);
    clearInterval(entry.interval);
    tracked.delete(String(id));
  },
};
