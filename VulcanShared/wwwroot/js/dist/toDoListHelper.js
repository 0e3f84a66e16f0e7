// The to-do list panel (ToDoListControl): a click on an item's box marks it done or open
// (ToggledLineId), a click on a section's arrow folds the section (SetExpandedState). The line id
// is the guid at the end of the element id after "-line-num-" (or "-line-num-sm-").
const LINE_ID_RX = /-line-num-(?:sm-)?([0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12})$/i;

function lineIdOf(element) {
  for (let node = element; node && node.id !== 'todo-list-container'; node = node.parentElement) {
    const match = node.id && LINE_ID_RX.exec(node.id);
    if (match) return match[1];
    const inner = node.querySelector && node.querySelector('[id*="-line-num-"]');
    if (inner && node.tagName !== 'UL' && node.tagName !== 'DIV') return LINE_ID_RX.exec(inner.id)?.[1];
  }
  return null;
}

let dotNetRef = null;

function onClick(event) {
  if (!dotNetRef) return;
  const target = event.target;
  const toggle = target.closest('.toggle-button');
  if (toggle) {
    const heading = toggle.parentElement && toggle.parentElement.querySelector('[id*="-line-num-"]');
    const lineId = heading && LINE_ID_RX.exec(heading.id)?.[1];
    if (lineId) dotNetRef.invokeMethodAsync('SetExpandedState', lineId, toggle.classList.contains('rotated')).catch(() => {});
    return;
  }
  const box = target.closest('span.todo, span.done, input[type=checkbox]');
  if (!box) return;
  const lineId = lineIdOf(box);
  if (!lineId) return;
  event.preventDefault();
  const isSet = box.tagName === 'INPUT' ? !box.hasAttribute('checked') : box.classList.contains('todo');
  dotNetRef.invokeMethodAsync('ToggledLineId', lineId, isSet).catch(() => {});
}

export const toDoListHelper = {
  init(reference) {
    dotNetRef = reference;
    document.querySelectorAll('#todo-list-container').forEach(container => {
      if (container._toDoListHelperBound) return;
      container._toDoListHelperBound = true;
      container.addEventListener('click', onClick);
    });
  },

  unInitialize() {
    document.querySelectorAll('#todo-list-container').forEach(container => {
      container.removeEventListener('click', onClick);
      container._toDoListHelperBound = false;
    });
    dotNetRef = null;
  },
};
