// PagerTextWatcher: shows the component's markup in the pager element(s) the selector matches, and puts it
// back whenever the pager renders its own text again. Empty markup leaves the pager's own text.
const watchers = new Map();      // selector -> { observer, markup }
const written = new WeakMap();   // element -> its innerHTML as last written here

function apply(selector) {
    const watcher = watchers.get(selector);
    if (!watcher || !watcher.markup) {
        return;
    }
    document.querySelectorAll(selector).forEach(element => {
        if (written.get(element) !== element.innerHTML) {
            element.innerHTML = watcher.markup;
            written.set(element, element.innerHTML);
        }
    });
}

export function PagerTextWatcher_Init(selector) {
    if (watchers.has(selector)) {
        return;
    }
    const observer = new MutationObserver(() => apply(selector));
    observer.observe(document.body, { childList: true, subtree: true, characterData: true });
    watchers.set(selector, { observer, markup: '' });
}

export function PagerTextWatcher_SetMarkup(selector, markup) {
    const watcher = watchers.get(selector);
    if (watcher) {
        watcher.markup = markup;
        apply(selector);
    }
}

export function PagerTextWatcher_Dispose(selector) {
    watchers.get(selector)?.observer.disconnect();
    watchers.delete(selector);
}
