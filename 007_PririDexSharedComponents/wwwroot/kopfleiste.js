// The title strip ("Kopfleiste", Kopfleiste.razor.cs) and its info popover (KopfleisteInfoPopover.razor.cs):
// watch() reports device-pixel-ratio changes, the center menu's measurements and theme changes back to .NET;
// the other exports answer single questions about the strip.
const watchers = new Map();
const outsideWatchers = new Map();

export function watch(id, dotNetRef, strip) {
    unwatch(id);
    const state = { dotNetRef, strip, disposed: false, media: null, resize: null, mutation: null, theme: null, frame: 0 };

    // devicePixelRatio changes (window moved to another monitor) are seen through a media query on the current ratio.
    function armRatio() {
        state.media = window.matchMedia(`(resolution: ${window.devicePixelRatio}dppx)`);
        state.media.addEventListener('change', onRatio, { once: true });
    }
    function onRatio() {
        if (state.disposed) return;
        dotNetRef.invokeMethodAsync('OnDevicePixelRatioChanged');
        armRatio();
    }
    state.onRatio = onRatio;
    armRatio();

    // The center menu is measured after layout: how far the strip overflows, the tab set's width, one top-level
    // button's width, how many of them are shown and whether the overflow button is there.
    function measure() {
        state.frame = 0;
        if (state.disposed || !strip.isConnected) return;
        const menu = strip.querySelector('.sm-kopfleiste-menu');
        const tabs = strip.querySelector('.sm-kopfleiste-tabs');
        const buttons = menu ? Array.from(menu.querySelectorAll('.sm-tooltip-mnu')) : [];
        const clipPx = Math.max(0, Math.ceil(strip.scrollWidth - strip.clientWidth));
        const tabsWidthPx = tabs ? Math.floor(tabs.getBoundingClientRect().width) : 0;
        let buttonPx = 0;
        if (buttons.length > 0) {
            const style = getComputedStyle(buttons[0]);
            buttonPx = Math.ceil(buttons[0].getBoundingClientRect().width
                + (parseFloat(style.marginLeft) || 0) + (parseFloat(style.marginRight) || 0));
        }
        const hasOverflowButton = !!(menu && menu.querySelector('.sm-center-overflow'));
        dotNetRef.invokeMethodAsync('OnCenterMenuMeasured', clipPx, tabsWidthPx, buttonPx, buttons.length, hasOverflowButton);
    }
    function scheduleMeasure() {
        if (!state.frame) state.frame = requestAnimationFrame(measure);
    }
    state.resize = new ResizeObserver(scheduleMeasure);
    state.resize.observe(strip);
    const tabs = strip.querySelector('.sm-kopfleiste-tabs');
    if (tabs) state.resize.observe(tabs);
    state.mutation = new MutationObserver(scheduleMeasure);
    state.mutation.observe(strip, { childList: true, subtree: true });

    // A theme change swaps stylesheets or the theme attributes of the document; the strip colors are read again.
    state.theme = new MutationObserver(() => { if (!state.disposed) dotNetRef.invokeMethodAsync('OnThemeSwatchChanged'); });
    state.theme.observe(document.documentElement, { attributes: true, attributeFilter: ['class', 'style', 'data-theme', 'data-sm-theme-mode'] });
    state.theme.observe(document.head, { childList: true, subtree: true, attributes: true, attributeFilter: ['href'] });

    watchers.set(id, state);
    scheduleMeasure();
}

export function unwatch(id) {
    const state = watchers.get(id);
    if (!state) return;
    watchers.delete(id);
    state.disposed = true;
    state.media?.removeEventListener('change', state.onRatio);
    if (state.frame) cancelAnimationFrame(state.frame);
    state.resize?.disconnect();
    state.mutation?.disconnect();
    state.theme?.disconnect();
}

// Device pixels of the window's caption insets to CSS pixels of the current monitor.
export function toCssInsets(leftPx, rightPx) {
    const ratio = window.devicePixelRatio || 1;
    return [Math.round(leftPx / ratio), Math.round(rightPx / ratio)];
}

// Background and text color of the strip as the browser computes them.
export function readStripColors(strip) {
    const style = getComputedStyle(strip);
    return [style.backgroundColor, style.color];
}

export function containsFocus(element) {
    return !!element && element.contains(document.activeElement);
}

export function blurWithin(element) {
    if (!element || !element.contains(document.activeElement)) return false;
    document.activeElement.blur();
    return true;
}

// Keyboard focus goes to the selected tab of the strip's tab set (the first tab when none is selected).
export function focusTabs(strip) {
    const tab = strip?.querySelector('.sm-kopfleiste-tabs [role="tab"][aria-selected="true"]')
        || strip?.querySelector('.sm-kopfleiste-tabs [role="tab"], .sm-kopfleiste-tabs button');
    tab?.focus();
}

// A press anywhere outside the popover's group closes it (OnOutsidePress).
export function watchOutsidePress(id, group, dotNetRef) {
    unwatchOutsidePress(id);
    const handler = event => {
        if (group && !group.contains(event.target)) dotNetRef.invokeMethodAsync('OnOutsidePress');
    };
    document.addEventListener('pointerdown', handler, true);
    outsideWatchers.set(id, handler);
}

export function unwatchOutsidePress(id) {
    const handler = outsideWatchers.get(id);
    if (!handler) return;
    document.removeEventListener('pointerdown', handler, true);
    outsideWatchers.delete(id);
}
