// HoverComponent's floating button: the pointer over the profile-card field whose data-parent-id is the
// component's ParentId asks .NET to show the button (ShowButton with its position and the hovered column:
// a table-data cell's data-column, else the ParentId); leaving field and button hides it (HideButton) after
// a short pause, so the pointer can move from the field onto the button. Without PositionAtTarget the button
// sits just above the control's top-left corner (the control's Left/Top); with it, at the pointer.
const ButtonHeight = 28;

export function initialize(dotNetRef, parentId, targetX, targetY, positionAtTarget) {
    const fieldSelector = '[data-parent-id="' + CSS.escape(parentId) + '"]';
    let button = null;         // the button element, known from the component's first position call
    let shownColumn = null;    // the column the button is shown for, null while hidden
    let hideTimer = null;

    const fieldOf = node => node instanceof Element ? node.closest(fieldSelector) : null;
    const onButton = node => !!button && node instanceof Node && button.contains(node);

    function onOver(e) {
        const field = fieldOf(e.target);
        if (!field && !onButton(e.target)) {
            return;
        }
        clearTimeout(hideTimer);
        if (!field) {
            return;
        }
        const cell = e.target.closest('[data-column]');
        const column = cell && field.contains(cell) ? cell.getAttribute('data-column') : parentId;
        if (column === shownColumn) {
            return;
        }
        shownColumn = column;
        const x = positionAtTarget ? e.clientX : targetX;
        const y = positionAtTarget ? e.clientY : Math.max(0, targetY - ButtonHeight);
        dotNetRef.invokeMethodAsync('ShowButton', x, y, column);
    }

    function onOut(e) {
        if (shownColumn === null || (!fieldOf(e.target) && !onButton(e.target))
            || fieldOf(e.relatedTarget) || onButton(e.relatedTarget)) {
            return;
        }
        clearTimeout(hideTimer);
        hideTimer = setTimeout(() => {
            shownColumn = null;
            dotNetRef.invokeMethodAsync('HideButton');
        }, 300);
    }

    document.addEventListener('pointerover', onOver);
    document.addEventListener('pointerout', onOut);

    return {
        updateButtonPosition(element, style) {
            if (!element) {
                return;
            }
            button = element;
            element.setAttribute('style', style);
            if (style.replace(/\s/g, '').startsWith('display:none')) {
                shownColumn = null;
            }
        },
        placeButtonAt(element, x, y) {
            if (element) {
                button = element;
                element.setAttribute('style', 'display:flex; position:fixed; left:' + x + 'px; top:' + y + 'px; z-index:19101');
            }
        },
        removeControl() {
            clearTimeout(hideTimer);
            document.removeEventListener('pointerover', onOver);
            document.removeEventListener('pointerout', onOut);
        }
    };
}
