// TreeList (Venus): rows marked data-tree-draggable can be dragged to another place among their
// siblings (the rows of the same drag group and parent). A line shows where the row goes; on
// release the new order goes to TreeList.OnReorderFromJs as a TreeReorderEvent. The tree is found
// by its data-tree-list-instance. VenusJS.TreeListDragDropInvoke* calls `TreeListDragDropModule`.

const instances = new Map();

function rowsLike(tree, row) {
    const group = row.dataset.treeDragGroup, parent = row.dataset.treeDragParent ?? '';
    return [...tree.querySelectorAll('[data-tree-draggable]')]
        .filter(r => r.dataset.treeDragGroup === group && (r.dataset.treeDragParent ?? '') === parent);
}

export const TreeListDragDropModule = {
    setup(instanceId, dotNetRef) {
        TreeListDragDropModule.dispose(instanceId);
        const tree = document.querySelector(`[data-tree-list-instance="${instanceId}"]`);
        if (!tree) return;
        const state = { tree, dotNetRef, drag: null };
        state.down = e => {
            if (e.button !== 0) return;
            const row = e.target.closest('[data-tree-draggable]');
            if (!row || !tree.contains(row) || e.target.closest('input, textarea, [contenteditable="true"]')) return;
            state.drag = { row, y: e.clientY, pointerId: e.pointerId, moved: false };
        };
        state.move = e => {
            const drag = state.drag;
            if (!drag || drag.pointerId !== e.pointerId) return;
            if (!drag.moved && Math.abs(e.clientY - drag.y) > 6) {
                drag.moved = true;
                drag.siblings = rowsLike(tree, drag.row);
                drag.oldIndex = drag.siblings.indexOf(drag.row);
                drag.row.style.opacity = '0.5';
                drag.line = document.createElement('div');
                Object.assign(drag.line.style, { position: 'fixed', height: '2px', background: 'rgb(var(--vapp-accent-primary, 59 130 246))', pointerEvents: 'none', zIndex: '1000' });
                document.body.appendChild(drag.line);
            }
            if (!drag.moved) return;
            e.preventDefault();
            const others = drag.siblings.filter(r => r !== drag.row);
            let index = others.findIndex(r => { const b = r.getBoundingClientRect(); return e.clientY < b.top + b.height / 2; });
            if (index < 0) index = others.length;
            drag.newIndex = index;
            const anchor = others[Math.min(index, others.length - 1)];
            if (anchor) {
                const b = anchor.getBoundingClientRect();
                Object.assign(drag.line.style, { left: b.left + 'px', width: b.width + 'px', top: (index < others.length ? b.top : b.bottom) - 1 + 'px' });
            }
        };
        state.up = e => {
            const drag = state.drag;
            if (!drag || drag.pointerId !== e.pointerId) return;
            state.drag = null;
            if (!drag.moved) return;
            drag.row.style.opacity = '';
            drag.line?.remove();
            // The click that ends the drag must not select the row.
            tree.addEventListener('click', ev => { ev.stopPropagation(); ev.preventDefault(); }, { capture: true, once: true });
            if (drag.newIndex === undefined || drag.newIndex === drag.oldIndex) return;
            const ordered = drag.siblings.filter(r => r !== drag.row);
            ordered.splice(drag.newIndex, 0, drag.row);
            dotNetRef.invokeMethodAsync('OnReorderFromJs', {
                groupId: drag.row.dataset.treeDragGroup,
                parentId: drag.row.dataset.treeDragParent ?? null,
                draggedId: drag.row.dataset.treeRowId,
                oldIndex: drag.oldIndex,
                newIndex: drag.newIndex,
                orderedIds: ordered.map(r => r.dataset.treeRowId),
            }).catch(() => { });
        };
        tree.addEventListener('pointerdown', state.down);
        document.addEventListener('pointermove', state.move);
        document.addEventListener('pointerup', state.up);
        instances.set(instanceId, state);
    },

    dispose(instanceId) {
        const state = instances.get(instanceId);
        if (!state) return;
        state.tree.removeEventListener('pointerdown', state.down);
        document.removeEventListener('pointermove', state.move);
        document.removeEventListener('pointerup', state.up);
        state.drag?.line?.remove();
        instances.delete(instanceId);
    },
};
