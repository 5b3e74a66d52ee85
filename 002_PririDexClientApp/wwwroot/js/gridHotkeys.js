// Grid-scoped shortcuts of GlobalHotkeys: Ctrl+A (select all rows) and Ctrl+C (export the grid) while the
// focus is inside a grid. They are listed in the cheat sheet but not bound through HotKeys, so this module
// reports them to .NET (GlobalHotkeys.HandleGridHotkey). Text fields keep their own Ctrl+A / Ctrl+C.
let listener = null;

export function attach(dotNetRef) {
    detach();
    listener = ev => {
        if (!ev.ctrlKey || ev.shiftKey || ev.altKey || ev.metaKey) {
            return;
        }

        const key = (ev.key || '').toLowerCase();
        const target = ev.target;
        if ((key !== 'a' && key !== 'c') || !target || !target.closest || !target.closest('.k-grid')) {
            return;
        }

        if (target.isContentEditable || target.closest('input, textarea, select')) {
            return;
        }

        ev.preventDefault();
        dotNetRef.invokeMethodAsync('HandleGridHotkey', key);
    };
    document.addEventListener('keydown', listener, true);
}

export function detach() {
    if (listener) {
        document.removeEventListener('keydown', listener, true);
        listener = null;
    }
}
