// Media preview controls: play, seek, volume, mute and full screen of an <audio>/<video> element,
// reporting its state back to the MediaPreviewer component (UpdatePlayState, UpdateTime,
// UpdateVolume, UpdateFullscreenState).
export const MediaControls = {
  initializeMediaControls(element, dotNetRef) {
    if (!element) return;
    if (element._venusMediaCleanup) element._venusMediaCleanup();
    const report = (method, ...args) => dotNetRef.invokeMethodAsync(method, ...args).catch(() => {});
    const handlers = {
      play: () => report('UpdatePlayState', true),
      pause: () => report('UpdatePlayState', false),
      ended: () => report('UpdatePlayState', false),
      timeupdate: () => report('UpdateTime', element.currentTime || 0, Number.isFinite(element.duration) ? element.duration : 0),
      loadedmetadata: () => report('UpdateTime', element.currentTime || 0, Number.isFinite(element.duration) ? element.duration : 0),
      volumechange: () => report('UpdateVolume', element.volume, element.muted),
    };
    const onFullscreen = () => report('UpdateFullscreenState', document.fullscreenElement === element);
    for (const [name, handler] of Object.entries(handlers)) element.addEventListener(name, handler);
    document.addEventListener('fullscreenchange', onFullscreen);
    element._venusMediaCleanup = () => {
      for (const [name, handler] of Object.entries(handlers)) element.removeEventListener(name, handler);
      document.removeEventListener('fullscreenchange', onFullscreen);
    };
    handlers.volumechange();
    handlers.loadedmetadata();
    report('UpdatePlayState', !element.paused);
  },

  togglePlayPause(element) {
    if (!element) return;
    if (element.paused) element.play().catch(() => {});
    else element.pause();
  },

  /** The share (0 to 1) of the seek bar left of clientX. */
  getClickPercentage(bar, clientX) {
    const rect = bar.getBoundingClientRect();
    return rect.width > 0 ? Math.min(1, Math.max(0, (clientX - rect.left) / rect.width)) : 0;
  },

  seekTo(element, time) {
    if (element && Number.isFinite(time)) element.currentTime = time;
  },

  setVolume(element, volume) {
    if (!element) return;
    element.volume = Math.min(1, Math.max(0, volume));
    if (element.volume > 0) element.muted = false;
  },

  toggleMute(element) {
    if (element) element.muted = !element.muted;
  },

  toggleFullscreen(element) {
    if (!element) return;
    if (document.fullscreenElement) document.exitFullscreen().catch(() => {});
    else if (element.requestFullscreen) element.requestFullscreen().catch(() => {});
  },
};
