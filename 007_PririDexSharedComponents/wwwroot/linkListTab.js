// The link-list ("Querverweise") tab of SeltavanView: while the pointer approaches the collapsed tab, it gets
// the class sm-qv-tab--revealed, which shows its label as hovering it does (see SeltavanView's styles).
const bands = new WeakMap();
// Width of the band around the tab in which an approaching pointer reveals it: the tab's resting width (40px).
const APPROACH_PX = 40;

export function attach(tab) {
    if (!tab || !tab.isConnected) return false;
    if (bands.has(tab)) return true;
    const onMove = event => {
        const box = tab.getBoundingClientRect();
        const near = event.clientX >= box.left - APPROACH_PX && event.clientX <= box.right + APPROACH_PX
            && event.clientY >= box.top - APPROACH_PX && event.clientY <= box.bottom + APPROACH_PX;
        tab.classList.toggle('sm-qv-tab--revealed', near);
    };
    const onLeave = () => tab.classList.remove('sm-qv-tab--revealed');
    document.addEventListener('pointermove', onMove, { passive: true });
    document.documentElement.addEventListener('pointerleave', onLeave);
    bands.set(tab, { onMove, onLeave });
    return true;
}

export function detach(tab) {
    const band = tab ? bands.get(tab) : null;
    if (!band) return;
    document.removeEventListener('pointermove', band.onMove);
    document.documentElement.removeEventListener('pointerleave', band.onLeave);
    tab.classList.remove('sm-qv-tab--revealed');
    bands.delete(tab);
}
