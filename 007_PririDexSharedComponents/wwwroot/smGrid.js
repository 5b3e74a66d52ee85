// SmGrid's page module: reports the focused grid cell to .NET (OnFocusedCellChanged, used as the drop position of a
// column), scrolls the selected row into view, and marks the page while Shift is held (html.sm-shift-down, the class
// the view styles use to move overlay buttons aside).
const observers = new Map();

function setShiftDown(down) {
    document.documentElement.classList.toggle('sm-shift-down', down);
}

document.addEventListener('keydown', (e) => { if (e.key === 'Shift') setShiftDown(true); });
document.addEventListener('keyup', (e) => { if (e.key === 'Shift') setShiftDown(false); });
window.addEventListener('blur', () => setShiftDown(false));

// A grid cell: its row's aria-rowindex and its column index (data-col-index when the grid writes one, else the cell's
// position in the row).
function cellOf(target) {
    const cell = target instanceof Element ? target.closest('td') : null;
    const row = cell ? cell.closest('tr[aria-rowindex]') : null;
    if (!cell || !row) {
        return null;
    }
    const colIndex = cell.getAttribute('data-col-index') ?? String(cell.cellIndex);
    return { rowIndex: row.getAttribute('aria-rowindex'), colIndex };
}

export function startCellFocusObserver(gridId, dotNetRef) {
    stopCellFocusObserver(gridId);
    const grid = document.getElementById(gridId);
    if (!grid || !dotNetRef) {
        return;
    }

    let last = '';
    const onCell = (e) => {
        const cell = cellOf(e.target);
        if (!cell) {
            return;
        }
        const key = cell.rowIndex + ':' + cell.colIndex;
        if (key === last) {
            return;
        }
        last = key;
        dotNetRef.invokeMethodAsync('OnFocusedCellChanged', cell.rowIndex, cell.colIndex).catch(() => { });
    };

    grid.addEventListener('focusin', onCell);
    grid.addEventListener('mousedown', onCell);
    observers.set(gridId, () => {
        grid.removeEventListener('focusin', onCell);
        grid.removeEventListener('mousedown', onCell);
    });
}

export function stopCellFocusObserver(gridId) {
    const stop = observers.get(gridId);
    if (stop) {
        stop();
        observers.delete(gridId);
    }
}

// Scrolls the first selected row of the grid found by the selector into view, moving as little as possible.
export function scrollToSelectedRow(selector) {
    const grid = document.querySelector(selector);
    const row = grid ? grid.querySelector('tr.k-selected') : null;
    if (row) {
        row.scrollIntoView({ block: 'nearest', inline: 'nearest' });
    }
}
