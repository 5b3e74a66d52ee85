/*
 * Holds the single process-wide login attempt and the start-view state machine that ends it. Begin
 * installs a new attempt and completes the one it replaces as superseded; Resume and ForGeneration
 * match token logins to the attempt by generation. ArmStartView records the expected view and arms
 * a timeout. The first report or timeout that passes the checks in ResolveStartView moves the
 * state off pending and completes the attempt, with start_view configured or none. Replacing the
 * attempt resets the state to pending, clears the expected view and moves the timer epoch. The
 * closed value sets and Allow keep tags and log values to these constants.
 */
using PririDex.Common.Logging;
using Sentry;

namespace PririDex.SharedComponents.Loading;

/// <summary>
/// Process-global handle to the one open login attempt: <c>Begin</c> opens it and completes the
/// one still open as <c>superseded</c>, and the start-view report completes it.
/// </summary>
public static class LoginTelemetry
{
    // Closed value sets for tags and the log line.
    public const string PathPassword = "password";
    public const string PathToken = "token";
    public const string PathQr = "qr";
    public const string PathPasswordReset = "password_reset";

    /// <summary>
    /// Outcomes; any value outside Outcomes is completed as failed, and LoginAttempt.MapStatus
    /// turns each into a span status.
    /// </summary>
    public const string OutcomeOk = "ok";
    public const string OutcomeWrongCredentials = "wrong_credentials";
    public const string OutcomeLicenseRefused = "license_refused";
    public const string OutcomeFailed = "failed";
    public const string OutcomeStartViewFailed = "start_view_failed";
    public const string OutcomeCancelled = "cancelled";
    public const string OutcomeSuperseded = "superseded";

    /// <summary>
    /// Client cache states accepted by SetClientCache.
    /// </summary>
    public const string CacheCold = "cold";
    public const string CacheWarm = "warm";
    public const string CachePartial = "partial";
    /// <summary>
    /// Start-view tag values: configured when a view was armed before resolution, none otherwise.
    /// </summary>
    public const string StartViewConfigured = "configured";
    public const string StartViewNone = "none";

    /// <summary>
    /// Values of StartViewState; only pending can change, and ReplaceCurrent sets it back to
    /// pending.
    /// </summary>
    public const string StartViewStatePending = "pending";
    public const string StartViewStateReady = "ready";
    public const string StartViewStateFailed = "failed";
    public const string StartViewStateNone = "none";

    /// <summary>
    /// Only these names open spans; Phase returns a no-op scope for any other.
    /// </summary>
    public const string PhaseAuthenticate = "login.authenticate";
    public const string PhaseSignalRConnect = "login.signalr_connect";
    public const string PhaseStartupData = "login.startup_data";
    public const string PhaseStartupDataDownload = "login.startup_data.download";
    public const string PhaseStartupDataUnpack = "login.startup_data.unpack";
    public const string PhaseStartupDataStore = "login.startup_data.store";
    public const string PhaseClassRights = "login.class_rights";
    public const string PhaseMenu = "login.menu";
    public const string PhaseStartView = "login.start_view";

    /// <summary>
    /// Message of the Sentry log and first token of the log4net line.
    /// </summary>
    internal const string CompletedMessage = "login.completed";

    /// <summary>Phase name to its duration key in the completed log.</summary>
    internal static readonly (string Phase, string Key)[] LoggedPhases =
    [
        (PhaseAuthenticate, "authenticate_ms"),
        (PhaseStartupData, "startup_data_ms"),
        (PhaseClassRights, "class_rights_ms"),
        (PhaseMenu, "menu_ms"),
        (PhaseStartView, "start_view_ms"),
    ];

    /// <summary>
    /// Allowed sets read by Allow; a value outside them becomes null.
    /// </summary>
    internal static readonly HashSet<string> Paths =
        [PathPassword, PathToken, PathQr, PathPasswordReset];
    internal static readonly HashSet<string> Outcomes =
    [
        OutcomeOk,
        OutcomeWrongCredentials,
        OutcomeLicenseRefused,
        OutcomeFailed,
        OutcomeStartViewFailed,
        OutcomeCancelled,
        OutcomeSuperseded,
    ];
    internal static readonly HashSet<string> CacheStates = [CacheCold, CacheWarm, CachePartial];
    internal static readonly HashSet<string> StartViews = [StartViewConfigured, StartViewNone];
    internal static readonly HashSet<string> PhaseNames = [PhaseAuthenticate, PhaseSignalRConnect,
        PhaseStartupData, PhaseStartupDataDownload, PhaseStartupDataUnpack, PhaseStartupDataStore,
        PhaseClassRights, PhaseMenu, PhaseStartView];

    /// <summary>
    /// Computed once; the checks run in order and the first match wins.
    /// </summary>
    internal static readonly string Platform =
        OperatingSystem.IsAndroid() ? "android"
            : OperatingSystem.IsIOS() ? "ios"
            : OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "macos"
            : "other";

    /// <summary>
    /// Replaced only by ReplaceCurrent under StartViewSync; read through Volatile.Read elsewhere.
    /// </summary>
    private static LoginAttempt? _current;
    private static readonly object StartViewSync = new();
    private static string _startViewState = StartViewStatePending;
    private static string? _expectedStartView;
    /// <summary>
    /// One-shot timer: it fires once after StartViewTimeout and has no period.
    /// </summary>
    private static System.Threading.Timer? _startViewTimer;
    /// <summary>
    /// Bumped on each arm and each stop, so a timer callback carrying an older epoch finds a
    /// mismatch and does nothing.
    /// </summary>
    private static long _startViewEpoch;

    /// <summary>
    /// Called after the new state is stored and before the attempt is completed.
    /// </summary>
    internal static System.Action? BeforeStartViewCompletion { get; set; }
    internal static TimeSpan StartViewTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public static string StartViewState
    {
        get { lock (StartViewSync) { return _startViewState; } }
    }

    /// <summary>
    /// Raised outside the lock after a replace or a resolution; handler exceptions are swallowed.
    /// </summary>
    public static event Action? StartViewStateChanged;

    /// <summary>Open and not yet completed, or null.</summary>
    public static LoginAttempt? Current
    {
        get
        {
            // A completed attempt reads as null, so Resume then begins a new one instead of
            // reusing a finished login.
            var attempt = Volatile.Read(ref _current);
            return attempt is null || attempt.IsCompleted ? null : attempt;
        }
    }

    /// <summary>
    /// First user action: opens the attempt and completes the one still running as superseded.
    /// Returns <see cref="LoginAttempt.Disabled"/> if tracing fails.
    /// </summary>
    public static LoginAttempt Begin(string path)
    {
        try
        {
            var attempt = new LoginAttempt(path, background: false, backgroundOf: null);
            // The old attempt is swapped out first and completed after the lock is released;
            // superseded gives it a Cancelled status.
            ReplaceCurrent(attempt)?.Complete(OutcomeSuperseded);
            return attempt;
        }
        catch
        {
            return LoginAttempt.Disabled;
        }
    }

    /// <summary>The open attempt when it is unbound or bound to this generation; otherwise a new
    /// <see cref="LoginTelemetry.PathToken"/> attempt bound to it. Telemetry never takes the login down.</summary>
    public static LoginAttempt Resume(long generation)
    {
        try
        {
            var attempt = Current;
            // An unbound attempt adopts the generation. One bound to another generation is
            // replaced, e.g. attempt on 3 and Resume(4) → new token attempt on 4, and the old one
            // is superseded.
            if (attempt is not null && (attempt.Generation == -1 || attempt.Generation == generation))
            {
                attempt.BindGeneration(generation);
                return attempt;
            }
            attempt = Begin(PathToken);
            attempt.BindGeneration(generation);
            return attempt;
        }
        catch
        {
            return LoginAttempt.Disabled;
        }
    }

    /// <summary>The attempt bound to a LoginToken generation, or null if not ours.</summary>
    public static LoginAttempt? ForGeneration(long generation)
    {
        var attempt = Current;
        // Null when no attempt is open or its generation differs; an unbound attempt (-1) matches
        // only -1.
        return attempt?.Generation == generation ? attempt : null;
    }

    /// <summary>
    /// An empty first error counts as wrong credentials.
    /// </summary>
    public static string ClassifyFailure(string? firstError, string supersededMessage, params string[] failedMessages)
    {
        // The order is: superseded first, then the failed list, then the prefix test. E.g. "
        // msg:NoSeat" → trimmed, case-insensitive → license_refused.
        var message = firstError ?? string.Empty;
        if (message == supersededMessage)
        {
            return OutcomeCancelled;
        }
        if (failedMessages.Contains(message))
        {
            return OutcomeFailed;
        }
        // Account codes arrive prefixed with "MSG:"; anything else is a credential outcome.
        return !message.TrimStart().StartsWith("MSG:", StringComparison.OrdinalIgnoreCase)
            ? OutcomeWrongCredentials : OutcomeLicenseRefused;
    }

    /// <summary>
    /// Completes the open attempt, if any, as cancelled.
    /// </summary>
    public static void Cancel() => Current?.Complete(OutcomeCancelled);

    /// <summary>Expects the named start view and starts the timeout that fails it.</summary>
    public static void ArmStartView(string viewName)
    {
        // Blank names are ignored, leaving any later no-start-view report free to resolve.
        try
        {
            if (string.IsNullOrWhiteSpace(viewName))
            {
                return;
            }
            LoginAttempt? attempt;
            lock (StartViewSync)
            {
                // Arms once per attempt: a second arm, or an arm after resolution, returns here.
                if (_startViewState != StartViewStatePending || _expectedStartView is not null)
                {
                    return;
                }
                // Trimmed, because ResolveStartView trims the reported name before comparing.
                _expectedStartView = viewName.Trim();
                _startViewTimer?.Dispose();
                // The timer carries the epoch it was armed with, so a later stop or rearm makes
                // its callback stale.
                var epoch = ++_startViewEpoch;
                _startViewTimer = new System.Threading.Timer(
                    _ => OnStartViewTimeout(epoch), null, StartViewTimeout,
                    System.Threading.Timeout.InfiniteTimeSpan);
                attempt = Volatile.Read(ref _current);
            }
            // Opened outside the lock; a Disabled, completed or missing attempt gets no phase.
            attempt?.BeginStartViewPhase();
        }
        catch
        {
            // telemetry never breaks login
        }
    }

    /// <summary>
    /// A timeout fails the start view without a name match, but only when its epoch is still
    /// current.
    /// </summary>
    internal static void OnStartViewTimeout(long epoch) =>
        ResolveStartView(StartViewStateFailed, null, false, epoch);

    internal static long StartViewEpoch
    {
        get
        {
            lock (StartViewSync)
            {
                return _startViewEpoch;
            }
        }
    }

    /// <summary>
    /// Ignored once a view is armed; that case waits for ready, failed or the timeout.
    /// </summary>
    public static void ReportNoStartView() =>
        ResolveStartView(StartViewStateNone, null, false);

    /// <summary>
    /// Resolves only when the name matches the armed view.
    /// </summary>
    public static void ReportStartViewReady(string viewName) =>
        ResolveStartView(StartViewStateReady, viewName, true);

    /// <summary>
    /// A null name fails without a match; a named failure must match the armed view.
    /// </summary>
    public static void ReportStartViewFailed(string viewName) =>
        ResolveStartView(StartViewStateFailed, viewName, viewName is not null);

    /// <summary>
    /// Reports not coming from the timer pass this and skip the epoch check.
    /// </summary>
    private const long NoEpoch = -1;

    private static LoginAttempt? ReplaceCurrent(LoginAttempt? next)
    {
        LoginAttempt? previous;
        lock (StartViewSync)
        {
            previous = Interlocked.Exchange(ref _current, next);
            _startViewState = StartViewStatePending;
            _expectedStartView = null;
            // Also bumps the epoch, so a callback already queued by the old timer does nothing.
            StopTimerLocked();
        }
        RaiseStartViewStateChanged();
        return previous;
    }

    private static void ResolveStartView(
        string newState, string? viewName, bool requireMatch, long timerEpoch = NoEpoch)
    {
        try
        {
            string configured;
            LoginAttempt? attempt;
            lock (StartViewSync)
            {
                // A timer from an earlier arm, or one stopped since, finds a newer epoch and
                // returns.
                if (timerEpoch != NoEpoch && timerEpoch != _startViewEpoch)
                {
                    return;
                }
                var expectedPresent = _expectedStartView is not null;
                // Only the first resolution after a replace takes effect.
                if (_startViewState != StartViewStatePending)
                {
                    return;
                }
                // E.g. armed "Dashboard" and reported "dashboard " → trimmed and compared
                // case-insensitively → match.
                if (requireMatch &&
                    (!expectedPresent ||
                     !string.Equals(viewName?.Trim(), _expectedStartView, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                // No start view loses to an armed one.
                if (newState == StartViewStateNone && expectedPresent)
                {
                    return;
                }
                _startViewState = newState;
                configured = expectedPresent ? StartViewConfigured : StartViewNone;
                StopTimerLocked();
                attempt = Volatile.Read(ref _current);
            }

            BeforeStartViewCompletion?.Invoke();
            // Runs outside the lock. If the attempt was already completed, e.g. cancelled, this
            // does nothing, but the state still changes and the event is raised.
            attempt?.Complete(newState == StartViewStateFailed ? OutcomeStartViewFailed : OutcomeOk, configured);
            RaiseStartViewStateChanged();
        }
        catch
        {
            // telemetry never breaks login or dispose
        }
    }

    /// <summary>
    /// Caller must hold StartViewSync.
    /// </summary>
    private static void StopTimerLocked()
    {
        _startViewTimer?.Dispose();
        _startViewTimer = null;
        _startViewEpoch++;
    }

    private static void RaiseStartViewStateChanged()
    {
        try
        {
            StartViewStateChanged?.Invoke();
        }
        catch
        {
            // a component event handler cannot break login completion or disposal
        }
    }

    /// <summary>Returns null for anything outside the allowed set, so free-form state never
    /// reaches a tag or the log line.</summary>
    internal static string? Allow(string? value, HashSet<string> allowed) =>
        value is not null && allowed.Contains(value) ? value : null;

    /// <summary>
    /// Clears the current attempt without completing it, and resets the start-view state and the
    /// hook.
    /// </summary>
    internal static void ResetForTests()
    {
        ReplaceCurrent(null);
        BeforeStartViewCompletion = null;
    }
}
