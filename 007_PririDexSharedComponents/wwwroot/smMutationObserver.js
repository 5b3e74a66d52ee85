// SmMutationObserver: each observer watches the page until an element matching one of its selectors is
// there, then reports its id to .NET (ConditionObserved) once and stops.
export function createSmObserver(observerId, dotNetRef) {
    let observer = null;

    function stop() {
        observer?.disconnect();
        observer = null;
    }

    return {
        initializeSeltavanMutationObserver(selectors) {
            stop();
            const selector = selectors.join(',');
            const met = () => {
                if (!document.querySelector(selector)) {
                    return false;
                }
                stop();
                dotNetRef.invokeMethodAsync('ConditionObserved', observerId);
                return true;
            };
            if (!met()) {
                observer = new MutationObserver(met);
                observer.observe(document.body, { childList: true, subtree: true });
            }
        },
        removeControl: stop
    };
}
