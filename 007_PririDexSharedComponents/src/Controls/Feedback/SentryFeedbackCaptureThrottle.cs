namespace PririDex.SharedComponents.Controls.Feedback;

/// <summary>
/// Limits silent Sentry feedback creation for repeated unhandled exceptions inside one UI session.
/// </summary>
public sealed class SentryFeedbackCaptureThrottle
{
    private const int MaximumCapturesPerSession = 10;
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _timeProvider;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Key is exception type plus message, compared ordinally; the same type with a different
    /// message counts as a separate entry.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastCaptureByException = new(StringComparer.Ordinal);

    private int _capturedCount;

    /// <summary>
    /// Creates a session-scoped feedback capture throttle.
    /// </summary>
    public SentryFeedbackCaptureThrottle(TimeProvider? timeProvider = null) =>
        _timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Checks whether the exception still has capture budget and was not reported within the duplicate window.
    /// </summary>
    public bool ShouldCapture(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // A null FullName concatenates as empty, giving a key starting with ":".
        string key = exception.GetType().FullName + ":" + exception.Message;
        DateTimeOffset now = _timeProvider.GetUtcNow();
        lock (_syncRoot)
        {
            // The cap counts accepted captures only, so at most 10 feedback entries per instance
            // regardless of how many keys appear.
            if (_capturedCount >= MaximumCapturesPerSession)
                return false;

            // A repeat within 5 minutes of its last accepted capture is dropped; e.g. captured at
            // 10:00, repeats until 10:04:59 are rejected and 10:05 is accepted.
            if (_lastCaptureByException.TryGetValue(key, out DateTimeOffset lastCapture) && now - lastCapture < DuplicateWindow)
                return false;

            _lastCaptureByException[key] = now;
            _capturedCount++;
            return true;
        }
    }
}
