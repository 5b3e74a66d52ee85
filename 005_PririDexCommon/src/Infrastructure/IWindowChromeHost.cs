namespace PririDex.Common.Infrastructure
{
    /// <summary>
    /// Shell/chrome integration exposed by a native desktop host (e.g. the Seltavan
    /// WebView2 shell). The default no-op implementation is registered when the
    /// component runs without a shell (plain browser, tests, Blazor Server) and
    /// changes nothing, so web deployments keep their existing behavior.
    /// </summary>
    public interface IWindowChromeHost
    {
        /// <summary>True when the host has taken over an HTML titlebar strip.</summary>
        bool IsHtmlTitleBar { get; }

        /// <summary>Left overlay title-bar padding (CSS px) the strip must reserve
        /// for window buttons on the leading edge; 0 when none.</summary>
        int CaptionInsetLeftPx { get; }

        /// <summary>Right overlay title-bar padding (CSS px) the strip must reserve
        /// for window buttons on the trailing edge; 0 when none.</summary>
        int CaptionInsetRightPx { get; }

        /// <summary>Raised when the inset or mode may have changed (e.g. maximize).</summary>
        event Action? ChromeChanged;

        /// <summary>Default zoom percent of the host.</summary>
        int DefaultZoomPercent { get; }

        /// <summary>Current zoom percent, raw — not clamped.</summary>
        double CurrentZoomPercent { get; }

        /// <summary>Raised when the host zoom factor changed, (raw) percent.</summary>
        event EventHandler<double>? ZoomChanged;

        /// <summary>
        /// Sets the host zoom factor to percent/100, clamped to the host's
        /// supported range, as if Ctrl+/-/0 were used. Cheap when
        /// unchanged. Used by SuiteControl self-tests; false when no host zoom support.
        /// </summary>
        Task<bool> SetZoomPercentAsync(double percent);

        /// <summary>
        /// Captures the host view's current pixels as PNG bytes. Used by
        /// SuiteControl self-tests; null when no host capture support exists.
        /// </summary>
        Task<byte[]?> CaptureScreenshotAsync();

        /// <summary>The web UI reports the colors it actually renders for the drag
        /// strip (its CSS defaults, possibly already overridden by persisted user
        /// settings). CSS variables cannot be read back from here: the strip is an
        /// HTML element and the native caption glyphs are painted by the shell,
        /// which must mirror this color instead of configuring its own — so the
        /// client owns the color and the strip can never split into light/dark.</summary>
        void ReportStripColors(string background, string foreground);

        /// <summary>
        /// The web UI reports that the htmlTitleBar strip actually rendered. The
        /// shell keeps the native caption buttons visible until it hears this, so
        /// a startup failure or a future theme/skin change cannot leave the window
        /// without working title-bar buttons. Per-navigation state is the host's job.
        /// </summary>
        void NotifyStripRendered();

        /// <summary>The strip markup itself failed after the host had already
        /// suppressed native buttons; restore them immediately and stop waiting
        /// for rendered evidence until the next navigation starts with fallback on.</summary>
        void NotifyStripUnavailable();
    }
}
