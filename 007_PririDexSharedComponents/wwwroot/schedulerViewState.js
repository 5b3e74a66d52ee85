// Scroll position of the scheduler with the given host id (Scheduler.razor.cs): reported back to
// .NET through OnSchedulerScrollChanged, restored on request, and read by capture().
export function initialize(hostId, dotNetRef, initialState) {
    let scroller = null;
    let timer = null;

    function onScroll() {
        // Reported once the scrolling pauses, not for every scroll event.
        clearTimeout(timer);
        const element = scroller;
        timer = setTimeout(() => {
            if (element) {
                dotNetRef.invokeMethodAsync('OnSchedulerScrollChanged', element.scrollTop, element.scrollLeft);
            }
        }, 150);
    }

    // The scheduler re-renders its markup, so the scrolling element is looked up again each time.
    function attach() {
        const host = document.getElementById(hostId);
        const element = host ? host.querySelector('.k-scheduler-content, .k-scheduler-layout') : null;
        if (element === scroller) {
            return;
        }
        if (scroller) {
            scroller.removeEventListener('scroll', onScroll);
        }
        scroller = element;
        if (scroller) {
            scroller.addEventListener('scroll', onScroll, { passive: true });
        }
    }

    function restore(scrollTop, scrollLeft) {
        attach();
        if (scroller) {
            scroller.scrollTop = scrollTop || 0;
            scroller.scrollLeft = scrollLeft || 0;
        }
    }

    restore(initialState?.scrollTop, initialState?.scrollLeft);

    return {
        refresh: attach,
        restore: restore,
        capture: () => {
            attach();
            return scroller ? { scrollTop: scroller.scrollTop, scrollLeft: scroller.scrollLeft } : null;
        },
        dispose: () => {
            clearTimeout(timer);
            if (scroller) {
                scroller.removeEventListener('scroll', onScroll);
            }
            scroller = null;
        }
    };
}
