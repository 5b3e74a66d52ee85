// ViewWaitWindow with a wait template: the template page (the iframe's srcdoc, which runs no script of its
// own) shows the wait text in its [data-sm-wait-text] elements and offers cancelling through its
// [data-sm-wait-cancel] elements, shown once the window allows it; a click on one cancels through .NET
// (OnTemplateCancelAsync). The state is applied again whenever the frame (re)loads.
export function createViewWaitTemplate(frame, dotNetRef, text, cancelVisible) {
    const state = { text, cancelVisible };
    let listenedDocument = null;

    function onClick(e) {
        if (e.target.closest?.('[data-sm-wait-cancel]')) {
            dotNetRef.invokeMethodAsync('OnTemplateCancelAsync');
        }
    }

    function apply() {
        const doc = frame.contentDocument;
        if (!doc) {
            return;
        }
        doc.querySelectorAll('[data-sm-wait-text]').forEach(element => { element.textContent = state.text; });
        doc.querySelectorAll('[data-sm-wait-cancel]').forEach(element => { element.hidden = !state.cancelVisible; });
        if (listenedDocument !== doc) {
            listenedDocument?.removeEventListener('click', onClick);
            doc.addEventListener('click', onClick);
            listenedDocument = doc;
        }
    }

    frame.addEventListener('load', apply);
    apply();

    return {
        setText(value) {
            state.text = value;
            apply();
        },
        setCancelVisible(value) {
            state.cancelVisible = value;
            apply();
        },
        dispose() {
            frame.removeEventListener('load', apply);
            listenedDocument?.removeEventListener('click', onClick);
            listenedDocument = null;
        }
    };
}
