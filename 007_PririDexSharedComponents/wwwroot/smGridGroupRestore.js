// SmGrid's grouped saved-selection restore, on the rendered grid only: it finds the group header of one path segment
// (the header span carries data-sm-group-member/-type/-value, written by SmGrid like the server writes the path),
// expands it with one click, and moves the pager. It never composes a grouping path of its own; the .NET side checks
// every step against the grid's reads.

function gridOf(gridId) {
    return document.getElementById(gridId);
}

function matches(marker, entry) {
    return marker.getAttribute('data-sm-group-member') === entry.member
        && marker.getAttribute('data-sm-group-type') === entry.valueType
        && marker.getAttribute('data-sm-group-value') === entry.value;
}

// The header of path[pathIndex] inside the groups of the segments before it: the headers are walked in order, keeping
// how many leading segments the current position lies in.
function findSegmentHeader(grid, path, pathIndex) {
    let depth = 0;
    for (const marker of grid.querySelectorAll('[data-sm-group-member]')) {
        const level = path.findIndex((entry) => entry.member === marker.getAttribute('data-sm-group-member'));
        if (level < 0 || level > depth) {
            continue;
        }
        depth = level;
        if (matches(marker, path[level])) {
            depth = level + 1;
            if (level === pathIndex) {
                return marker.closest('tr');
            }
        }
    }
    return null;
}

function isExpanded(row) {
    const expanded = row.getAttribute('aria-expanded');
    if (expanded !== null) {
        return expanded === 'true';
    }
    const toggle = row.querySelector('.k-grouping-toggle');
    return !toggle || !toggle.textContent.includes('▸');
}

// Resolves true once the grid's markup changed, false after waitMs without a change.
function waitForChange(grid, waitMs) {
    return new Promise((resolve) => {
        const observer = new MutationObserver(() => {
            observer.disconnect();
            clearTimeout(timer);
            resolve(true);
        });
        const timer = setTimeout(() => {
            observer.disconnect();
            resolve(false);
        }, waitMs);
        observer.observe(grid, { childList: true, subtree: true, characterData: true, attributes: true });
    });
}

function nextPageButton(grid) {
    const buttons = Array.from(grid.querySelectorAll('.k-pager-next, .k-pager-nav'));
    const next = buttons.find((button) => button.classList.contains('k-pager-next') || button.textContent.trim() === '›');
    return next && !next.disabled && !next.classList.contains('k-disabled') ? next : null;
}

async function advancePage(gridId, waitMs) {
    const grid = gridOf(gridId);
    const next = grid ? nextPageButton(grid) : null;
    if (!next) {
        return 'exhausted';
    }
    const changed = waitForChange(grid, waitMs);
    next.click();
    return (await changed) ? 'advanced' : 'unchanged';
}

// "expanded": the segment's group is open; "requested": one click was issued and the group opens with a read;
// "missing": no header of the segment is rendered on this page.
export async function expandPathSegment(gridId, path, pathIndex) {
    const grid = gridOf(gridId);
    const row = grid ? findSegmentHeader(grid, path, pathIndex) : null;
    if (!row) {
        return 'missing';
    }
    if (isExpanded(row)) {
        return 'expanded';
    }
    const toggle = row.querySelector('.k-grouping-toggle') ?? row;
    const changed = waitForChange(grid, 100);
    toggle.click();
    await changed;
    const after = findSegmentHeader(grid, path, pathIndex);
    return after && isExpanded(after) ? 'expanded' : 'requested';
}

export function advanceGroupHeaderPage(gridId, waitMs) {
    return advancePage(gridId, waitMs);
}

export function advanceGroupedLeafPage(gridId, path, waitMs) {
    return advancePage(gridId, waitMs);
}

// The saved row is selected on the .NET side; here it is brought into view.
export function markGroupedRowSelected(gridId, classId, objectId) {
    const grid = gridOf(gridId);
    const row = grid ? grid.querySelector('tr.k-selected') : null;
    if (row) {
        row.scrollIntoView({ block: 'nearest', inline: 'nearest' });
    }
}
