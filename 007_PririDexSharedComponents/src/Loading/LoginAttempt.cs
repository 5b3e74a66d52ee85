/*
 * Traces one login as a Sentry transaction. The constructor starts it and tags path and platform.
 * Phase opens nested child spans and adds their elapsed times up per name. Complete runs at most
 * once: it tags the outcome, sets duration, payload-size and class-count measurements, writes the
 * completed log to Sentry and log4net, and finishes the transaction with a status mapped from the
 * outcome. A foreground attempt also puts its transaction and active phase span on the Sentry
 * scope, so logs emitted meanwhile join its trace; a background refresh never touches the scope.
 */
using System.Diagnostics;
using PririDex.Common.Logging;
using Sentry;

namespace PririDex.SharedComponents.Loading;

/// <summary>
/// One in-flight login attempt, traced as a transaction whose phases are child spans. On
/// completion it tags the outcome, sets the measurements and emits one completed log line.
/// </summary>
public sealed class LoginAttempt
{
    /// <summary>
    /// Path after filtering through LoginTelemetry.Paths; null for any other value, which sets no
    /// login.path tag and logs "unknown".
    /// </summary>
    private readonly string? _path;
    private readonly bool _background;
    /// <summary>
    /// Null for Disabled and when StartTransaction threw; every use goes through a null check or ?.
    /// so the attempt then only keeps local state.
    /// </summary>
    private readonly ITransactionTracer? _transaction;
    /// <summary>
    /// Taken at construction, so login.duration_ms spans from Begin (or BeginBackgroundRefresh) to
    /// Complete.
    /// </summary>
    private readonly long _startTimestamp = Stopwatch.GetTimestamp();
    private readonly object _sync = new();
    /// <summary>
    /// Milliseconds summed per phase name under _sync; a phase opened twice adds both, e.g. two 120
    /// ms authenticate spans log authenticate_ms=240.
    /// </summary>
    private readonly Dictionary<string, double> _phaseMs = new();
    /// <summary>
    /// Innermost open phase span; a new phase nests under it, and EndPhase restores the one before
    /// it.
    /// </summary>
    private ISpan? _active;
    private long _generation = -1; // -1 until one is bound
    /// <summary>
    /// 0 while open, 1 once Complete has claimed the attempt; the exchange on it makes the
    /// completion body run once.
    /// </summary>
    private int _completed;
    /// <summary>
    /// -1 means no size was read, and Complete then sets no payload measurement.
    /// </summary>
    private long _payloadBytes = -1;
    /// <summary>
    /// -1 means no count was given, and Complete then skips login.class_count.
    /// </summary>
    private int _classCount = -1;
    private string? _clientCache;
    /// <summary>
    /// Scope of the start-view phase, disposed by Complete so its duration is in the completed log.
    /// </summary>
    private IDisposable? _startViewPhase;

    /// <summary>Swallows everything on the click path, including an SDK that failed to start.</summary>
    internal static readonly LoginAttempt Disabled = new();

    /// <summary>
    /// Disabled starts already completed and without a transaction, so Phase returns the no-op
    /// scope and Complete returns at once.
    /// </summary>
    private LoginAttempt()
    {
        _completed = 1;
    }

    /// <summary>
    /// backgroundOf is the trace id of the attempt that started a background refresh; it is null
    /// for a user-started login.
    /// </summary>
    internal LoginAttempt(string path, bool background, string? backgroundOf)
    {
        _path = LoginTelemetry.Allow(path, LoginTelemetry.Paths);
        _background = background;
        try
        {
            // Background refreshes get their own transaction name and operation, so they form
            // separate transactions instead of child spans of the login.
            _transaction = SentrySdk.StartTransaction(
                background ? "login.background_refresh" : "login",
                background ? "app.login.background_refresh" : "app.login");
            // Tag skips null and empty values, so an unknown path or a null backgroundOf adds no
            // tag.
            Tag("login.path", _path);
            Tag("seltavan.platform", LoginTelemetry.Platform);
            Tag("login.background_of", backgroundOf);
            if (!background)
            {
                // Logs emitted by the startup sequence carry this trace. Background work never
                // takes over the trace of a later login.
                SentrySdk.ConfigureScope(scope => scope.Transaction = _transaction);
            }
        }
        catch
        {
            // The transaction stays null; every method checks it.
        }
    }

    /// <summary>The token-login generation this attempt belongs to; -1 until one is bound.</summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>
    /// Volatile read, so a completion on another thread is seen by Phase and by
    /// LoginTelemetry.Current.
    /// </summary>
    public bool IsCompleted => Volatile.Read(ref _completed) != 0;

    /// <summary>
    /// Binds the token-login generation this attempt belongs to.
    /// </summary>
    public void BindGeneration(long generation) => Interlocked.Exchange(ref _generation, generation);

    /// <summary>
    /// Opens a unit of work as a child of the active phase, or of the transaction when no phase
    /// is active.
    /// </summary>
    public IDisposable Phase(string name)
    {
        try
        {
            // A null transaction, a completed attempt or a name outside PhaseNames all get the
            // shared no-op scope, so a caller can always dispose the result.
            if (_transaction is null || IsCompleted || !LoginTelemetry.PhaseNames.Contains(name))
            {
                return NoPhase.Instance;
            }
            ISpan span;
            ISpan? previous;
            // Reading the parent and storing the new span under one lock makes two concurrent
            // Phase calls nest one under the other, so neither is lost as the active span.
            lock (_sync)
            {
                previous = _active;
                span = (previous ?? (ISpan)_transaction).StartChild(name);
                _active = span;
            }
            // Runs outside the lock; for a foreground attempt the new span becomes the scope span.
            Activate(span);
            // The scope keeps the previous span so EndPhase can make it active again.
            return new PhaseScope(this, name, span, previous);
        }
        catch
        {
            return NoPhase.Instance;
        }
    }

    /// <summary>
    /// A state outside CacheStates becomes null: no client_cache tag, and "unknown" in the log
    /// line.
    /// </summary>
    public void SetClientCache(string state) => _clientCache = LoginTelemetry.Allow(state, LoginTelemetry.CacheStates);

    /// <summary>
    /// Records the on-disk size of the startup payload; stays -1 when the file does not exist.
    /// </summary>
    public void SetPayloadFile(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path))
            {
                // Length is the file size in bytes.
                Interlocked.Exchange(ref _payloadBytes, new FileInfo(path).Length);
            }
        }
        catch
        {
            // a failed size read is not recorded
        }
    }

    public void SetClassCount(int count) => Interlocked.Exchange(ref _classCount, count);

    /// <summary>
    /// A separate transaction for the background refresh of the session, tagged with
    /// <c>login.background_of</c> set to this attempt's trace id.
    /// </summary>
    public LoginAttempt BeginBackgroundRefresh()
    {
        try
        {
            // The refresh has its own transaction and start time; with no transaction here,
            // backgroundOf is null and the refresh gets no login.background_of tag.
            var background = new LoginAttempt(
                _path, background: true, backgroundOf: _transaction?.TraceId.ToString());
            return background;
        }
        catch
        {
            return Disabled;
        }
    }

    public void Complete(string outcome, string? startView = null)
    {
        try
        {
            // The first caller wins; any later Complete, such as a supersede after the start view
            // already completed it, returns here.
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                return;
            }
            // An outcome outside the set becomes failed, e.g. "timeout" → failed → InternalError
            // status.
            outcome = LoginTelemetry.Allow(outcome, LoginTelemetry.Outcomes) ?? LoginTelemetry.OutcomeFailed;
            startView = LoginTelemetry.Allow(startView, LoginTelemetry.StartViews);

            // Ending the start-view phase here adds its time to _phaseMs before the log reads it;
            // the exchange disposes it only once.
            Interlocked.Exchange(ref _startViewPhase, null)?.Dispose();
            var totalMs = Stopwatch.GetElapsedTime(_startTimestamp).TotalMilliseconds;

            Tag("login.outcome", outcome);
            // The start view is tagged only on foreground logins; background refreshes have none.
            if (!_background)
            {
                Tag("login.start_view", startView);
            }
            Tag("login.client_cache", _clientCache);

            _transaction?.SetMeasurement("login.duration_ms", totalMs, MeasurementUnit.Duration.Millisecond);
            if (Interlocked.Read(ref _payloadBytes) >= 0)
            {
                _transaction?.SetMeasurement(
                    "login.startup_payload_bytes",
                    Interlocked.Read(ref _payloadBytes),
                    MeasurementUnit.Information.Byte);
            }
            if (_classCount >= 0)
            {
                _transaction?.SetMeasurement("login.class_count", _classCount);
            }

            if (!_background)
            {
                // the completed log is emitted with the transaction as the active span
                ISpan? previous = null;
                // The transaction becomes the scope span while the log is written, so the log
                // joins its trace; the span that was there is kept.
                SentrySdk.ConfigureScope(scope =>
                {
                    previous = scope.Span;
                    if (_transaction is not null)
                    {
                        scope.Span = _transaction;
                    }
                });
                EmitCompletedLog(outcome, startView, totalMs);
                // If the saved span was this attempt's active phase or transaction, the scope is
                // cleared instead, so a finished login's spans do not stay on it; any other span
                // is put back.
                SentrySdk.ConfigureScope(scope =>
                    scope.Span = ReferenceEquals(previous, _active) || ReferenceEquals(previous, _transaction)
                        ? null : previous);
            }

            // Finishing comes last, after the tags and measurements are set on the transaction.
            _transaction?.Finish(MapStatus(outcome));
        }
        catch
        {
            // telemetry never takes down the login
        }
    }

    internal void BeginStartViewPhase() =>
        _startViewPhase = Phase(LoginTelemetry.PhaseStartView);

    private void Tag(string key, string? value)
    {
        try
        {
            if (value is not null and not "")
            {
                _transaction?.SetTag(key, value);
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Skipped for background refreshes, which never replace the scope span of the visible login.
    /// </summary>
    private void Activate(ISpan? span)
    {
        // background refreshes never touch the scope of the visible login
        if (!_background)
        {
            SentrySdk.ConfigureScope(scope => scope.Span = span);
        }
    }

    /// <summary>
    /// Ends a phase. Its time is always added, but _active moves back only when this phase is the
    /// innermost; if a later phase is still open, that one stays active.
    /// </summary>
    private void EndPhase(PhaseScope scope)
    {
        bool wasActive;
        lock (_sync)
        {
            _phaseMs[scope.Name] = _phaseMs.GetValueOrDefault(scope.Name) + scope.ElapsedMilliseconds;
            wasActive = ReferenceEquals(_active, scope.Span);
            if (wasActive)
            {
                _active = scope.Previous;
            }
        }
        if (wasActive)
        {
            Activate(scope.Previous);
        }
        // Phase spans always finish Ok; the outcome is recorded on the transaction status instead.
        scope.Span.Finish(SpanStatus.Ok);
    }

    /// <summary>
    /// failed and start_view_failed both fall to InternalError, and superseded maps to Cancelled
    /// like cancelled.
    /// </summary>
    private static SpanStatus MapStatus(string outcome) => outcome switch
    {
        LoginTelemetry.OutcomeOk => SpanStatus.Ok,
        LoginTelemetry.OutcomeWrongCredentials => SpanStatus.Unauthenticated,
        LoginTelemetry.OutcomeLicenseRefused => SpanStatus.PermissionDenied,
        LoginTelemetry.OutcomeCancelled or LoginTelemetry.OutcomeSuperseded => SpanStatus.Cancelled,
        _ => SpanStatus.InternalError,
    };

    private void EmitCompletedLog(string outcome, string? startView, double totalMs)
    {
        // Durations are copied under the lock, and the log is written outside it.
        var durations = new List<(string Key, double Value)>();
        lock (_sync)
        {
            // Only the five LoggedPhases get a duration key; signalr_connect and the startup_data
            // sub-phases appear only as spans.
            foreach (var (phase, spanDataName) in LoginTelemetry.LoggedPhases)
            {
                if (_phaseMs.TryGetValue(phase, out var duration))
                {
                    // Rounded to whole milliseconds, e.g. 240.6 → 241.
                    durations.Add((spanDataName, Math.Round(duration)));
                }
            }
        }
        // total_ms is always present and comes last.
        durations.Add(("total_ms", Math.Round(totalMs)));

        try
        {
            SentrySdk.Logger.LogInfo(
                log =>
                {
                    log.SetAttribute("login.path", _path ?? string.Empty);
                    log.SetAttribute("login.outcome", outcome);
                    if (startView is not null)
                    {
                        log.SetAttribute("login.start_view", startView);
                    }
                    log.SetAttribute("login.client_cache", _clientCache ?? string.Empty);
                    log.SetAttribute("seltavan.platform", LoginTelemetry.Platform);
                    foreach (var (key, value) in durations)
                    {
                        log.SetAttribute(key, value);
                    }
                },
                LoginTelemetry.CompletedMessage);
        }
        catch
        {
            // ignored
        }

        // Plain-text line of space-separated key=value pairs, e.g. "login.completed path=token
        // outcome=ok start_view=configured client_cache=warm platform=windows authenticate_ms=241
        // total_ms=1830", using invariant whole-number formatting.
        var line = string.Join(' ', new[]
        {
            LoginTelemetry.CompletedMessage,
            "path=" + (_path ?? "unknown"),
            "outcome=" + outcome,
            "start_view=" + (startView ?? "unknown"),
            "client_cache=" + (_clientCache ?? "unknown"),
            "platform=" + LoginTelemetry.Platform,
        }.Concat(durations.Select(d => d.Key + "=" + d.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture))));
        // Written even when the Sentry log call threw.
        Log4NetLogger.Info(typeof(LoginTelemetry), line);
    }

    /// <summary>
    /// Disposable handle for one phase; it records when the phase started, so its elapsed time can
    /// be read when it ends.
    /// </summary>
    private sealed class PhaseScope : IDisposable
    {
        private readonly LoginAttempt _owner;
        private readonly long _start = Stopwatch.GetTimestamp();
        private int _disposed;

        public PhaseScope(LoginAttempt owner, string name, ISpan span, ISpan? previous)
        {
            _owner = owner;
            Name = name;
            Span = span;
            Previous = previous;
        }

        public string Name { get; }
        public ISpan Span { get; }
        public ISpan? Previous { get; }
        public double ElapsedMilliseconds => Stopwatch.GetElapsedTime(_start).TotalMilliseconds;

        public void Dispose()
        {
            try
            {
                // A second Dispose is ignored, so a phase's time is added once.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    _owner.EndPhase(this);
                }
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Shared do-nothing scope for phases that are not traced.
    /// </summary>
    private sealed class NoPhase : IDisposable
    {
        public static readonly NoPhase Instance = new();
        public void Dispose()
        {
            // intentionally empty
        }
    }
}
