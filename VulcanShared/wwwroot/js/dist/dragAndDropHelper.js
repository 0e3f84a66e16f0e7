// Drag and drop from outside the app (files, links, text) onto the plex's zones, its thoughts and
// the content area, and dragging attachments to reorder them. VulcanJS.DragAndDropHelperJSInvoke*
// calls these exports by bare name. Files dropped on a thought or on the content area reach C# the
// way InputFile reads them: the dropped files are put into the hidden file input named by the
// caller and its change event fires; the text of a drop goes through the callbacks.

const DROP_EFFECTS = ['copy', 'move', 'link'];
let defaultDropEffect = 'copy';
const attachmentHandlers = new Map();
const wired = new WeakSet();

function hasFiles(dataTransfer) {
    return !!dataTransfer && [...(dataTransfer.types || [])].includes('Files');
}

function droppedText(dataTransfer) {
    if (!dataTransfer) return '';
    return dataTransfer.getData('text/uri-list')?.split('\n').find(line => line && !line.startsWith('#'))
        || dataTransfer.getData('text/plain') || '';
}

// The dropped files, folders walked through, with the DropFileInfo list (name, size,
// lastModified, relativePath, isFromFolder) the C# side pairs with them by index. The entries
// must be taken while the drop event runs; reading them is asynchronous.
function collectDroppedFiles(dataTransfer) {
    const entries = [...(dataTransfer?.items || [])].filter(i => i.kind === 'file').map(i => i.webkitGetAsEntry?.());
    const loose = [...(dataTransfer?.files || [])];
    const files = [], infos = [];
    const add = (file, relativePath) => {
        files.push(file);
        infos.push({ name: file.name, size: file.size, lastModified: file.lastModified, relativePath, isFromFolder: !!relativePath });
    };
    const readDirectory = reader => new Promise(resolve => {
        const all = [];
        const next = () => reader.readEntries(batch => { if (!batch.length) resolve(all); else { all.push(...batch); next(); } }, () => resolve(all));
        next();
    });
    const walk = async (entry, path) => {
        if (entry.isFile) {
            const file = await new Promise(resolve => entry.file(resolve, () => resolve(null)));
            if (file) add(file, path ? path + '/' + file.name : '');
        } else if (entry.isDirectory) {
            for (const child of await readDirectory(entry.createReader())) await walk(child, (path ? path + '/' : '') + entry.name);
        }
    };
    return (async () => {
        if (!entries.length || entries.some(e => !e)) loose.forEach(f => add(f, ''));
        else for (const entry of entries) await walk(entry, '');
        return { files, json: JSON.stringify(infos) };
    })();
}

// Hands the dropped files to the InputFile with the given id, as if chosen in its dialog.
function passFilesToInput(inputFileId, files) {
    const input = document.getElementById(inputFileId);
    if (!input || !files?.length) return false;
    const transfer = new DataTransfer();
    for (const file of files) transfer.items.add(file);
    input.files = transfer.files;
    input.dispatchEvent(new Event('change', { bubbles: true }));
    return true;
}

function zoneElement(zone) {
    return document.querySelector(`.zone-div[data-zone="${zone}"]`);
}

export function showPlexZoneFeedback(zone) {
    zoneElement(zone)?.classList.add('hovered');
}

export function hidePlexZoneFeedback(zone) {
    zoneElement(zone)?.classList.remove('hovered');
}

// A plex zone (parent, child, jump, sibling): files dropped land on the zone's own InputFile;
// a link or text dropped goes to PlexDropZone.HandleDrop.
export function initDropZone(dotNetRef, zone, inputFileId) {
    const element = zoneElement(zone);
    if (!element || wired.has(element)) return;
    wired.add(element);
    element.addEventListener('dragover', e => {
        e.preventDefault();
        if (e.dataTransfer) e.dataTransfer.dropEffect = defaultDropEffect;
        showPlexZoneFeedback(zone);
    });
    element.addEventListener('dragleave', e => {
        if (!element.contains(e.relatedTarget)) hidePlexZoneFeedback(zone);
    });
    element.addEventListener('drop', e => {
        hidePlexZoneFeedback(zone);
        e.preventDefault();
        if (hasFiles(e.dataTransfer)) {
            // Their list first (PlexDropZone keeps it), then the files through the zone's input.
            collectDroppedFiles(e.dataTransfer)
                .then(({ files, json }) => dotNetRef.invokeMethodAsync('HandleDrop', zone, '', true, json).then(() => passFilesToInput(inputFileId, files)))
                .catch(() => { });
            return;
        }
        const text = droppedText(e.dataTransfer);
        if (text) dotNetRef.invokeMethodAsync('HandleDrop', zone, text, false, '[]').catch(() => { });
    });
}

// Drops on a thought in the plex attach the link or files to that thought.
export function initThoughtControlDragDetection(dotNetRef, inputFileId) {
    const field = document.getElementById('field');
    if (!field) return;
    field._plxDropRef = dotNetRef;
    if (wired.has(field)) return;
    wired.add(field);
    let over = null;
    const mark = element => {
        if (over === element) return;
        over?.classList.remove('plx-drop-target');
        over = element;
        over?.classList.add('plx-drop-target');
    };
    field.addEventListener('dragover', e => {
        const thought = e.target.closest?.('.plx-th');
        mark(thought);
        if (!thought) return;
        e.preventDefault();
        if (e.dataTransfer) e.dataTransfer.dropEffect = defaultDropEffect;
    });
    field.addEventListener('dragleave', e => { if (!field.contains(e.relatedTarget)) mark(null); });
    field.addEventListener('drop', e => {
        const thought = e.target.closest?.('.plx-th');
        mark(null);
        if (!thought) return;
        e.preventDefault();
        e.stopPropagation();
        const ref = field._plxDropRef;
        if (!hasFiles(e.dataTransfer)) {
            const text = droppedText(e.dataTransfer);
            if (text) ref.invokeMethodAsync('HandleThoughtControlDrop', thought.dataset.id, text, 0, '[]').catch(() => { });
            return;
        }
        collectDroppedFiles(e.dataTransfer)
            .then(({ files, json }) => ref.invokeMethodAsync('HandleThoughtControlDrop', thought.dataset.id, '', files.length, json).then(() => passFilesToInput(inputFileId, files)))
            .catch(() => { });
    });
}

// The content area takes links and files dropped anywhere on it as attachments of what it shows.
export function initContentAreaDragDetection(dotNetRef, inputFileId) {
    const area = document.getElementById('contentAreaOuter') || document.querySelector('.content-area-outer');
    if (!area) return;
    area._plxDropRef = dotNetRef;
    if (wired.has(area)) return;
    wired.add(area);
    const feedback = on => area.querySelectorAll('.attachments-section, .empty-drop-zone').forEach(e => e.classList.toggle('drop-hovered', on));
    area.addEventListener('dragover', e => {
        if (e.dataTransfer?.types?.includes('application/x-attachment')) return;
        e.preventDefault();
        if (e.dataTransfer) e.dataTransfer.dropEffect = defaultDropEffect;
        feedback(true);
    });
    area.addEventListener('dragleave', e => { if (!area.contains(e.relatedTarget)) feedback(false); });
    area.addEventListener('drop', e => {
        feedback(false);
        if (e.dataTransfer?.types?.includes('application/x-attachment')) return;
        e.preventDefault();
        const ref = area._plxDropRef;
        if (hasFiles(e.dataTransfer)) {
            collectDroppedFiles(e.dataTransfer)
                .then(({ files, json }) => ref.invokeMethodAsync('StoreFilePathsData', json).then(() => passFilesToInput(inputFileId, files)))
                .catch(() => { });
            return;
        }
        const text = droppedText(e.dataTransfer);
        if (text) ref.invokeMethodAsync('HandleContentAreaDrop', text, 0).catch(() => { });
    });
}

// Attachments of the content area reorder by dragging: a line shows where the dragged one goes
// (between rows in list mode, between tiles in grid mode); dragged out of the section it becomes
// an outside drag (StartAttachmentDragOperationAsync) where the platform has one.
export function initAttachmentDragAndDrop(dotNetRef, sectionId, viewMode) {
    const section = document.getElementById(sectionId);
    if (!section) return;
    const existing = attachmentHandlers.get(sectionId);
    if (existing && existing.section === section) {
        existing.ref = dotNetRef;
        existing.viewMode = viewMode;
        return;
    }
    cleanupAttachmentDragAndDrop(sectionId);
    const handler = { section, ref: dotNetRef, viewMode, drag: null };
    const items = () => [...section.querySelectorAll('[data-attachment-id]')];
    const isGrid = () => String(handler.viewMode).toLowerCase().includes('grid');
    const dropIndex = (x, y, dragged) => {
        const others = items().filter(item => item !== dragged);
        const index = others.findIndex(item => {
            const box = item.getBoundingClientRect();
            return isGrid() ? (y < box.bottom && x < box.left + box.width / 2) || y < box.top : y < box.top + box.height / 2;
        });
        return { index: index < 0 ? others.length : index, others };
    };
    const showLine = (others, index) => {
        const drag = handler.drag;
        if (!drag.line) {
            drag.line = document.createElement('div');
            drag.line.className = 'attachment-drop-line ' + (isGrid() ? 'vertical' : 'horizontal');
            section.style.position ||= 'relative';
            section.appendChild(drag.line);
        }
        const sectionBox = section.getBoundingClientRect();
        const ref = others[Math.min(index, others.length - 1)];
        if (!ref) return;
        const box = ref.getBoundingClientRect();
        const after = index >= others.length;
        if (isGrid()) {
            Object.assign(drag.line.style, { left: (after ? box.right : box.left) - sectionBox.left - 1 + 'px', top: box.top - sectionBox.top + 'px', height: box.height + 'px' });
        } else {
            Object.assign(drag.line.style, { top: (after ? box.bottom : box.top) - sectionBox.top - 1 + 'px' });
        }
    };
    handler.down = e => {
        if (e.button !== 0) return;
        const item = e.target.closest('[data-attachment-id]');
        if (!item || !section.contains(item)) return;
        handler.drag = { item, x: e.clientX, y: e.clientY, moved: false, pointerId: e.pointerId };
    };
    handler.move = e => {
        const drag = handler.drag;
        if (!drag || drag.pointerId !== e.pointerId) return;
        if (!drag.moved && Math.hypot(e.clientX - drag.x, e.clientY - drag.y) > 6) {
            drag.moved = true;
            drag.item.classList.add('drag-ghost');
        }
        if (!drag.moved) return;
        const box = section.getBoundingClientRect();
        const outside = e.clientX < box.left || e.clientX > box.right || e.clientY < box.top || e.clientY > box.bottom;
        if (outside && !drag.outside) {
            drag.outside = true;
            handler.ref.invokeMethodAsync('StartAttachmentDragOperationAsync', drag.item.dataset.attachmentId, e.screenX, e.screenY).catch(() => { });
        }
        const { index, others } = dropIndex(e.clientX, e.clientY, drag.item);
        drag.index = index;
        showLine(others, index);
    };
    handler.up = e => {
        const drag = handler.drag;
        if (!drag || drag.pointerId !== e.pointerId) return;
        handler.drag = null;
        drag.item.classList.remove('drag-ghost');
        drag.line?.remove();
        if (!drag.moved || drag.outside) return;
        // The click that ends a drag must not open the attachment.
        section.addEventListener('click', ev => { ev.stopPropagation(); ev.preventDefault(); }, { capture: true, once: true });
        const oldIndex = items().indexOf(drag.item);
        if (drag.index !== undefined && drag.index !== oldIndex)
            handler.ref.invokeMethodAsync('HandleAttachmentReorder', drag.item.dataset.attachmentId, drag.index).catch(() => { });
    };
    section.addEventListener('pointerdown', handler.down);
    document.addEventListener('pointermove', handler.move);
    document.addEventListener('pointerup', handler.up);
    attachmentHandlers.set(sectionId, handler);
}

export function cleanupAttachmentDragAndDrop(sectionId) {
    const handler = attachmentHandlers.get(sectionId);
    if (!handler) return;
    handler.section.removeEventListener('pointerdown', handler.down);
    document.removeEventListener('pointermove', handler.move);
    document.removeEventListener('pointerup', handler.up);
    handler.drag?.line?.remove();
    attachmentHandlers.delete(sectionId);
}

// Electron desktop shell: drops anywhere but a drop target must not open the file in the window;
// the drop effect shown follows the user's default drop operation.
export function initElectronNativeDropHandler() {
    if (window._plxElectronDrop) return;
    window._plxElectronDrop = true;
    window.addEventListener('dragover', e => {
        e.preventDefault();
        if (e.dataTransfer) e.dataTransfer.dropEffect = defaultDropEffect;
    });
    window.addEventListener('drop', e => e.preventDefault());
}

export function setDefaultDropEffect(effect) {
    defaultDropEffect = DROP_EFFECTS.includes(effect) ? effect : 'copy';
}
