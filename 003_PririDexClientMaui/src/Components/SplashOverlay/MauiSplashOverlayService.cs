/*
 * Show, Update and Hide first record the wanted state (_visible, _percent, _text) and only then
 * touch views, so calls made before any host exists take effect when RegisterHost later calls
 * Show. All view changes run through Dispatch on the host's dispatcher. One overlay grid is built
 * lazily and reused across hosts until ReleaseHostOf drops it. The server template is requested
 * whenever the grid is added to a host, and its result is dropped if the grid was replaced
 * meanwhile.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using PririDex.Common.Splash;
using PririDex.SharedComponents.Loading;

namespace PririDex.ClientMaui.Components.SplashOverlay;

/// <summary>
/// Shows the splash over a page: a native spinner and stage text, and above it the server's splash
/// template (from <see cref="ISplashTemplateService"/>) in a web view once one is cached. Pages
/// register the grid that hosts the overlay; the splash handler drives it through
/// <see cref="ISplashPresenter"/>.
/// </summary>
public sealed class MauiSplashOverlayService : ISplashPresenter
{
    /// <summary>
    /// Background shown while no template web view covers the native content.
    /// </summary>
    private static readonly Color FallbackColor = Color.FromArgb("#E6EDF0");
    private readonly ISplashTemplateService _templateService;
    private readonly object _sync = new();
    /// <summary>
    /// RegisterHost and ReleaseHostOf swap this under _sync; the other members copy it into a local
    /// once, so each call works against a single host.
    /// </summary>
    private Layout? _host;
    private Grid? _overlay;
    private Label? _stageLabel;
    private ProgressBar? _progressBar;
    private int _percent;
    private string _text = string.Empty;
    private bool _visible;
    /// <summary>
    /// 0 until content is first shown, then 1; it is an int so Interlocked.Exchange can set it.
    /// </summary>
    private int _firstContentReported;

    public MauiSplashOverlayService(ISplashTemplateService templateService)
    {
        _templateService = templateService;
    }

    /// <summary>Raised once, when the overlay shows content for the first time.</summary>
    public event EventHandler? FirstContentReady;

    /// <summary>Makes <paramref name="host"/> the place the overlay is shown in; a visible overlay moves there.</summary>
    public void RegisterHost(Layout host)
    {
        ArgumentNullException.ThrowIfNull(host);
        Layout? previous;
        lock (_sync)
        {
            previous = _host;
            _host = host;
        }

        // The grid is moved rather than rebuilt: it is taken out of the old host here, and Show
        // adds the same grid to the new host.
        if (previous is not null && !ReferenceEquals(previous, host) && _overlay is not null)
        {
            Dispatch(previous, () => previous.Children.Remove(_overlay));
        }

        if (_visible)
        {
            Show();
        }
    }

    /// <summary>Forgets the host when it belongs to <paramref name="window"/>, which is closing.</summary>
    public void ReleaseHostOf(Window window)
    {
        lock (_sync)
        {
            if (_host is not null && ReferenceEquals(_host.Window, window))
            {
                // Clearing the views too means the next Show builds a fresh grid, and a template
                // load still running for the old grid fails its reference check and is discarded.
                _host = null;
                _overlay = null;
                _stageLabel = null;
                _progressBar = null;
            }
        }
    }

    public void Show()
    {
        _visible = true;
        Layout? host = _host;
        if (host is null)
        {
            return;
        }

        Dispatch(host, () =>
        {
            // Built on the UI thread when first needed; CreateOverlay also sets the label and
            // progress bar that ApplyProgress writes to.
            Grid overlay = _overlay ??= CreateOverlay();
            // Repeated Show calls keep a single copy in the host and start a template load only
            // when the grid is actually added.
            if (!host.Children.Contains(overlay))
            {
                host.Children.Add(overlay);
                _ = LoadTemplateAsync(overlay);
            }

            ApplyProgress();
            ReportFirstContent();
        });
    }

    /// <summary>Shows <paramref name="percent"/> (0-100) and, when given, a new stage text.</summary>
    public void Update(int percent, string? text)
    {
        // Example: 150 becomes 100 and -5 becomes 0; blank text keeps the previous stage text.
        _percent = Math.Clamp(percent, 0, 100);
        if (!string.IsNullOrWhiteSpace(text))
        {
            _text = text;
        }

        Layout? host = _host;
        if (host is not null)
        {
            // Without a host the values are only stored, and Show applies them later.
            Dispatch(host, ApplyProgress);
        }
    }

    public void Hide()
    {
        _visible = false;
        Layout? host = _host;
        Grid? overlay = _overlay;
        if (host is not null && overlay is not null)
        {
            Dispatch(host, () => host.Children.Remove(overlay));
        }
    }

    private Grid CreateOverlay()
    {
        _stageLabel = new Label
        {
            AutomationId = "SplashOverlayStageText",
            TextColor = Color.FromArgb("#243B44"),
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
        };
        _progressBar = new ProgressBar { WidthRequest = 240, HorizontalOptions = LayoutOptions.Center };
        return new Grid
        {
            AutomationId = "SplashOverlay",
            BackgroundColor = FallbackColor,
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 12,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new ActivityIndicator { IsRunning = true, Color = Color.FromArgb("#2F5B6B"), HorizontalOptions = LayoutOptions.Center },
                        _stageLabel,
                        _progressBar,
                    },
                },
            },
        };
    }

    private void ApplyProgress()
    {
        if (_stageLabel is not null && !string.IsNullOrWhiteSpace(_text))
        {
            _stageLabel.Text = _text;
        }

        if (_progressBar is not null)
        {
            // Progress expects 0 to 1, so 40 percent becomes 0.4.
            _progressBar.Progress = _percent / 100.0;
        }
    }

    /// <summary>Lays the cached splash template over the native content; without one the native content stays.</summary>
    private async Task LoadTemplateAsync(Grid overlay)
    {
        try
        {
            string html = await _templateService.GetActiveTemplateHtmlAsync();
            // The grid may have been replaced or released while the template was loading; in that
            // case the result is dropped.
            if (string.IsNullOrWhiteSpace(html) || !ReferenceEquals(overlay, _overlay))
            {
                return;
            }

            Layout? host = _host;
            if (host is not null)
            {
                // Added as the grid's last child, the web view lies over the native spinner stack.
                Dispatch(host, () => overlay.Children.Add(new WebView { Source = new HtmlWebViewSource { Html = html } }));
            }
        }
        catch (Exception exception)
        {
            // Any failure leaves the native spinner and stage text in view.
            SplashDiagnostics.Write($"Splash template could not be shown: {exception.Message}");
        }
    }

    private void ReportFirstContent()
    {
        // Exchange returns the old value, so only the first caller sees 0 and raises the event,
        // even across threads.
        if (Interlocked.Exchange(ref _firstContentReported, 1) == 0)
        {
            FirstContentReady?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void Dispatch(BindableObject target, Action action)
    {
        IDispatcher? dispatcher = target.Dispatcher;
        // When no dispatcher is known, or the call is already on its thread, the action runs at
        // once and synchronously.
        if (dispatcher is not null && dispatcher.IsDispatchRequired)
        {
            dispatcher.Dispatch(action);
        }
        else
        {
            action();
        }
    }
}
