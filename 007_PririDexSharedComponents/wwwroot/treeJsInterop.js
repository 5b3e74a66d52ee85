// SmTree's keyboard helper: the class and object id of the tree item that holds the focus inside the tree whose
// container has the given id (null when none). SmTree selects that item after the arrow keys moved the focus, because
// the keyboard focus of the tree view does not change its selection. Each item carries its "classId,objectId" key in
// data-key (SmTree.RenderTreeItem).
export function findFocusedRowIndex(treeId) {
    const tree = document.getElementById(treeId);
    const active = document.activeElement;
    if (!tree || !(active instanceof Element) || !tree.contains(active)) {
        return null;
    }
    const row = active.closest('.k-treeview-item');
    const item = row ? row.querySelector('.sm-tree-item[data-key]') : null;
    if (!item) {
        return null;
    }
    const [classId, objectId] = item.getAttribute('data-key').split(',');
    return { classId, objectId };
}
