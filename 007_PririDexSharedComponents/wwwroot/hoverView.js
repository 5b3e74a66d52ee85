// HoverViewComponent: a drag entering the view (the element whose data-parent-id is the component's
// ParentId) asks .NET to show the docking targets (ShowButton), leaving it or dropping hides them (HideButton).
export function initialize(dotNetRef, parentId, targetX, targetY) {
    const viewSelector = '[data-parent-id="' + CSS.escape(parentId) + '"]';
    let depth = 0;   // dragenter minus dragleave inside the view: nested elements raise both

    const inView = node => node instanceof Element && !!node.closest(viewSelector);

    function onEnter(e) {
        if (inView(e.target) && depth++ === 0) {
            dotNetRef.invokeMethodAsync('ShowButton', e.clientX, e.clientY);
        }
    }

    function onLeave(e) {
        if (inView(e.target) && depth > 0 && --depth === 0) {
            dotNetRef.invokeMethodAsync('HideButton');
        }
    }

    function onDrop() {
        if (depth > 0) {
            depth = 0;
            dotNetRef.invokeMethodAsync('HideButton');
        }
    }

    document.addEventListener('dragenter', onEnter);
    document.addEventListener('dragleave', onLeave);
    document.addEventListener('drop', onDrop);
    document.addEventListener('dragend', onDrop);

    return {
        removeControl() {
            document.removeEventListener('dragenter', onEnter);
            document.removeEventListener('dragleave', onLeave);
            document.removeEventListener('drop', onDrop);
            document.removeEventListener('dragend', onDrop);
        }
    };
}
