// SmGrid's keyboard helper: the position of the focused data row among the data rows of its grid, as text ("-1" when
// no data row has the focus). SmGrid selects that row of its loaded page after the arrow keys moved the focus.
export function findFocusedRowIndex() {
    const active = document.activeElement;
    const row = active instanceof Element ? active.closest('tr.k-master-row') : null;
    const body = row ? row.closest('tbody') : null;
    if (!row || !body) {
        return '-1';
    }
    return String(Array.from(body.querySelectorAll('tr.k-master-row')).indexOf(row));
}
