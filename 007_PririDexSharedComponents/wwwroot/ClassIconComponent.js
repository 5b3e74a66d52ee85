// ClassIconComponent's drag handle (the span beside a grid row's class icon): dragging it with the pointer
// carries the row onto a scheduler time slot.
// - A handle with a planning owner (data-sm-planning-owner) first gets a token accepted by .NET
//   (BeginPlanningDrag). At the drop the scheduler under the pointer takes the token (schedulerPlanningDrop.js
//   answers the 'sm-planning-drop' event); a drop outside this window goes to the detached planning window
//   (HandlePlanningPointerDropAsync). EndPlanningDrag closes the token, cancelling it unless it was taken.
// - Otherwise, or where no planning scheduler answers, a drop on a slot of a control goes to .NET as
//   "<sm-control-id>:<data-slot-index>" with the control's sm-control type (HandleDropAsync).
const handles = new WeakMap();   // handle element -> { dotNetRef, onPointerDown }
const DragThreshold = 4;         // pixels the pointer moves before a press becomes a drag

// Called after every render; an element not yet in the page is tried again on the next frames.
export function initDragButtonRetry(element, dotNetRef, attempt = 0) {
    if (!element || !element.isConnected) {
        if (attempt < 10) {
            requestAnimationFrame(() => initDragButtonRetry(element, dotNetRef, attempt + 1));
        }
        return;
    }
    const known = handles.get(element);
    if (known) {
        known.dotNetRef = dotNetRef;
        return;
    }
    const handle = { dotNetRef, onPointerDown: e => press(element, handle, e) };
    handles.set(element, handle);
    element.addEventListener('pointerdown', handle.onPointerDown);
}

export function disposeDragButton(element, dotNetRef) {
    const handle = element ? handles.get(element) : null;
    if (handle) {
        element.removeEventListener('pointerdown', handle.onPointerDown);
        handles.delete(element);
    }
}

// 32 hex digits, the form PlanningDragRegistry accepts.
function newToken() {
    return Array.from(crypto.getRandomValues(new Uint8Array(16)), b => b.toString(16).padStart(2, '0')).join('');
}

function press(element, handle, down) {
    if (down.button !== 0) {
        return;
    }
    down.preventDefault();
    element.setPointerCapture(down.pointerId);
    let ghost = null;
    let planning = null;   // promise of BeginPlanningDrag's answer, once the drag started
    let token = null;

    function onMove(e) {
        if (!ghost) {
            if (Math.hypot(e.clientX - down.clientX, e.clientY - down.clientY) < DragThreshold) {
                return;
            }
            ghost = (element.closest('.hdbi-container') || element).cloneNode(true);
            ghost.style.cssText = 'position:fixed; pointer-events:none; opacity:0.7; z-index:20000;';
            document.body.appendChild(ghost);
            token = newToken();
            planning = element.hasAttribute('data-sm-planning-owner')
                ? handle.dotNetRef.invokeMethodAsync('BeginPlanningDrag', token)
                : Promise.resolve(false);
        }
        ghost.style.left = e.clientX + 8 + 'px';
        ghost.style.top = e.clientY + 8 + 'px';
    }

    function onUp(e) {
        element.removeEventListener('pointermove', onMove);
        element.removeEventListener('pointerup', onUp);
        element.removeEventListener('pointercancel', onUp);
        if (ghost) {
            ghost.remove();
            drop(handle.dotNetRef, token, planning, e.type === 'pointerup' ? e : null);
        }
    }

    element.addEventListener('pointermove', onMove);
    element.addEventListener('pointerup', onUp);
    element.addEventListener('pointercancel', onUp);
}

async function drop(dotNetRef, token, planning, up) {
    const inWindow = up && up.clientX >= 0 && up.clientY >= 0 && up.clientX < window.innerWidth && up.clientY < window.innerHeight;
    const target = inWindow ? document.elementFromPoint(up.clientX, up.clientY) : null;
    let handled = false;
    let accepted = false;
    if (await planning) {
        try {
            if (target) {
                const detail = { token, result: null };
                target.dispatchEvent(new CustomEvent('sm-planning-drop', { bubbles: true, detail }));
                handled = detail.result !== null;
                accepted = handled && await detail.result;
            } else if (up) {
                handled = true;
                accepted = await dotNetRef.invokeMethodAsync('HandlePlanningPointerDropAsync', token);
            }
        } finally {
            await dotNetRef.invokeMethodAsync('EndPlanningDrag', token, !accepted);
        }
    }
    const control = handled || !target ? null : target.closest('[sm-control]');
    const slot = control ? target.closest('[data-slot-index]') : null;
    if (slot && control.contains(slot)) {
        await dotNetRef.invokeMethodAsync('HandleDropAsync',
            control.getAttribute('sm-control-id') + ':' + slot.getAttribute('data-slot-index'), control.getAttribute('sm-control'));
    }
}
