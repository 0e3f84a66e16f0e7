// ReCaptchaControl's page side: renders the reCAPTCHA v2 widget (Google's api.js, loaded with
// render=explicit) into the control's div and reports its answers to the control.
(function () {
    // api.js may still be loading (or, offline, never arrive): render once grecaptcha is ready.
    function whenReady(callback, triesLeft) {
        if (window.grecaptcha && typeof window.grecaptcha.render === 'function') {
            window.grecaptcha.ready ? window.grecaptcha.ready(callback) : callback();
        } else if (triesLeft > 0) {
            setTimeout(function () { whenReady(callback, triesLeft - 1); }, 250);
        } else {
            console.warn('reCAPTCHA is not available; the widget was not rendered.');
        }
    }

    window.render_recaptcha = function (dotNetRef, elementId, siteKey) {
        whenReady(function () {
            var element = document.getElementById(elementId);
            if (!element || element.childElementCount > 0) return;
            window.grecaptcha.render(elementId, {
                sitekey: siteKey,
                callback: function (response) {
                    dotNetRef.invokeMethodAsync('CallbackOnReCaptchaSuccess', response);
                },
                'expired-callback': function () {
                    dotNetRef.invokeMethodAsync('CallbackOnReCaptchaExpired');
                }
            });
        }, 240);
    };
})();
