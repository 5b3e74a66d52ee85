// SmLookupCombo's focus listener: tells the component (OnFieldEnter) when the focus enters the combo from outside,
// with viaArrow true when an arrow key moved it there (the component then skips the field's enter script).
// attach returns an object whose dispose removes the listeners.
const ARROW_KEYS = ['ArrowUp', 'ArrowDown', 'ArrowLeft', 'ArrowRight'];

export function attach(wrapper, dotNetRef) {
    let arrowPressedAt = 0;
    const onKeyDown = e => {
        if (ARROW_KEYS.includes(e.key)) {
            arrowPressedAt = Date.now();
        }
    };
    const onFocusIn = e => {
        // Focus moving between the parts of the combo is no entry.
        if (e.relatedTarget instanceof Node && wrapper.contains(e.relatedTarget)) {
            return;
        }
        const viaArrow = Date.now() - arrowPressedAt < 500;
        arrowPressedAt = 0;
        dotNetRef.invokeMethodAsync('OnFieldEnter', viaArrow);
    };
    document.addEventListener('keydown', onKeyDown, true);
    wrapper.addEventListener('focusin', onFocusIn);
    return {
        dispose() {
            document.removeEventListener('keydown', onKeyDown, true);
            wrapper.removeEventListener('focusin', onFocusIn);
        }
    };
}
