/*
 * A native spinner and stage label are shown at once, and a WebView loaded with splash HTML is
 * stacked over them at zero opacity. The WebView becomes visible only when SplashRevealPolicy
 * accepts the navigation result, the one-second timer or a document.readyState probe. Otherwise it
 * stays transparent and the native content remains what the user sees. InitializeAsync creates the
 * WebView, waits for its handler, prepares the WebView2 core and loads the first document.
 * LoadHtmlAsync reloads only after initialization has finished, and both paths are serialized by
 * one semaphore. Each navigation resets the outcome to Pending. It then settles once, as Succeeded
 * (raising ContentReady) or as Failed, and DisconnectWebView detaches the WebView and cancels
 * every pending wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Web.WebView2.Core;
using WinUIWebView2 = Microsoft.UI.Xaml.Controls.WebView2;
using MauiWebView = Microsoft.Maui.Controls.WebView;
using PririDex.Common.Logging;
using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Components.SplashOverlay;

/// <summary>
/// Pending covers a navigation in progress, and BeginDocumentNavigation resets it. MarkContentReady
/// and MarkInitializationFailed each act only from Pending, so the first of them to run decides the
/// outcome.
/// </summary>
internal enum SplashOverlayInitializationOutcome
{
    Pending,
    Succeeded,
    Failed
}

internal sealed class SplashOverlayView : Grid
{
    /// <summary>
    /// Evaluated repeatedly by the probe loop; the returned string is judged by
    /// SplashRevealPolicy.IsDocumentReadyState.
    /// </summary>
    private const string ReadinessProbeScript = "document.readyState";
    private static readonly Color FallbackColor = Color.FromArgb("#E6EDF0");
    /// <summary>
    /// If navigation has not completed within this delay, the timer transition is applied and
    /// readiness probing starts.
    /// </summary>
    private static readonly TimeSpan RevealDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// With instant probes, the 3-second budget and 250 ms interval give about twelve probes: at 0,
    /// 250, and so on up to 2750 ms, after which the deadline ends the loop.
    /// </summary>
    private static readonly TimeSpan ReadinessProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReadinessProbeInterval = TimeSpan.FromMilliseconds(250);
    private readonly Label _stageLabel;
    private readonly long _generation;
    /// <summary>
    /// Completed however InitializeAsync ends, or cancelled by DisconnectWebView. LoadHtmlAsync
    /// waits on it so a reload never races the first load. Asynchronous continuations keep waiters
    /// from running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initializationReadySource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Allows one navigation at a time across initialization and reloads.
    /// </summary>
    private readonly SemaphoreSlim _navigationLock = new(1, 1);
    private SplashRevealPolicy _revealPolicy = new();
    private TaskCompletionSource<bool>? _handlerReadySource;
    /// <summary>
    /// Replaced for every navigation and completed by the Navigated event with true only for
    /// WebNavigationResult.Success.
    /// </summary>
    private TaskCompletionSource<bool>? _navigationReadySource;
    /// <summary>
    /// Set from InitializeAsync's token. LoadHtmlAsync runs its navigation under this token, so the
    /// caller's own token only cancels the waiting before the load starts.
    /// </summary>
    private CancellationToken _lifetimeToken;
    private MauiWebView? _webView;
    /// <summary>
    /// One-shot permission: set just before the overlay assigns a source, and consumed by the next
    /// Navigating event.
    /// </summary>
    private bool _nextNavigationAuthorized;
    private bool _disconnected;
    private volatile bool _teardownRequested;
    /// <summary>
    /// Keeps the handler-attached marker to a single log line per view, even if the handler changes
    /// again.
    /// </summary>
    private bool _handlerAttachedLogged;

    internal SplashOverlayView(string initialText, long generation)
    {
        _generation = generation;
        AutomationId = "SplashOverlay";
        // The overlay, the native content and the hidden WebView share this color, so a
        // transparent WebView does not show as a different tint.
        BackgroundColor = FallbackColor;
        // The overlay takes input itself, so content beneath it is not reachable while it is
        // shown.
        InputTransparent = false;

        var nativeContent = new Grid
        {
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
                        new ActivityIndicator
                        {
                            IsRunning = true,
                            Color = Color.FromArgb("#2F5B6B"),
                            HorizontalOptions = LayoutOptions.Center
                        },
                        (_stageLabel = new Label
                        {
                            AutomationId = "SplashOverlayStageText",
                            Text = initialText,
                            TextColor = Color.FromArgb("#243B44"),
                            FontSize = 16,
                            HorizontalTextAlignment = TextAlignment.Center,
                            HorizontalOptions = LayoutOptions.Center
                        })
                    }
                }
            }
        };

        Children.Add(nativeContent);
    }

    internal event EventHandler? ContentReady;

    internal bool IsContentReady { get; private set; }

    internal SplashOverlayInitializationOutcome InitializationOutcome { get; private set; }

    internal async Task InitializeAsync(string html, CancellationToken cancellationToken)
    {
        // A second call, or a call after disconnect, does not create another WebView. It only
        // releases any LoadHtmlAsync waiters.
        if (_disconnected || _webView is not null)
        {
            _initializationReadySource.TrySetResult(true);
            return;
        }
        _lifetimeToken = cancellationToken;
        var lockTaken = false;
        try
        {
            await _navigationLock.WaitAsync(cancellationToken);
            lockTaken = true;
            // The source is created before the WebView is subscribed and added to the tree, so a
            // HandlerChanged raised during Children.Add has a source to complete.
            _handlerReadySource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var webView = new MauiWebView
            {
                AutomationId = "SplashOverlayWebView",
                BackgroundColor = FallbackColor,
                Opacity = 0
            };
            webView.HandlerChanged += OnWebViewHandlerChanged;
            webView.Navigating += OnWebViewNavigating;
            webView.Navigated += OnWebViewNavigated;
            _webView = webView;
            // Added after the native content, so it sits above it in the grid; at opacity 0 the
            // native content shows through.
            Children.Add(webView);

            // Covers a handler that is already present, which would raise no HandlerChanged.
            if (webView.Handler is not null)
            {
                MarkHandlerAttached();
            }
            // A handler that does not arrive within 10 seconds raises TimeoutException, which is
            // logged as a fallback timeout below.
            await _handlerReadySource.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
            await InitializeCoreWebView2Async(webView, cancellationToken);
            // DisconnectWebView may have run while the core was being prepared; loading into a
            // detached view is skipped.
            if (_disconnected)
            {
                return;
            }
            await LoadHtmlCoreAsync(html, "initialization", cancellationToken);
        }
        catch (TimeoutException)
        {
            LogGeneration("fallback-timeout phase=initialization");
            Log("Splash overlay WebView initialization timed out; native fallback remains active.");
        }
        catch (OperationCanceledException)
        {
            Log("Splash overlay WebView initialization was cancelled; native fallback remains active.");
        }
        catch (Exception exception)
        {
            Log($"Splash overlay WebView initialization failed; native fallback remains active: {exception.Message}");
        }
        finally
        {
            if (lockTaken)
            {
                // The semaphore is released before the main-thread hop, so a waiting LoadHtmlAsync
                // is not held up by it.
                _navigationLock.Release();
            }
            // Any ending that leaves the outcome Pending becomes Failed here: a timeout, an
            // exception, cancellation, or a navigation the policy did not accept as ready. This is
            // skipped once teardown or disconnect has happened.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!_disconnected
                    && !_teardownRequested
                    && InitializationOutcome == SplashOverlayInitializationOutcome.Pending)
                {
                    MarkInitializationFailed();
                }
            });
            // After DisconnectWebView this source is already cancelled, and TrySetResult leaves it
            // that way.
            _initializationReadySource.TrySetResult(true);
        }
    }

    internal async Task LoadHtmlAsync(string html, CancellationToken cancellationToken)
    {
        var lockTaken = false;
        var navigationStarted = false;
        try
        {
            // If disconnect cancelled the initialization source, this throws
            // OperationCanceledException and the reload is only logged.
            await _initializationReadySource.Task.WaitAsync(cancellationToken);
            await _navigationLock.WaitAsync(cancellationToken);
            lockTaken = true;
            // The caller may have cancelled while waiting for the semaphore, so the token is
            // checked again before anything changes.
            cancellationToken.ThrowIfCancellationRequested();
            // Marks the point past all waiting. Only reloads that actually began can be marked
            // Failed in the finally block.
            navigationStarted = true;
            await LoadHtmlCoreAsync(html, "template-reload", _lifetimeToken);
        }
        catch (OperationCanceledException)
        {
            Log("Splash overlay template navigation was cancelled; native fallback remains active.");
        }
        catch (Exception exception)
        {
            Log($"Splash overlay template navigation failed; native fallback remains active: {exception.Message}");
        }
        finally
        {
            if (lockTaken)
            {
                _navigationLock.Release();
            }
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (!navigationStarted
                    || _disconnected
                    || _teardownRequested
                    || InitializationOutcome != SplashOverlayInitializationOutcome.Pending)
                {
                    return;
                }
                MarkInitializationFailed();
            });
        }
    }

    private async Task LoadHtmlCoreAsync(
        string html,
        string timeoutPhase,
        CancellationToken cancellationToken)
    {
        // The go or no-go decision and the source assignment both run on the main thread. Null
        // means no navigation was started and nothing is awaited.
        var navigationReadySource = await MainThread.InvokeOnMainThreadAsync(() =>
            _disconnected || _teardownRequested || cancellationToken.IsCancellationRequested || _webView is null
                ? null
                : BeginDocumentNavigation(_webView, html));
        if (navigationReadySource is null)
        {
            return;
        }

        // Navigation completion races a one-second timer. A navigation that finishes first settles
        // the result without any probing.
        var revealDelayTask = Task.Delay(RevealDelay, cancellationToken);
        var completedTask = await Task.WhenAny(navigationReadySource.Task, revealDelayTask);
        if (ReferenceEquals(completedTask, navigationReadySource.Task))
        {
            // A failed navigation is also marked by OnWebViewNavigated; MarkInitializationFailed
            // does nothing when the outcome is already Failed.
            if (!await navigationReadySource.Task)
            {
                await MainThread.InvokeOnMainThreadAsync(MarkInitializationFailed);
            }
            return;
        }

        // A cancelled token completes the delay task first, so this turns that case into
        // OperationCanceledException instead of probing.
        cancellationToken.ThrowIfCancellationRequested();
        await MainThread.InvokeOnMainThreadAsync(() => ApplyTransition(_revealPolicy.OnTimerElapsed()));
        await ProbeContentReadinessAsync(timeoutPhase, cancellationToken);
    }

    /// <summary>
    /// Runs on the main thread. It clears readiness, hides the WebView and replaces the policy, so
    /// nothing from a previous document carries over. Authorization is set before Source is
    /// assigned because assigning it raises Navigating.
    /// </summary>
    private TaskCompletionSource<bool> BeginDocumentNavigation(MauiWebView webView, string html)
    {
        IsContentReady = false;
        InitializationOutcome = SplashOverlayInitializationOutcome.Pending;
        webView.Opacity = 0;
        _revealPolicy = new SplashRevealPolicy();
        var navigationReadySource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _navigationReadySource = navigationReadySource;
        _nextNavigationAuthorized = true;
        webView.Source = new HtmlWebViewSource { Html = html };
        return navigationReadySource;
    }

    private async Task ProbeContentReadinessAsync(string timeoutPhase, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + ReadinessProbeTimeout;
        Exception? lastProbeException = null;
        // The loop stops once the document is ready, the outcome has settled, the view is
        // disconnected, the WebView is gone or the 3-second deadline passes.
        while (await MainThread.InvokeOnMainThreadAsync(() => !_disconnected && !IsContentReady && InitializationOutcome == SplashOverlayInitializationOutcome.Pending))
        {
            var webView = await MainThread.InvokeOnMainThreadAsync(() => _webView);
            var remainingBeforeProbe = deadline - DateTimeOffset.UtcNow;
            if (webView is null || remainingBeforeProbe <= TimeSpan.Zero)
            {
                break;
            }

            try
            {
                // Each probe is bounded by the time left. A probe that runs past it throws
                // TimeoutException, which is recorded like any other probe error while the loop
                // goes on.
                var readyState = await MainThread.InvokeOnMainThreadAsync(() => webView.EvaluateJavaScriptAsync(ReadinessProbeScript))
                    .WaitAsync(remainingBeforeProbe, cancellationToken);
                await MainThread.InvokeOnMainThreadAsync(() => ApplyTransition(
                    _revealPolicy.OnProbeResult(SplashRevealPolicy.IsDocumentReadyState(readyState))));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than recorded, so it ends probing and skips the
                // fallback below.
                throw;
            }
            catch (Exception exception)
            {
                // Only the last error is kept, and it is logged once after the loop.
                lastProbeException = exception;
            }

            if (await MainThread.InvokeOnMainThreadAsync(() => IsContentReady))
            {
                return;
            }

            var remainingAfterProbe = deadline - DateTimeOffset.UtcNow;
            if (remainingAfterProbe <= TimeSpan.Zero)
            {
                break;
            }
            // The wait is clipped to the time left; with 100 ms remaining the loop waits 100 ms
            // instead of 250.
            var probeDelay = remainingAfterProbe < ReadinessProbeInterval
                ? remainingAfterProbe
                : ReadinessProbeInterval;
            await Task.Delay(probeDelay, cancellationToken);
        }

        if (lastProbeException is not null)
        {
            Log($"Splash overlay readiness probe ended without success: {lastProbeException.Message}");
        }
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // A document still Pending when probing ends is hidden again and marked Failed, and
            // the phase name records which load timed out.
            if (!_disconnected && !_teardownRequested && !IsContentReady && InitializationOutcome == SplashOverlayInitializationOutcome.Pending)
            {
                LogGeneration($"fallback-timeout phase={timeoutPhase}");
                RestoreNativeFallback();
                MarkInitializationFailed();
            }
        });
    }

    internal async Task<string?> EvaluateJavaScriptAsync(string script)
    {
        var webView = _webView;
        // Returns null before content is ready, after disconnect, or when the script throws, so
        // callers cannot tell these cases apart.
        if (_disconnected || !IsContentReady || webView is null)
        {
            return null;
        }

        try
        {
            return await webView.EvaluateJavaScriptAsync(script);
        }
        catch (Exception exception)
        {
            Log($"Splash overlay JavaScript update failed: {exception.Message}");
            return null;
        }
    }

    internal void UpdateNativeText(string text)
    {
        // Blank or whitespace text is ignored, and the previous stage text stays.
        if (!string.IsNullOrWhiteSpace(text))
        {
            _stageLabel.Text = text;
        }
    }

    internal void RequestTeardown()
    {
        // Only sets a flag. New navigations are then skipped, and late fallback or failure marking
        // no longer happens.
        _teardownRequested = true;
    }

    internal void DisconnectWebView()
    {
        // Repeated calls do nothing after the first.
        if (_disconnected)
        {
            return;
        }
        _disconnected = true;
        IsContentReady = false;
        // All three sources are cancelled, so awaiting initialization, handler and navigation
        // waits end instead of running out their timeouts.
        _initializationReadySource.TrySetCanceled();
        _handlerReadySource?.TrySetCanceled();
        _navigationReadySource?.TrySetCanceled();
        var webView = _webView;
        _webView = null;
        if (webView is null)
        {
            return;
        }
        // Handlers are detached before removal, so events raised while the handler disconnects no
        // longer reach this view.
        webView.HandlerChanged -= OnWebViewHandlerChanged;
        webView.Navigating -= OnWebViewNavigating;
        webView.Navigated -= OnWebViewNavigated;
        Children.Remove(webView);
        webView.Handler?.DisconnectHandler();
    }

    private void OnWebViewHandlerChanged(object? sender, EventArgs eventArgs)
    {
        if (sender is MauiWebView webView && webView.Handler is not null)
        {
            MarkHandlerAttached();
        }
    }

    private void MarkHandlerAttached()
    {
        if (!_handlerAttachedLogged)
        {
            _handlerAttachedLogged = true;
            LogGeneration("handler-attached");
        }
        _handlerReadySource?.TrySetResult(true);
    }

    private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs eventArgs)
    {
        // Only the first Navigating after BeginDocumentNavigation is allowed, and the permission
        // is cleared at once, so a later navigation the page itself starts is cancelled.
        if (_nextNavigationAuthorized)
        {
            _nextNavigationAuthorized = false;
            eventArgs.Cancel = false;
            return;
        }

        // Only the navigation started by the overlay itself is allowed; any other is blocked.
        eventArgs.Cancel = true;
        Log($"Splash overlay blocked navigation to '{eventArgs.Url}'.");
    }

    private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs eventArgs)
    {
        var navigationSucceeded = eventArgs.Result == WebNavigationResult.Success;
        LogGeneration($"navigated-result={eventArgs.Result}");
        // The policy transition is applied before the navigation source completes, so
        // LoadHtmlCoreAsync sees readiness already updated when it resumes.
        ApplyTransition(_revealPolicy.OnNavigated(navigationSucceeded));
        _navigationReadySource?.TrySetResult(navigationSucceeded);
        // A failure is acted on only while the outcome is Pending, so a document that already
        // succeeded is not hidden by a later failed navigation.
        if (!navigationSucceeded && InitializationOutcome == SplashOverlayInitializationOutcome.Pending)
        {
            RestoreNativeFallback();
            MarkInitializationFailed();
            Log($"Splash overlay navigation completed with {eventArgs.Result}; native fallback remains active.");
        }
    }

    private void ApplyTransition(SplashRevealTransition transition)
    {
        var didReveal = false;
        // The WebView is revealed only while the outcome is Pending. A markers is logged only when
        // this call actually changed state, so repeated transitions do not log twice.
        if (transition.ShouldReveal
            && InitializationOutcome == SplashOverlayInitializationOutcome.Pending
            && _webView is not null)
        {
            _webView.Opacity = 1;
            didReveal = true;
        }
        if (didReveal && transition.RevealMarker is not null)
        {
            LogGeneration(transition.RevealMarker);
        }

        var didBecomeReady = false;
        if (transition.ShouldMarkContentReady)
        {
            didBecomeReady = MarkContentReady();
        }
        if (didBecomeReady && transition.ContentReadyMarker is not null)
        {
            LogGeneration(transition.ContentReadyMarker);
        }
    }

    private bool MarkContentReady()
    {
        // Returns true only on the first success of a navigation. ContentReady is raised
        // synchronously on the calling thread, which is the main thread for every call here.
        if (IsContentReady
            || InitializationOutcome != SplashOverlayInitializationOutcome.Pending
            || _webView is null)
        {
            return false;
        }
        IsContentReady = true;
        InitializationOutcome = SplashOverlayInitializationOutcome.Succeeded;
        _webView.Opacity = 1;
        ContentReady?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void RestoreNativeFallback()
    {
        if (_webView is not null)
        {
            _webView.Opacity = 0;
        }
    }

    private void MarkInitializationFailed()
    {
        // The first settled outcome wins, so later failures neither overwrite a success nor log
        // init-failed a second time.
        if (InitializationOutcome != SplashOverlayInitializationOutcome.Pending)
        {
            return;
        }
        InitializationOutcome = SplashOverlayInitializationOutcome.Failed;
        LogGeneration("init-failed");
    }

    private void LogGeneration(string message)
    {
        Log($"generation={_generation} {message}");
    }

    private static async Task InitializeCoreWebView2Async(
        MauiWebView webView,
        CancellationToken cancellationToken)
    {
        // Only a WinUI WebView2 platform view is prepared here. On any other platform view the
        // method returns, and initialization continues with the default setup.
        if (webView.Handler?.PlatformView is not WinUIWebView2 platformWebView)
        {
            return;
        }

        var preparedEnvironmentTask = WebView2EnvironmentConfiguration.PreparedEnvironmentTask;
        // A prepared environment is awaited for up to 10 seconds. Either no task or a null result
        // falls back to the default WebView2 environment.
        var environment = preparedEnvironmentTask is null
            ? null
            : await preparedEnvironmentTask.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);

        if (environment is null)
        {
            await platformWebView.EnsureCoreWebView2Async();
            Log("Splash overlay initialized the default WebView2 environment.");
            return;
        }

        await platformWebView.EnsureCoreWebView2Async(environment);
        Log(
            "Splash overlay joined prepared WebView2 environment: " +
            $"UserDataFolder='{platformWebView.CoreWebView2.Environment.UserDataFolder}'.");
    }

    private static void Log(string message)
    {
        // Every message goes both to log4net and to the splash diagnostics file.
        Log4NetLogger.Info(typeof(SplashOverlayView), message);
        SplashDiagnostics.Write(message);
    }

}
