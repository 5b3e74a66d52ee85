using PririDex.Common.Infrastructure;

namespace PririDex.ClientMaui.Platforms.Windows;

/// <summary>
/// The desktop shell's chrome host as the web UI sees it. Until a native window with an HTML title
/// bar is attached (WinUI, Windows only) the host keeps the native title bar, zooms at 100 % and
/// has no capture support, which is what IWindowChromeHost defines for "no host support".
/// </summary>
public sealed class WindowsChromeHost : IWindowChromeHost
{
    private string? _stripBackground;
    private string? _stripForeground;

    public bool IsHtmlTitleBar => false;

    public int CaptionInsetLeftPx => 0;

    public int CaptionInsetRightPx => 0;

    public event Action? ChromeChanged;

    public int DefaultZoomPercent => 100;

    public double CurrentZoomPercent => DefaultZoomPercent;

    public event EventHandler<double>? ZoomChanged;

    /// <summary>The colors the web UI last reported for the drag strip.</summary>
    public string? StripBackground => _stripBackground;

    public string? StripForeground => _stripForeground;

    public Task<bool> SetZoomPercentAsync(double percent) => Task.FromResult(false);

    public Task<byte[]?> CaptureScreenshotAsync() => Task.FromResult<byte[]?>(null);

    public void ReportStripColors(string background, string foreground)
    {
        if (string.Equals(_stripBackground, background, StringComparison.Ordinal)
            && string.Equals(_stripForeground, foreground, StringComparison.Ordinal))
        {
            return;
        }

        _stripBackground = background;
        _stripForeground = foreground;
        ChromeChanged?.Invoke();
    }

    public void NotifyStripRendered()
    {
        // The native title bar stays: no HTML strip replaces it without a native window.
    }

    public void NotifyStripUnavailable()
    {
        // Nothing was suppressed, so there is nothing to restore.
    }

}
