// Helpers for VulcanShared pages (VulcanJS.VulcanUtilsInvoke*), plainest working form.
export const VulcanUtils = {
    // The app scrolls inside its own containers; the window itself is put back at the top when
    // something (a focused field, the soft keyboard) scrolls it, checked every intervalMs.
    startWindowScrollResetGuard(intervalMs) {
        if (window._vulcanScrollGuard) return;
        const reset = () => { if (window.scrollX !== 0 || window.scrollY !== 0) window.scrollTo(0, 0); };
        window.addEventListener('scroll', reset);
        window._vulcanScrollGuard = setInterval(reset, intervalMs || 500);
    },
};
