// Program menu of MainLayout where the host draws its own window chrome: it opens and closes on click
// instead of on hover, and closes again on Escape or on a click outside the menu. Every change is an
// intent { revision, isOpen, resetFlyouts } with a rising revision; the layout applies only intents newer
// than the last one it applied (WindowsMainMenuState). Closing resets the flyouts so open submenus close too.
let state = null;

function next(isOpen) {
    state.revision++;
    state.isOpen = isOpen;
    return { revision: state.revision, isOpen: isOpen, resetFlyouts: !isOpen };
}

function closeFromPage() {
    state.closedByPageAt = performance.now();
    state.dotNetRef.invokeMethodAsync('ApplyWindowsMainMenuIntent', next(false));
}

export function attach(dotNetRef, menuElement) {
    detach();
    state = { dotNetRef: dotNetRef, menuElement: menuElement, revision: -1, isOpen: false, closedByPageAt: -Infinity };
    state.onPointerDown = ev => {
        if (state.isOpen && !(state.menuElement && state.menuElement.contains(ev.target))) {
            closeFromPage();
        }
    };
    state.onKeyDown = ev => {
        if (state.isOpen && ev.key === 'Escape') {
            closeFromPage();
        }
    };
    document.addEventListener('pointerdown', state.onPointerDown, true);
    document.addEventListener('keydown', state.onKeyDown, true);
}

export function requestToggle() {
    // The menu button lies outside the menu: its press has just closed the menu, so the click that
    // follows must not open it again.
    if (!state.isOpen && performance.now() - state.closedByPageAt < 500) {
        return next(false);
    }

    return next(!state.isOpen);
}

export function requestClose() {
    return next(false);
}

export function detach() {
    if (state) {
        document.removeEventListener('pointerdown', state.onPointerDown, true);
        document.removeEventListener('keydown', state.onKeyDown, true);
        state = null;
    }
}
