// The fonts installed on this device, through the browser's Local Font Access API where it has one.
export const localFontHelper = {
  isLocalFontAccessSupported() {
    return typeof window.queryLocalFonts === 'function';
  },

  /** The family names of the local fonts, each once, sorted. */
  async getLocalFonts() {
    if (typeof window.queryLocalFonts !== 'function') return [];
    try {
      const fonts = await window.queryLocalFonts();
      return [...new Set(fonts.map(font => font.family))].sort((a, b) => a.localeCompare(b));
    } catch (error) {
      console.warn('localFontHelper', error);
      return [];
    }
  },
};
