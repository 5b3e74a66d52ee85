// SmMouseInfo: reports the mouse position (client pixels) to .NET through UpdateMousePosition, at most once
// per animation frame, and answers the viewport size.
let handler = null;

export function registerMouseEvent(dotNetRef) {
    removeMouseEvent();
    let pending = null;
    handler = e => {
        if (!pending) {
            requestAnimationFrame(() => {
                dotNetRef.invokeMethodAsync('UpdateMousePosition', pending.clientX, pending.clientY);
                pending = null;
            });
        }
        pending = e;
    };
    document.addEventListener('mousemove', handler);
}

export function removeMouseEvent() {
    if (handler) {
        document.removeEventListener('mousemove', handler);
        handler = null;
    }
}

export function getScreenSize() {
    return { width: window.innerWidth, height: window.innerHeight };
}
