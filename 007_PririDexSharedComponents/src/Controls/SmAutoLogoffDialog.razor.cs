using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.Controls
{
    /// <summary>
    /// A countdown dialog offering the user a decision (Exit / Snooze) before an automatic
    /// Seltavan Client session logoff. The dialog itself is presentation only; the reaction to
    /// the decision is supplied via the callback handed to <see cref="ShowAsync"/>.
    /// </summary>
    public class SmAutoLogoffDialog : SeltavanComponentBase
    {
        #region Members

        /// <summary>
        /// The decision callback of the currently running countdown. <c>null</c> when no
        /// countdown is active. Accessed exclusively under <see cref="_syncRoot"/>.
        /// </summary>
        private Func<PririDex.Common.Infrastructure.AutoLogoffDecision, Task>? _decisionCallback;

        /// <summary>
        /// The absolute decision time. Armed when the countdown starts.
        /// </summary>
        private DateTime _deadline;

        /// <summary>
        /// The remaining whole seconds of the countdown, refreshed by the countdown timer.
        /// </summary>
        private int _remainingSeconds;

        /// <summary>
        /// Drives the countdown once per second.
        /// </summary>
        private System.Timers.Timer? _countdownTimer;

        /// <summary>
        /// Set once the component is disposed; no countdown is started or refreshed afterwards.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Guards the countdown state against concurrent accesses, for example a user decision
        /// while the logoff deadline expires at the same instant.
        /// </summary>
        private readonly object _syncRoot = new object();

        #endregion

        #region Properties

        private SmModalMessageWindow _baseWindow;

        private bool IsVisible
        {
            get { return _baseWindow?.IsVisible ?? false; }
            set
            {
                // A write is dropped while the window reference has not been captured yet.
                if (_baseWindow != null) _baseWindow.IsVisible = value;
            }
        }

        /// <summary>
        /// The caption of the decision button, reflecting the remaining whole seconds.
        /// </summary>
        private string OkCaption
        {
            // This shows the whole seconds from the most recent refresh, rounded up, so it reads
            // "Ok (N)" until the deadline passes.
            get { return $"Ok ({_remainingSeconds})"; }
        }

        #endregion

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", "Sm-AutoLogoffDialog");

            builder.OpenComponent<SmModalMessageWindow>(3);
            builder.AddComponentParameter(4, "WindowIcon", "information.ico");
            // Closing the window any other way would bypass the decision, so the only ways out are
            // the two buttons or the expiry.
            builder.AddComponentParameter(5, "AllowCloseWindow", false);
            builder.AddComponentParameter(6, "Width", 400);
            builder.AddComponentParameter(7, "Topmost", true);
            builder.AddComponentParameter(8, "WindowContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(9, "<div class=\"Sm-AutoLogoffDialog-content\" style=\"padding: 20px 10px;\">Die aktuelle Session wird zum Schichtwechsel automatisch beendet.</div>");
            }));
            builder.AddComponentParameter(10, "ButtonBar", (RenderFragment)(buttons =>
            {
                buttons.OpenElement(11, "div");
                buttons.AddAttribute(12, "class", "Sm-AutoLogoffDialog-buttons");
                buttons.AddAttribute(13, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");

                buttons.OpenElement(14, "div");
                buttons.AddAttribute(15, "style", "margin-right: 10px; margin-left: 10px;");
                buttons.OpenComponent<CoButton>(16);
                buttons.AddComponentParameter(17, "Caption", OkCaption);
                buttons.AddComponentParameter(18, "Width", 100);
                buttons.AddComponentParameter(19, "Height", 32);
                buttons.AddComponentParameter(20, "ButtonIconPosition", IconPosition.Center);
                buttons.AddComponentParameter(21, "ButtonTextPosition", TextPosition.Center);
                buttons.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExitClickHandler));
                buttons.AddComponentParameter(23, "Enabled", true);
                buttons.CloseComponent();
                buttons.CloseElement();

                buttons.OpenElement(25, "div");
                buttons.AddAttribute(26, "style", "margin-left: 10px;");
                buttons.OpenComponent<CoButton>(27);
                buttons.AddComponentParameter(28, "Caption", "Abbrechen");
                buttons.AddComponentParameter(29, "Width", 100);
                buttons.AddComponentParameter(30, "Height", 32);
                buttons.AddComponentParameter(31, "ButtonIconPosition", IconPosition.Center);
                buttons.AddComponentParameter(32, "ButtonTextPosition", TextPosition.Center);
                buttons.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSnoozeClickHandler));
                buttons.AddComponentParameter(34, "Enabled", true);
                buttons.CloseComponent();
                buttons.CloseElement();

                buttons.CloseElement();
            }));
            // The reference is captured only after the first render; until then IsVisible reads
            // false and writes to it are ignored.
            builder.AddComponentReferenceCapture(35, value => _baseWindow = (SmModalMessageWindow)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

        #endregion

        #region Methodes

        /// <summary>
        /// Shows the dialog and starts the countdown.
        /// </summary>
        /// <param name="decideSeconds">The time span of the decide period. Must be positive.</param>
        /// <param name="callback">The decision callback of the countdown.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="decideSeconds"/> is not positive.</exception>
        public async Task ShowAsync(
            int decideSeconds,
            Func<PririDex.Common.Infrastructure.AutoLogoffDecision, Task> callback)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(decideSeconds);
            ArgumentNullException.ThrowIfNull(callback);

            System.Timers.Timer? previousTimer;

            lock (_syncRoot)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                // A repeated call replaces the running countdown. The old timer is unsubscribed
                // here so it can no longer reach the new state, and it is disposed outside the
                // lock.
                previousTimer = DetachTimerLocked();

                // The deadline is fixed once here and each tick recomputes the remaining time from
                // it, so a late or skipped tick never stretches the countdown.
                _deadline = DateTime.Now.AddSeconds(decideSeconds);
                // Computed right after the deadline, so this normally equals decideSeconds; for
                // example 30 gives a first caption of "Ok (30)".
                _remainingSeconds = CalculateRemainingSeconds(DateTime.Now, _deadline);
                _decisionCallback = callback;

                _countdownTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1))
                {
                    AutoReset = true
                };

                _countdownTimer.Elapsed += OnCountdownElapsed;
                _countdownTimer.Start();
            }

            // Stopping and disposing outside the lock keeps the timer's own synchronization out of
            // the critical section.
            StopAndDisposeTimer(previousTimer);

            // ShowAsync may be called from any thread, so visibility and rendering are marshalled
            // onto the renderer's synchronization context.
            await InvokeAsync(() =>
            {
                IsVisible = true;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Closes the dialog silently, without invoking the decision callback.
        /// </summary>
        public async Task CloseAsync()
        {
            System.Timers.Timer? timerToDispose;

            lock (_syncRoot)
            {
                _decisionCallback = null;
                timerToDispose = DetachTimerLocked();
            }

            StopAndDisposeTimer(timerToDispose);

            await InvokeAsync(() =>
            {
                IsVisible = false;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Handles the Exit button of the dialog window.
        /// </summary>
        /// <param name="eventArgs">The event arguments of the click.</param>
        private async Task OnExitClickHandler(MouseEventArgs eventArgs)
        {
            await CompleteAsync(PririDex.Common.Infrastructure.AutoLogoffDecision.Exit);
        }

        /// <summary>
        /// Handles the Snooze button of the dialog window.
        /// </summary>
        /// <param name="eventArgs">The event arguments of the click.</param>
        private async Task OnSnoozeClickHandler(MouseEventArgs eventArgs)
        {
            await CompleteAsync(PririDex.Common.Infrastructure.AutoLogoffDecision.Snooze);
        }

        /// <summary>
        /// Completes the countdown with a decision, hides the dialog and invokes the decision
        /// callback. The callback runs exactly once, however many completion paths race.
        /// </summary>
        /// <param name="decision">The completing decision.</param>
        private async Task CompleteAsync(PririDex.Common.Infrastructure.AutoLogoffDecision decision)
        {
            Func<PririDex.Common.Infrastructure.AutoLogoffDecision, Task>? callback;
            System.Timers.Timer? timerToDispose;

            lock (_syncRoot)
            {
                // The callback is taken and cleared in one locked step. Whichever of the buttons,
                // the expiry or CloseAsync gets here first wins, and every later path finds null
                // and invokes nothing.
                callback = _decisionCallback;
                _decisionCallback = null;
                timerToDispose = DetachTimerLocked();
            }

            StopAndDisposeTimer(timerToDispose);

            // The dialog is hidden before the callback runs, so a slow or failing callback never
            // leaves the window open.
            await InvokeAsync(() =>
            {
                IsVisible = false;
                StateHasChanged();
            });

            // Null when another path has already completed or closed the countdown; the dialog is
            // still hidden in that case.
            if (callback != null)
            {
                try
                {
                    await callback(decision);
                }
                catch (Exception exception)
                {
                    // The failure is logged and swallowed so that a timer tick or a button click
                    // never ends with an unobserved exception.
                    log4net.LogManager.GetLogger(typeof(SmAutoLogoffDialog)).Error(
                        "The automatic-logoff decision callback failed.",
                        exception);
                }
            }
        }

        /// <summary>
        /// Handles the tick of the countdown timer. The elapsed event runs on a thread pool
        /// thread, so the work is forwarded to the synchronization context of the component.
        /// </summary>
        /// <param name="sender">The countdown timer.</param>
        /// <param name="eventArgs">The event arguments of the tick.</param>
        private async void OnCountdownElapsed(object sender, System.Timers.ElapsedEventArgs eventArgs)
        {
            System.Timers.Timer? timer = sender as System.Timers.Timer;

            if (timer == null)
            {
                return;
            }

            try
            {
                // The tick reaches this point on a thread-pool thread; rendering and CompleteAsync
                // must run on the component's context.
                await InvokeAsync(() => RefreshCountdownAsync(timer));
            }
            catch (ObjectDisposedException)
            {
                // The component or the renderer was disposed between the elapsed event and the
                // forwarded work. There is nothing left to update.
            }
            catch (Exception exception)
            {
                log4net.LogManager.GetLogger(typeof(SmAutoLogoffDialog)).Error(
                    "The automatic-logoff countdown failed.",
                    exception);
            }
        }

        /// <summary>
        /// Refreshes the remaining time, and runs the decision automatically once the
        /// deadline has passed. Runs on the synchronization context.
        /// </summary>
        /// <param name="timer">The fired timer.</param>
        private async Task RefreshCountdownAsync(System.Timers.Timer timer)
        {
            DateTime deadline;

            lock (_syncRoot)
            {
                // A tick that was already queued can arrive after a Show, Close or Complete. Only
                // the current timer with a live callback may update the state or trigger the
                // logoff.
                if (_disposed || !ReferenceEquals(timer, _countdownTimer) || _decisionCallback == null)
                {
                    return;
                }

                deadline = _deadline;
            }

            DateTime now = DateTime.Now;
            // This field is written outside the lock, but only on the synchronization context;
            // ShowAsync sets it under the lock when a new countdown starts.
            _remainingSeconds = CalculateRemainingSeconds(now, deadline);

            // Once the deadline passes, Exit is chosen automatically, which is the same decision
            // as the Ok button.
            if (now >= deadline)
            {
                await CompleteAsync(PririDex.Common.Infrastructure.AutoLogoffDecision.Exit);
                return;
            }

            StateHasChanged();
        }

        /// <summary>
        /// Calculates the remaining whole seconds of a deadline, rounded up and never negative.
        /// </summary>
        /// <param name="now">The reference time.</param>
        /// <param name="deadline">The deadline.</param>
        /// <returns>The remaining whole seconds.</returns>
        private static int CalculateRemainingSeconds(DateTime now, DateTime deadline)
        {
            // Rounding up keeps the caption from showing 0 while time remains; for example 2.3 s
            // left shows 3. The clamp prevents a negative value after the deadline has passed.
            return Math.Max(0, (int)Math.Ceiling((deadline - now).TotalSeconds));
        }

        /// <summary>
        /// Detaches the countdown timer and unsubscribes the elapsed event handler. The
        /// caller is responsible for stopping and disposing the returned timer after leaving
        /// the lock. Must be called under <see cref="_syncRoot"/>.
        /// </summary>
        /// <returns>The detached timer, or <c>null</c> if no countdown is active.</returns>
        private System.Timers.Timer? DetachTimerLocked()
        {
            System.Timers.Timer? timer = _countdownTimer;
            _countdownTimer = null;

            if (timer != null)
            {
                // Unsubscribing before disposal means an Elapsed event that is already running can
                // no longer start new work through this handler. A tick that is still queued is
                // rejected by the ReferenceEquals check.
                timer.Elapsed -= OnCountdownElapsed;
            }

            return timer;
        }

        /// <summary>
        /// Stops and disposes a detached countdown timer.
        /// </summary>
        /// <param name="timer">The timer to dispose, or <c>null</c>.</param>
        private static void StopAndDisposeTimer(System.Timers.Timer? timer)
        {
            if (timer == null)
            {
                return;
            }

            timer.Stop();
            timer.Dispose();
        }

        #endregion

        #region Lifetime

        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            System.Timers.Timer? timer = null;

            // The lock and the timer are touched only when disposing explicitly. In that case
            // timer stays null, and StopAndDisposeTimer does nothing.
            if (disposing)
            {
                lock (_syncRoot)
                {
                    // Setting this makes later ShowAsync calls throw, and makes any tick still in
                    // flight return without rendering.
                    _disposed = true;
                    _decisionCallback = null;
                    timer = DetachTimerLocked();
                }
            }

            StopAndDisposeTimer(timer);

            await base.DisposeAsyncCore(disposing);
        }

        #endregion
    }
}
