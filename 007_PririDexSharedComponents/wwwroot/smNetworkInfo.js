// NetworkInfo: importing this module defines stateMonitor.initialize, which reports the browser's
// online/offline changes to .NET (StateChanged with { isOnline, disableTimeOut }) and answers whether the
// browser is online now.
let listener = null;

window.stateMonitor = {
    initialize(dotNetRef, id, token) {
        if (listener) {
            window.removeEventListener('online', listener);
            window.removeEventListener('offline', listener);
        }
        listener = () => dotNetRef.invokeMethodAsync('StateChanged', { isOnline: navigator.onLine, disableTimeOut: false });
        window.addEventListener('online', listener);
        window.addEventListener('offline', listener);
        return navigator.onLine;
    }
};
