// Scheduler with a planning session: a planning drag dropped on one of its time slots (ClassIconComponent.js
// raises 'sm-planning-drop' on the element under the pointer) is handed to .NET with its token and the slot's
// drop index (HandlePlanningDropAsync); the event's result is .NET's answer whether the scheduler took it.
export function initializePlanningDrop(hostId, dotNetRef) {
    function onPlanningDrop(e) {
        const host = document.getElementById(hostId);
        const slot = e.target.closest('[data-slot-index]');
        if (host && slot && host.contains(slot)) {
            e.detail.result = dotNetRef.invokeMethodAsync('HandlePlanningDropAsync', e.detail.token, slot.getAttribute('data-slot-index'));
        }
    }

    document.addEventListener('sm-planning-drop', onPlanningDrop);
    return {
        dispose: () => document.removeEventListener('sm-planning-drop', onPlanningDrop)
    };
}
