// Page-level functions that the app's C# calls by global name (MainLayout, PageContainer,
// VenusProbe), in their plainest working form.
(function () {
    var themeStorageKey = 'theme';

    // The window theme is kept in localStorage (as JSON) under one key; ThemingService reads it too.
    window.getThemeStorageKey = function () { return themeStorageKey; };

    function storedTheme() {
        try { return JSON.parse(localStorage.getItem(themeStorageKey) || 'null'); } catch (e) { return null; }
    }

    function isDark() {
        var theme = storedTheme();
        if (theme === 'Dark') return true;
        if (theme === 'Light') return false;
        return !!(window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
    }

    window.updateTheme = function () {
        document.documentElement.classList.toggle('dark', isDark());
    };

    // Files dropped outside a drop zone must not make the web view navigate to them.
    window.startGlobalDropPrevention = function () {
        ['dragover', 'drop'].forEach(function (name) {
            window.addEventListener(name, function (e) { e.preventDefault(); });
        });
    };

    window.venusProbeGetIsDark = isDark;

    // Four lines: user agent, platform, time zone offset in minutes, max touch points.
    window.venusProbeGetInfoForVenusSession = function () {
        return [navigator.userAgent, navigator.platform || '', String(new Date().getTimezoneOffset()), String(navigator.maxTouchPoints || 0)].join('\n');
    };

    window.venusProbeStartResizeListener = function (session) {
        var report = function () {
            session.invokeMethodAsync('OnResize', window.innerWidth, window.innerHeight, 1.0);
        };
        window.addEventListener('resize', report);
        report();
    };

    window.updateTheme();
})();
