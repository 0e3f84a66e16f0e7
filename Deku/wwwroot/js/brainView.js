// Page-level functions of the brain view that the C# calls by global name: brainPage (BrainPage:
// which area has the focus, the presentation-mode keys, leaving full screen), the native drop
// handler (MainPage's native drops, routed by DekuBridge to the plex, a thought, the content area
// or an upload control) and the upload controls' drop feedback.
(function () {
    var brainPageCleanup = null;

    function call(ref, method) {
        if (!ref) return;
        var args = Array.prototype.slice.call(arguments, 2);
        ref.invokeMethodAsync.apply(ref, [method].concat(args)).catch(function () { });
    }

    function isEditable(element) {
        return !!element && (element.isContentEditable || ['INPUT', 'TEXTAREA', 'SELECT'].indexOf(element.tagName) >= 0);
    }

    window.brainPage = {
        // Reports the area (toolbar, plex, the content area's properties or notes) that takes the
        // pointer or the focus, once per change; passes "/" and, in presentation mode, the keys
        // that close its search; tells BrainPage when full screen ends.
        init: function (dotNetRef, toolbarId, plexId, contentId) {
            if (brainPageCleanup) brainPageCleanup();
            var current = null;
            var areaOf = function (element) {
                // A menu, popup or dialog shown over the plex (its type or tag list's field, the link
                // label dialog) is no area of its own.
                if (!element || !element.closest || element.closest('.popup-window, .dialog-base')) return null;
                if (element.closest('#thought-properties-display')) return 'thought-properties-display';
                if (element.closest('#attachments-and-note-section')) return 'attachments-and-note-section';
                if (element.closest('#' + toolbarId)) return toolbarId;
                if (element.closest('#' + plexId)) return plexId;
                if (element.closest('#' + contentId)) return contentId;
                return null;
            };
            var focus = function (e) {
                var area = areaOf(e.target);
                if (!area || area === current) return;
                current = area;
                call(dotNetRef, 'HandleAreaFocus', area);
            };
            var keys = function (e) {
                if (e.ctrlKey || e.metaKey || e.altKey) return;
                if (e.key === '/' && !isEditable(e.target)) {
                    e.preventDefault();
                    call(dotNetRef, 'HandlePresentationModeKeyPress', '/');
                } else if (document.fullscreenElement && ['Escape', 'Backspace', 'ArrowLeft', 'ArrowRight', 'ArrowUp', 'ArrowDown'].indexOf(e.key) >= 0) {
                    call(dotNetRef, 'HandlePresentationModeKeyPress', e.key);
                }
            };
            var fullscreen = function () {
                if (!document.fullscreenElement) call(dotNetRef, 'HandleFullscreenExited');
            };
            document.addEventListener('pointerdown', focus, true);
            document.addEventListener('focusin', focus, true);
            document.addEventListener('keydown', keys);
            document.addEventListener('fullscreenchange', fullscreen);
            brainPageCleanup = function () {
                document.removeEventListener('pointerdown', focus, true);
                document.removeEventListener('focusin', focus, true);
                document.removeEventListener('keydown', keys);
                document.removeEventListener('fullscreenchange', fullscreen);
            };
        }
    };

    // Drops the native shell reports (DekuBridge.HandleNativeDropAsync) go to the registered
    // control; the drop data is NativeDropData JSON.
    var uploadControls = {};
    window.blazorNativeDropHandler = {
        plexControl: null,
        attachmentsControl: null,
        registerPlexControl: function (dotNetRef) { this.plexControl = dotNetRef; },
        registerAttachmentsControl: function (dotNetRef) { this.attachmentsControl = dotNetRef; },
        registerUploadControl: function (elementId, dotNetRef) { uploadControls[elementId] = dotNetRef; },
        handlePlexZoneDrop: function (dropDataJson, zone) { call(this.plexControl, 'HandleNativeGraphDropUrlAsync', dropDataJson, zone); },
        handleThoughtDrop: function (dropDataJson, thoughtId) { call(this.plexControl, 'HandleNativeThoughtDropUrlAsync', thoughtId, dropDataJson); },
        handleContentAreaDrop: function (dropDataJson) { call(this.attachmentsControl, 'HandleNativeContentAreaDropAsync', dropDataJson); },
        handleUploadControlDrop: function (dropDataJson, elementId) {
            var ref = uploadControls[elementId];
            if (!ref) {
                // The drop was on an element inside the control.
                var element = document.getElementById(elementId);
                for (var id in uploadControls) {
                    var control = document.getElementById(id);
                    if (control && element && control.contains(element)) ref = uploadControls[id];
                }
            }
            call(ref, 'HandleNativeDropAsync', dropDataJson);
        }
    };

    window.dragAndDropHelper = window.dragAndDropHelper || {};

    // An upload control's file input lies over its drop area; the area lights up while files are
    // dragged over it.
    window.dragAndDropHelper.initUploadControlFeedback = function (inputFileId) {
        var input = document.getElementById(inputFileId);
        if (!input || input.dataset.feedbackWired) return;
        input.dataset.feedbackWired = '1';
        var area = input.parentElement && input.parentElement.querySelector('.upload-control-feedback');
        if (!area) return;
        var on = function () { area.classList.add('drop-hovered'); };
        var off = function () { area.classList.remove('drop-hovered'); };
        input.addEventListener('dragenter', on);
        input.addEventListener('dragover', on);
        input.addEventListener('dragleave', off);
        input.addEventListener('drop', off);
    };

    // What lies under a point of the page as a native drop target (JSON for DekuBridge): a
    // thought of the plex, a plex zone, an upload control or the content area; null for none.
    window.dragAndDropHelper.getDropTargetAtPosition = function (clientX, clientY) {
        var element = document.elementFromPoint(clientX, clientY);
        if (!element) return null;
        var thought = element.closest('.plx-th');
        if (thought) return JSON.stringify({ type: 'thought', id: thought.dataset.id });
        var zone = element.closest('.zone-div[data-zone]');
        if (zone) return JSON.stringify({ type: 'plex-zone', zone: zone.dataset.zone });
        for (var id in uploadControls) {
            var control = document.getElementById(id);
            if (control && control.contains(element)) return JSON.stringify({ type: 'upload-control', elementId: id });
        }
        if (element.closest('#contentAreaOuter')) return JSON.stringify({ type: 'content-area' });
        return null;
    };
})();
