// Stand-in for Toolbelt.Blazor.HotKeys2 (not served here): reports each keydown of the page to .NET.
let listener = null;
let selectors = [];

function matchesSafe(element, selector) {
    try {
        return !!(element && element.closest && element.closest(selector));
    } catch {
        return false;
    }
}

export function attach(dotNetRef) {
    detach();
    listener = ev => {
        const t = ev.target;
        const tag = t && t.tagName ? t.tagName.toUpperCase() : '';
        dotNetRef.invokeMethodAsync('OnKeyDown', {
            key: ev.key || '',
            code: ev.code || '',
            ctrl: ev.ctrlKey,
            shift: ev.shiftKey,
            alt: ev.altKey,
            meta: ev.metaKey,
            tagName: tag,
            inputType: tag === 'INPUT' ? (t.type || 'text') : '',
            contentEditable: !!(t && t.isContentEditable),
            matchedSelectors: selectors.filter(s => matchesSafe(t, s)),
        });
    };
    document.addEventListener('keydown', listener);
}

export function setSelectors(list) {
    selectors = list || [];
}

export function detach() {
    if (listener) {
        document.removeEventListener('keydown', listener);
        listener = null;
    }
}
