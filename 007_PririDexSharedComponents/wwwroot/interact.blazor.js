// HoverComponent's drag (interact.js): an element with the component's draggable class follows the pointer;
// dropped on a grid column header, the header's 1-based column index (aria-colindex) and the view name of the
// control below (sm-viewname) go to .NET (DragDropEnded). Called after every render: interact.js keeps one
// setting per selector, so a repeated call only sets it again.
import './interact.min.js';

export function dragAndDrop(dotNetRef, className) {
    globalThis.interact(className).draggable({
        listeners: {
            start() {
                dotNetRef.invokeMethodAsync('DragDropStarted');
            },
            move(event) {
                const element = event.target;
                const x = (parseFloat(element.dataset.dragX) || 0) + event.dx;
                const y = (parseFloat(element.dataset.dragY) || 0) + event.dy;
                element.dataset.dragX = x;
                element.dataset.dragY = y;
                element.style.transform = 'translate(' + x + 'px, ' + y + 'px)';
            },
            end(event) {
                const element = event.target;
                element.style.transform = '';
                delete element.dataset.dragX;
                delete element.dataset.dragY;
                const below = document.elementsFromPoint(event.client.x, event.client.y).find(e => !element.contains(e));
                const header = below?.closest('[aria-colindex]');
                const view = below?.closest('[sm-viewname]');
                dotNetRef.invokeMethodAsync('DragDropEnded',
                    header?.getAttribute('aria-colindex') ?? '', view?.getAttribute('sm-viewname') ?? '');
            }
        }
    });
}
