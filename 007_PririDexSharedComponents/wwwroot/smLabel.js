// SmLabel's overflow check: the label container starts with the "center" class (text centred vertically); when its
// text is taller than the container it gets the "top" class instead (both defined in the label's style block for
// its per-instance class), so the text starts at the top edge rather than being cut on both sides.
export function detectOverflow(containerId, styleId) {
    const container = document.getElementById(containerId);
    if (!container || !container.classList.contains(styleId)) {
        return;
    }
    const overflows = container.scrollHeight > container.clientHeight;
    container.classList.toggle('center', !overflows);
    container.classList.toggle('top', overflows);
}
