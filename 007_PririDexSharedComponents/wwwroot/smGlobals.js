// Globals the shared components call through JS interop; the host page loads this file.

// themeChooser (ThemeChooser, ThemeSync, Optionen): the theme chosen in this browser, kept in localStorage,
// shown as the data-sm-theme attribute of <html> that the app's theme CSS keys off. "auto" (or no choice)
// follows the system's light/dark preference with default-main / default-main-dark. getTheme answers the
// stored choice while it is "auto" or one of the swatches configure handed over, else null.
window.themeChooser = (() => {
    const storageKey = 'sm-theme';
    const dark = window.matchMedia('(prefers-color-scheme: dark)');
    let swatches = [];

    const known = theme => theme === 'auto' || swatches.length === 0 || swatches.includes(theme);

    function getTheme() {
        const stored = localStorage.getItem(storageKey);
        return stored && known(stored) ? stored : null;
    }

    function apply() {
        const chosen = getTheme();
        const theme = !chosen || chosen === 'auto' ? (dark.matches ? 'default-main-dark' : 'default-main') : chosen;
        document.documentElement.setAttribute('data-sm-theme', theme);
    }

    function setTheme(theme) {
        if (theme) {
            localStorage.setItem(storageKey, theme);
        } else {
            localStorage.removeItem(storageKey);
        }
        apply();
    }

    dark.addEventListener('change', apply);
    apply();

    return {
        configure(names) {
            swatches = names || [];
            apply();
        },
        getTheme,
        setTheme,
        setThemeAsync: async theme => setTheme(theme)
    };
})();

// zoomToggle (ZoomLockToggle): while zoom is locked (localStorage "zoomLocked"), Ctrl with the mouse wheel
// or with +, - or 0 does not zoom the page. init answers the stored state.
window.zoomToggle = (() => {
    const storageKey = 'zoomLocked';
    let locked = false;
    let listening = false;

    const onWheel = e => { if (locked && e.ctrlKey) e.preventDefault(); };
    const onKey = e => { if (locked && (e.ctrlKey || e.metaKey) && ['+', '-', '=', '0'].includes(e.key)) e.preventDefault(); };

    function listen() {
        if (!listening) {
            listening = true;
            window.addEventListener('wheel', onWheel, { passive: false });
            window.addEventListener('keydown', onKey);
        }
    }

    return {
        init() {
            locked = localStorage.getItem(storageKey) === 'true';
            listen();
            return locked;
        },
        setLocked(value) {
            locked = !!value;
            localStorage.setItem(storageKey, String(locked));
            listen();
        }
    };
})();

// smDock.clickUnpinInContainer (SeltavanView): pins the dock pane with that id again through the pin button
// of its header; answers whether the pane has one.
window.smDock = {
    clickUnpinInContainer(paneId) {
        const button = document.getElementById(paneId)?.querySelector(':scope > .k-pane-header .k-pane-pin');
        if (!button) {
            return false;
        }
        button.click();
        return true;
    }
};

// downloadFileFromStream (FileDownloader): saves the streamed content as a download under the file name.
window.downloadFileFromStream = async (fileName, streamRef) => {
    const url = URL.createObjectURL(new Blob([await streamRef.arrayBuffer()]));
    const anchor = document.createElement('a');
    anchor.href = url;
    anchor.download = fileName ?? '';
    anchor.click();
    anchor.remove();
    URL.revokeObjectURL(url);
};
