/*
 * Picks the first window at startup: an updater window when an update is needed, a relaunch has
 * not reached its target, or a failed install is detected; otherwise the main window. CreateWindow
 * calls ShowUpdaterWindow, which runs the startup update check, reads the update marker and
 * returns either an updater window or null; null falls through to CreateMainWindow. Either window
 * then gets a handoff signal, sent once through the _handoffSignaled flag. ShowUpdaterWindow may
 * set _cleanupTempCopyAfterHandoff, which SignalHandoff reads later. When a main window is
 * destroyed, ResultOnDestroying saves state, stops listeners and flushes logs.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Sentry;
using PririDex.Common.BaCop;
using PririDex.Common.Http;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Constants;
using PririDex.Common.Splash;
using PririDex.ClientMaui.Components;
using PririDex.ClientMaui.Components.SplashOverlay;
using PririDex.ClientMaui.Platforms.Windows;
using PririDex.SharedComponents.Logging;
using Version = PririDex.Common.Constants.Version;

namespace PririDex.ClientMaui
{
    public partial class App : Application
    {
        /// <summary>
        /// Hosts the main page's splash overlay and raises FirstContentReady, one of the handoff
        /// triggers; ResultOnDestroying releases its host for a closing window.
        /// </summary>
        private readonly MauiSplashOverlayService _splashOverlayService;
        private readonly ISplashTemplateService _splashTemplateService;
        /// <summary>
        /// Built once in the constructor and used only for the startup update check in
        /// ShowUpdaterWindow.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Win32 SetWindowPos flags; together they keep the current position and size and show the
        /// window without activating it.
        /// </summary>
        private const uint SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
        private static readonly nint HWND_TOPMOST = new(-1);

        /// <summary>
        /// Fallback trigger: the handoff is signalled this long after the window's first Activated
        /// event if no content-ready event has signalled it sooner.
        /// </summary>
        private static readonly TimeSpan HandoffActivatedFallbackDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Delay between a first-content-ready event and the handoff signal it triggers.
        /// </summary>
        private static readonly TimeSpan HandoffPaintSettleDelay = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Held as an int, not a bool, so Interlocked.Exchange can flip it from 0 to 1 and let
        /// exactly one trigger through.
        /// </summary>
        private int _handoffSignaled;
        /// <summary>
        /// Set only on an auto-update relaunch that has a handoff name, which moves temp-copy
        /// cleanup from startup to SignalHandoff.
        /// </summary>
        private bool _cleanupTempCopyAfterHandoff;

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Passes zero position and size; SWP_NOMOVE and SWP_NOSIZE make SetWindowPos ignore them,
        /// so only the z-order changes.
        /// </summary>
        private static void SetWindowAlwaysOnTop(nint hwnd)
        {
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Reads the non-public _hwnd field of the platform view by reflection. Returns nint.Zero
        /// when there is no handler, no such field, a zero handle, or any exception.
        /// </summary>
        private static nint GetWindowHandle(Window win)
        {
            try
            {
                var platformView = win.Handler?.PlatformView;
                if (platformView is null) return nint.Zero;
                var hwndField = platformView.GetType().GetField("_hwnd", BindingFlags.Instance | BindingFlags.NonPublic);
                if (hwndField?.GetValue(platformView) is nint hwnd && hwnd != nint.Zero)
                    return hwnd;
            }
            catch { }
            return nint.Zero;
        }

        /// <summary>
        /// Runs on both Created and Activated, so it repeats on every activation. It does nothing
        /// unless the sender is a Window with an AppWindow, and adds the close interceptor only for
        /// WindowsWindow.
        /// </summary>
        private void TryAttachWindowState(object? sender)
        {
            if (sender is not Window win) return;
            var aw = WindowStateManager.GetAppWindow(win);
            if (aw is null) return;
            WindowStateManager.Attach(aw);
            if (win is WindowsWindow mw)
            {
                MainWindowCloseInterceptor.Attach(aw, mw);
            }
        }

        /// <summary>
        /// Sets the static UpdateViewModel.Configuration before InitializeComponent. The HTTP stack
        /// is a Sentry handler around a SocketsHttpHandler that uses the configured certificate
        /// callback and a 10-second connect timeout. Requests ask for HTTP/2 but may fall back to a
        /// lower version.
        /// </summary>
        public App(MauiSplashOverlayService splashOverlayService, ISplashTemplateService splashTemplateService, IConfiguration configuration)
        {
            _splashOverlayService = splashOverlayService;
            _splashTemplateService = splashTemplateService;
            UpdateViewModel.Configuration = configuration;
            InitializeComponent();
            _http = new HttpClient(new SentryHttpMessageHandler(new SocketsHttpHandler
            {
                SslOptions = { RemoteCertificateValidationCallback = ServerCertificatePolicy.GetCallback(configuration) },
                EnableMultipleHttp2Connections = true,
                ConnectTimeout = TimeSpan.FromSeconds(10)
            }))
            {
                DefaultRequestVersion = HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };
        }

        /// <summary>
        /// Returns the updater window to show, or null to start the main window directly.
        /// Impersonation credentials from the command line are stored first so the update check can
        /// use them.
        /// </summary>
        public Window? ShowUpdaterWindow()
        {
            ICommandLineService commandLineService = new CommandLineService();

            ConfigurationHelper.ImpersonateUser = commandLineService.GetImpUser();
            ConfigurationHelper.ImpersonatePassword = commandLineService.GetImpPwd();

            var updateRequired = false;

            // The transaction is put on the scope so events raised during the check attach to it;
            // the finally block finishes it on every path.
            var updateTransaction = SentrySdk.StartTransaction("app-startup", "update-check");
            SentrySdk.ConfigureScope(scope => scope.Transaction = updateTransaction);

            try
            {
                var checkResult = StartupUpdateCheck.Run(
                    _http,
                    ConfigurationHelper.ApiAddress,
                    ConfigurationHelper.RequireConfiguration,
                    Version.Value,
                    StartupUpdateCheck.Budget);

                // The download URL and target version are stored statically for the UpdatePage
                // built further down.
                if (checkResult.Kind == StartupUpdateCheck.Outcome.Update)
                {
                    updateRequired = true;
                    UpdateViewModel.DownloadUrl = checkResult.Response!.VersionPath;
                    UpdateViewModel.TargetVersion = checkResult.Response.CurrentVersion;
                }
                else if (checkResult.Kind == StartupUpdateCheck.Outcome.Unavailable)
                {
                    // An unavailable check is not fatal: it is logged, left as a warning
                    // breadcrumb, and the transaction is marked Unavailable.
                    Log4NetLogger.Info(typeof(App), $"[AutoUpdate] Update check unavailable: {checkResult.Failure!.GetType().Name}: {checkResult.Failure.Message}");
                    SentrySdk.AddBreadcrumb(
                        $"Startup update check unavailable: {checkResult.Failure!.GetType().Name}",
                        category: "update-check",
                        level: BreadcrumbLevel.Warning);
                    updateTransaction.Status = SpanStatus.Unavailable;
                }
            }
            catch (Exception ex)
            {
                // Thrown check errors are reported but leave updateRequired false, so startup goes
                // on.
                Log4NetLogger.Debug(typeof(App), "[AutoUpdate] Update check failed", ex);
                SentrySdk.CaptureException(ex);
            }
            finally
            {
                updateTransaction.Finish();
            }

            // Normal run relaunched by the auto-updater: it checks whether the pending update
            // really took effect.
            if (commandLineService.IsUpdate() == false && commandLineService.ComesFromAutoUpdate() == true)
            {
                // Successfully relaunched from auto-update
                try
                {
                    var pendingUpdate = UpdateMarker.TryRead(UpdateViewModel.UpdateStateDirectory);
                    // A marker whose target is above the running version means the install failed;
                    // the marker is kept and the retry window is shown.
                    if (pendingUpdate is not null && !pendingUpdate.ReachedTarget(Version.Value))
                    {
                        Log4NetLogger.Info(typeof(App),
                            $"[AutoUpdate] Auto-update relaunch did not reach pending target {pendingUpdate.TargetVersion}; keeping recovery marker");
                        return TryGetFailedUpdateWindow();
                    }

                    // A marker that reached its target counts as a finished update, so
                    // Cleanup(true) runs.
                    if (pendingUpdate is not null)
                    {
                        Log4NetLogger.Info(typeof(App), $"[AutoUpdate] Update succeeded - running version {Version.Value}");
                        var vm = new UpdateViewModel();
                        vm.Cleanup(true);
                    }

                    // With a handoff name, cleanup waits for SignalHandoff, so the temp copy is
                    // removed only after the handoff is signalled.
                    if (string.IsNullOrEmpty(commandLineService.GetHandoffName()))
                        UpdateViewModel.CleanupTempCopyAsync();
                    else
                        _cleanupTempCopyAfterHandoff = true;
                }
                catch { /* Don't block launch */ }
                // Any relaunch that gets here starts the main window, even when the steps above
                // threw.
                return null;
            }
            else if (commandLineService.IsUpdate() == false)
            {
                // A normal launch first looks for an earlier failed update, then skips the updater
                // when no update is required or updates are disabled.
                var failedUpdateWindow = TryGetFailedUpdateWindow();
                if (failedUpdateWindow is not null)
                    return failedUpdateWindow;

                if (!updateRequired || commandLineService.DisableUpdate())
                    return null; // No update needed - skip splash
            }

            // Reached when launched in update mode, or when an update is required and not
            // disabled.
            return BuildUpdaterWindow(new UpdatePage(_splashTemplateService, commandLineService.IsUpdate()));
        }

        /// <summary>
        /// A base path from the command line overrides the consumed install base path file, but
        /// Consume runs either way. Window state attaches on Created and Activated; Destroying runs
        /// the close cleanup.
        /// </summary>
        internal Window CreateMainWindow(double? initialZoomPercent = null)
        {
            ICommandLineService commandLineService = new CommandLineService();
            var basePath = PririDex.ClientMaui.Components.InstallBasePathFile.Consume();
            PririDex.Common.Models.Identity.ConfigurationHelper.CommandBasePath = commandLineService.GetBasePath() ?? basePath;
            var mainPage = new MainPageWindows(_splashOverlayService, initialZoomPercent);
            var window = new WindowsWindow(mainPage);
            window.Title = WindowsWindow.OsTitle(ConfigurationHelper.AppName);
            window.Created += (s, _) => TryAttachWindowState(s);
            window.Activated += (s, _) => TryAttachWindowState(s);
            window.Destroying += ResultOnDestroying;
            new UiTestLaunchHooks(window);
            return window;
        }

        /// <summary>
        /// Runs unawaited from an event handler: waits the paint-settle delay, then signals with
        /// trigger "splash-content-ready".
        /// </summary>
        private async void SignalHandoffAfterPaint(string handoffName)
        {
            await Task.Delay(HandoffPaintSettleDelay);
            SignalHandoff(handoffName, trigger: "splash-content-ready");
        }

        /// <summary>
        /// Does nothing without a handoff name. Two triggers race, content-ready plus 1.5 s and
        /// first activation plus 3 s, and SignalHandoff's flag lets the first one win. For example,
        /// content ready 0.5 s after activation signals at 2.0 s, and the 3 s fallback is dropped.
        /// </summary>
        private void ArmHandoffSignal(Window window)
        {
            ICommandLineService commandLineService = new CommandLineService();
            var handoffName = commandLineService.GetHandoffName();
            if (string.IsNullOrEmpty(handoffName)) return;

            // An UpdatePage raises its own content-ready event; for the main window the event
            // comes from the splash overlay service.
            if (window.Page is UpdatePage updatePage)
                updatePage.FirstSplashContentReady += (_, _) => SignalHandoffAfterPaint(handoffName);
            else
                _splashOverlayService.FirstContentReady += (_, _) => SignalHandoffAfterPaint(handoffName);

            // One-shot: an early Deactivate/Activate flip must not start the clock early, and a
            // closed window never fires Activated again.
            EventHandler? onActivated = null;
            onActivated = async (_, _) =>
            {
                window.Activated -= onActivated;
                await Task.Delay(HandoffActivatedFallbackDelay);
                SignalHandoff(handoffName, trigger: "activated+3s");
            };
            // The handler is stored in a variable first so it can unsubscribe itself.
            window.Activated += onActivated;
        }

        private void SignalHandoff(string handoffName, string trigger)
        {
            // Exchange returns the previous value, so only the first caller sees 0; every later
            // trigger returns here.
            if (Interlocked.Exchange(ref _handoffSignaled, 1) == 1) return;

            // The result, whether the named event was found, is only logged alongside the trigger.
            var signaled = UpdateHandoffSignal.TrySignal(handoffName);
            Log4NetLogger.Info(typeof(App), $"[AutoUpdate] Handoff trigger={trigger} event-found={signaled}");

            if (_cleanupTempCopyAfterHandoff)
                UpdateViewModel.CleanupTempCopyAsync();
        }

        /// <summary>
        /// Setting minimum and maximum equal to the size fixes the window at 640x480. It is centred
        /// in device-independent units: pixel size divided by density, with a density of 0 or less
        /// treated as 1. For example, 2560x1440 at density 2 gives 1280x720, so X = 320 and Y =
        /// 120.
        /// </summary>
        private static Window BuildUpdaterWindow(UpdatePage updatePage)
        {
            var updaterWindow = new Window(updatePage)
            {
                Title = "CalmeLor Updater",
                Width = 640,
                Height = 480,
                MinimumWidth = 640,
                MaximumWidth = 640,
                MinimumHeight = 480,
                MaximumHeight = 480
            };
            var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
            var scaleFactor = displayInfo.Density <= 0 ? 1 : displayInfo.Density;
            var screenWidth = displayInfo.Width / scaleFactor;
            var screenHeight = displayInfo.Height / scaleFactor;

            updaterWindow.X = (screenWidth - updaterWindow.Width) / 2;
            updaterWindow.Y = (screenHeight - updaterWindow.Height) / 2;
            return updaterWindow;
        }

        /// <summary>
        /// No marker, or a marker that reached its target, means nothing failed: stale update state
        /// is cleaned with Cleanup(false) and null is returned. Otherwise it reports the failure
        /// and returns a retry updater window. Any exception yields null so startup continues.
        /// </summary>
        private Window? TryGetFailedUpdateWindow()
        {
            try
            {
                var marker = UpdateMarker.TryRead(UpdateViewModel.UpdateStateDirectory);
                if (marker is null)
                {
                    new UpdateViewModel().Cleanup(false);
                    return null;
                }

                if (marker.ReachedTarget(Version.Value))
                {
                    Log4NetLogger.Info(typeof(App), $"[AutoUpdate] Pending update to {marker.TargetVersion} completed - cleanup requested");
                    new UpdateViewModel().Cleanup(false);
                    return null;
                }

                var status = UpdateStatusRegistry.TryRead();
                // The installer step and error are passed on only when the status matches the
                // marker, so a status from another attempt never reaches the retry page.
                var statusMatchesMarker = marker.MatchesStatus(status?.AttemptId, status?.Version);
                var retryStep = statusMatchesMarker ? status?.Step : null;
                var retryError = statusMatchesMarker ? status?.Error : null;
                if (status is not null && !statusMatchesMarker)
                    Log4NetLogger.Info(typeof(App), $"[AutoUpdate] Ignored uncorrelated installer status: marker attempt '{marker.AttemptId}', " +
                        $"target '{marker.TargetVersion}', registry attempt '{status.AttemptId}', version '{status.Version}'");

                Log4NetLogger.Info(typeof(App), $"[AutoUpdate] Detected failed update: target {marker.TargetVersion}, " +
                    $"running {Version.Value}, attempts {marker.Attempts}, " +
                    $"installer step '{retryStep}', error '{retryError}'");

                // Sent at Error level. registry.correlation records whether a status was missing,
                // matched or uncorrelated; step and error are attached only when matched.
                SentrySdk.CaptureMessage("AutoUpdateFailed", scope =>
                {
                    scope.SetExtra("marker.targetVersion", marker.TargetVersion);
                    scope.SetExtra("marker.previousVersion", marker.PreviousVersion);
                    scope.SetExtra("marker.installerPath", marker.InstallerPath);
                    scope.SetExtra("marker.downloadUrl", marker.DownloadUrl);
                    scope.SetExtra("marker.startedUtc", marker.StartedUtc.ToString("o"));
                    scope.SetExtra("marker.attempts", marker.Attempts);
                    scope.SetExtra("marker.attemptId", marker.AttemptId);
                    scope.SetExtra("registry.correlation", status is null ? "missing" : statusMatchesMarker ? "matched" : "uncorrelated");
                    scope.SetExtra("registry.version", status?.Version);
                    scope.SetExtra("registry.attemptId", status?.AttemptId);
                    scope.SetExtra("registry.timestamp", status?.Timestamp);
                    if (statusMatchesMarker)
                    {
                        scope.SetExtra("registry.step", retryStep);
                        scope.SetExtra("registry.error", retryError);
                    }
                }, SentryLevel.Error);

                return BuildUpdaterWindow(new UpdatePage(_splashTemplateService, UpdateMode.RetryAfterFailure,
                    marker.TargetVersion, retryStep, retryError, marker.Attempts));
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(App), "[AutoUpdate] Failed-update detection failed - continuing normal startup", ex);
                SentrySdk.CaptureException(ex);
                return null;
            }
        }

        /// <summary>
        /// Any exception from ShowUpdaterWindow is treated like a null result, so the main window
        /// opens. The handoff is armed on whichever window is returned.
        /// </summary>
        protected override Window? CreateWindow(IActivationState? activationState)
        {
            Window? window;

            // A null return means no update is needed: start the app without showing
            // the updater window.
            try
            {
                window = ShowUpdaterWindow();
            }
            catch
            {
                window = null;
            }

            window ??= CreateMainWindow(GetInitialZoomPercent());

            ArmHandoffSignal(window);
            return window;
        }

        /// <summary>
        /// Takes the first /WEBVIEWZOOM= argument, matched case-insensitively, that parses as a
        /// finite invariant-culture number. The value is rounded, then clamped to 25..500. For
        /// example, "/webviewzoom=137.6" gives 138 and "=1000" gives 500, while "=abc" is skipped
        /// and later arguments are checked. Skip(1) skips the executable path.
        /// </summary>
        private static double? GetInitialZoomPercent()
        {
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
            {
                if (arg.StartsWith("/WEBVIEWZOOM=", StringComparison.OrdinalIgnoreCase) &&
                    double.TryParse(arg.AsSpan("/WEBVIEWZOOM=".Length), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var zoom) && double.IsFinite(zoom))
                {
                    return Math.Clamp(Math.Round(zoom), 25, 500);
                }
            }

            return null;
        }

        /// <summary>
        /// Close cleanup in order: release the splash host, detach the close interceptor, save
        /// window state, stop the deep-link listener, unregister the dev-process entry, write the
        /// task snapshot, and shut down logging.
        /// </summary>
        private void ResultOnDestroying(object? sender, EventArgs e)
        {
            if (sender is Window w)
                _splashOverlayService.ReleaseHostOf(w);
            if (sender is WindowsWindow mw)
                MainWindowCloseInterceptor.Detach(mw);

            try
            {
                WindowStateManager.SaveState();
            }
            catch
            {
                // Ignore save failures on close
            }

            MauiProgram.StopDeepLinkListener();

            DevProcessRegistry.Unregister(@"Software\calveMex Business Solutions\PririDex\DevProcesses");

            try
            {
                // Blocks until the snapshot is written. Shutdown sits in the same try after it, so
                // a snapshot exception skips the shutdown as well.
                BaCopTaskTableLogger.WriteSnapshotAsync(BacopHelper.Tasks).GetAwaiter().GetResult();

                Log4NetLogger.Shutdown();
            }
            catch
            {
                // Never block window close on snapshot failure.
            }
        }
    }
}
