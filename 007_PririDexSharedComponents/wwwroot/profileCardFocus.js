// The profile card's focus helper. initialize remembers, per card element, the last field inside the card that had
// the focus (the user may have moved on to a toolbar button since), so getFocusedControlId can tell the card which
// field to return to; focusFirst puts the focus on that field or, when it is gone, on the first editable field of
// the card (lowest positive tab index, else document order); releaseFocusForSave takes the focus off the card's
// field so its pending change is committed before the card saves.
const lastFocused = new WeakMap();
const EDITABLE = 'input:not([type=hidden]):not([disabled]):not([readonly]), textarea:not([disabled]):not([readonly]), select:not([disabled])';

function controlIdOf(element, card) {
    for (let node = element; node && node !== card; node = node.parentElement) {
        if (node.id) {
            return node.id;
        }
    }
    return null;
}

function isShown(element) {
    return element.offsetParent !== null && element.getBoundingClientRect().height > 0;
}

export function initialize(card) {
    const onFocusIn = e => {
        const id = e.target instanceof Element ? controlIdOf(e.target, card) : null;
        if (id) {
            lastFocused.set(card, id);
        }
    };
    card.addEventListener('focusin', onFocusIn);
    return {
        dispose() {
            card.removeEventListener('focusin', onFocusIn);
            lastFocused.delete(card);
        }
    };
}

export function getFocusedControlId(card) {
    if (!card) {
        return null;
    }
    const active = document.activeElement;
    if (active instanceof Element && card.contains(active)) {
        return controlIdOf(active, card);
    }
    return lastFocused.get(card) ?? null;
}

export function focusFirst(card, preferredControlId) {
    if (!card) {
        return;
    }
    if (preferredControlId) {
        const preferred = card.querySelector('#' + CSS.escape(preferredControlId));
        const target = preferred && (preferred.matches(EDITABLE) ? preferred : preferred.querySelector(EDITABLE));
        if (target && isShown(target)) {
            target.focus();
            return;
        }
    }
    const fields = Array.from(card.querySelectorAll(EDITABLE)).filter(isShown);
    const ordered = fields.filter(f => f.tabIndex > 0).sort((a, b) => a.tabIndex - b.tabIndex);
    const first = ordered[0] ?? fields[0];
    if (first) {
        first.focus();
    }
}

export function releaseFocusForSave(card) {
    const active = document.activeElement;
    if (card && active instanceof HTMLElement && card.contains(active)) {
        active.blur();
    }
}
