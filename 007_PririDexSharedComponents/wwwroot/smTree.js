// SmTree's tree functions (scrollToItem, scrollToItemNow, focusSelectedTreeRow, cancelTreeFocus), called by
// SmTree through JS interop. They stood in an inline <script> of SmTree's markup, which Blazor does not run;
// the host page loads this file instead. The functions are as they stood there.
    function scrollToItem(treeSelector) {
    setTimeout(function() {
    var item = document.querySelector(treeSelector + " .k-selected");
    if (item) {
    // scroll to item
    item.scrollIntoView({ block: "nearest" });
    // focus item for keyboard navigation
    item.closest(".k-treeview-item").focus();
    }
    }, 300);
    }

    // The settings-refresh restore scrolls as soon as the swapped tree is really there, not after a fixed delay: it polls once per
    // animation frame until the selected item sits in a rendered, visible tree row (all ancestors expanded: offsetParent set, height
    // above zero) whose top is the same in two consecutive frames (Telerik renders the swapped rows progressively). Then it scrolls
    // After about 600 ms it scrolls anyway. A page that is not painted never fires frames, so the same deadline is also armed as a
    // timer. The returned promise resolves only after the scroll. It does not focus: the tree is still inert and the settings dialog may
    // still be open then, and the browser would ignore the request; focusSelectedTreeRow runs after both are over.
    function scrollToItemNow(treeSelector) {
    return new Promise(function(resolve) {
    var start = performance.now();
    var lastTop = null;
    var finished = false;
    function finish() {
    if (finished) return;
    finished = true;
    var item = document.querySelector(treeSelector + " .k-selected");
    if (item) {
    item.scrollIntoView({ block: "nearest" });
    }
    resolve();
    }
    function step() {
    if (finished) return;
    var item = document.querySelector(treeSelector + " .k-selected");
    var row = item ? item.closest(".k-treeview-item") : null;
    if (row && row.offsetParent !== null && row.getBoundingClientRect().height > 0) {
    var top = row.getBoundingClientRect().top;
    if (lastTop !== null && top === lastTop) { finish(); return; }
    lastTop = top;
    } else {
    lastTop = null;
    }
    if (performance.now() - start >= 600) { finish(); return; }
    requestAnimationFrame(step);
    }
    requestAnimationFrame(step);
    setTimeout(finish, 650);
    });
    }

    // Focuses the selected row of one tree for keyboard navigation, once the tree accepts input again and the settings dialog is gone.
    // It retries per animation frame until the row really holds the focus (a closing dialog may still take it back), gives up after
    // 1.5 s, and leaves the focus alone when the user has already moved it to another row of the same tree. The token is the display
    // generation of the request; cancelTreeFocus (called at the start of the next display and at disposal) invalidates the slot of
    // the tree, so a pending request can never focus a row of a newer display.
    var smTreeFocusTokens = {};
    function cancelTreeFocus(treeSelector) { smTreeFocusTokens[treeSelector] = -1; }
    function focusSelectedTreeRow(treeSelector, token) {
    smTreeFocusTokens[treeSelector] = token;
    return new Promise(function(resolve) {
    var start = performance.now();
    var done = false;
    function finish() { if (done) return; done = true; resolve(); }
    function step() {
    if (done) return;
    if (smTreeFocusTokens[treeSelector] !== token) { finish(); return; }
    var tree = document.querySelector(treeSelector);
    var item = tree ? tree.querySelector(".k-selected") : null;
    var row = item ? item.closest(".k-treeview-item") : null;
    if (row && row.offsetParent !== null) {
    var active = document.activeElement;
    if (active && active !== row && tree.contains(active) && active.closest(".k-treeview-item")) { finish(); return; }
    row.focus();
    if (document.activeElement === row) { finish(); return; }
    }
    if (performance.now() - start >= 1500) { finish(); return; }
    requestAnimationFrame(step);
    }
    requestAnimationFrame(step);
    setTimeout(finish, 1600);
    });
    }
