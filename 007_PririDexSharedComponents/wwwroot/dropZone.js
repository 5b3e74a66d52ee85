// File drop zone (SmGrid, SmTree, LinkListControl, ProfileCard): files dropped on the element are
// handed to the component's hidden InputFile, which raises its OnChange. Before that, the .NET side
// (when given) learns the grid row the files were dropped on through SetDroppedRow (the row's
// aria-rowindex, empty outside a row).
export function initializeFileDropZone(dotNetRef, dropZoneElement, inputFile) {
    const hasFiles = (e) => !!e.dataTransfer && Array.from(e.dataTransfer.types || []).includes('Files');

    function onDragEnterOrOver(e) {
        if (!hasFiles(e)) {
            return;
        }
        e.preventDefault();
        e.dataTransfer.dropEffect = 'copy';
        dropZoneElement.classList.add('hover');
    }

    function onDragLeave(e) {
        // Leaving into a child element keeps the zone highlighted.
        if (!dropZoneElement.contains(e.relatedTarget)) {
            dropZoneElement.classList.remove('hover');
        }
    }

    async function onDrop(e) {
        dropZoneElement.classList.remove('hover');
        if (!hasFiles(e) || !inputFile) {
            return;
        }
        e.preventDefault();
        const files = e.dataTransfer.files;
        if (dotNetRef) {
            const row = e.target instanceof Element ? e.target.closest('tr[aria-rowindex]') : null;
            await dotNetRef.invokeMethodAsync('SetDroppedRow', row ? row.getAttribute('aria-rowindex') : '');
        }
        inputFile.files = files;
        inputFile.dispatchEvent(new Event('change', { bubbles: true }));
    }

    dropZoneElement.addEventListener('dragenter', onDragEnterOrOver);
    dropZoneElement.addEventListener('dragover', onDragEnterOrOver);
    dropZoneElement.addEventListener('dragleave', onDragLeave);
    dropZoneElement.addEventListener('drop', onDrop);

    return {
        dispose: () => {
            dropZoneElement.removeEventListener('dragenter', onDragEnterOrOver);
            dropZoneElement.removeEventListener('dragover', onDragEnterOrOver);
            dropZoneElement.removeEventListener('dragleave', onDragLeave);
            dropZoneElement.removeEventListener('drop', onDrop);
        }
    };
}
