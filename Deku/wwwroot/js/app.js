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

    // Window sizes go to VenusSession.OnResize. On touch devices the visual viewport shrinks while the
    // soft keyboard is up: that is reported (OnSoftKeyboardVisibilityChanged) and its height kept in
    // --keyboard-height for layouts that leave room for it.
    window.venusProbeStartResizeListener = function (session) {
        var keyboardVisible = false;
        var report = function () {
            session.invokeMethodAsync('OnResize', window.innerWidth, window.innerHeight, 1.0);
        };
        var reportKeyboard = function () {
            var viewport = window.visualViewport;
            var keyboardHeight = Math.max(0, Math.round(window.innerHeight - viewport.height - viewport.offsetTop));
            document.documentElement.style.setProperty('--keyboard-height', keyboardHeight + 'px');
            var visible = keyboardHeight > window.innerHeight * 0.2;
            if (visible === keyboardVisible) return;
            keyboardVisible = visible;
            session.invokeMethodAsync('OnSoftKeyboardVisibilityChanged', visible);
        };
        window.addEventListener('resize', report);
        if (window.visualViewport && navigator.maxTouchPoints > 0) window.visualViewport.addEventListener('resize', reportKeyboard);
        report();
    };

    // Returns whether the text reached the clipboard.
    window.copyTextToClipboard = async function (text) {
        try {
            await navigator.clipboard.writeText(text);
            return true;
        } catch (e) {
            var area = document.createElement('textarea');
            area.value = text;
            area.style.cssText = 'position:fixed;left:-9999px;top:0';
            document.body.appendChild(area);
            area.select();
            var copied = false;
            try { copied = document.execCommand('copy'); } catch (e2) { copied = false; }
            area.remove();
            return copied;
        }
    };

    // Scripts loaded on demand (ReCaptchaControl): each source is added once; isScriptLoaded tells when
    // it has run.
    var scripts = {};
    window.loadScript = function (src, isAsync, isDefer) {
        if (scripts[src]) return;
        var entry = scripts[src] = { loaded: false, failed: false };
        var script = document.createElement('script');
        script.src = src;
        script.async = !!isAsync;
        script.defer = !!isDefer;
        script.onload = function () { entry.loaded = true; };
        script.onerror = function () { entry.failed = true; console.warn('Could not load script ' + src); };
        document.head.appendChild(script);
    };
    window.isScriptLoaded = function (src) { return !!(scripts[src] && scripts[src].loaded); };

    // A thought clicked in a list shows at once that it was taken (it dims) while the brain page
    // (BrainPage.PokeThought) activates it; selectComplete ends that when the page has done so.
    var selectPending = null;
    function endSelectFeedback() {
        if (!selectPending) return;
        selectPending.element.style.opacity = selectPending.opacity;
        clearTimeout(selectPending.timer);
        selectPending = null;
    }
    window.thoughtSelectFeedback = {
        brainPage: null,
        init: function (brainPage) { window.thoughtSelectFeedback.brainPage = brainPage; },
        pokeThought: function (element, thoughtId) {
            var brainPage = window.thoughtSelectFeedback.brainPage;
            if (!brainPage) return;
            endSelectFeedback();
            if (element && element.style) {
                selectPending = { element: element, opacity: element.style.opacity, timer: setTimeout(endSelectFeedback, 2000) };
                element.style.opacity = '0.6';
            }
            brainPage.invokeMethodAsync('PokeThought', thoughtId).catch(function (e) {
                endSelectFeedback();
                console.error('PokeThought failed: ' + (e && e.message || e));
            });
        },
        selectComplete: endSelectFeedback
    };

    window.updateTheme();
})();
