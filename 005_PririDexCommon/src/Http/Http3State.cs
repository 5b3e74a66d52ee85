/*
 * Holds one process-wide HTTP/3 mode behind a lock and lets callers wait for a probe to settle it.
 * Unknown and Probing count as resolving. Leaving them completes the current completion source,
 * which releases waiters, and re-entering them from a settled mode creates a fresh source.
 * StatusChanged fires only when the mode actually changes. NotifyHostChanged resets the mode to
 * Unknown and raises ReprobeRequested.
 */
using System;
using System.Threading.Tasks;

namespace PririDex.Common.Http;

/// <summary>Process-wide HTTP/3 availability. One probe serves every host.</summary>
public static class Http3State
{
    private static readonly object SyncRoot = new();
    private static volatile Http3Mode _mode = Http3Mode.Unknown;
    private static TaskCompletionSource _resolutionSource = CreateResolutionSource();

    public static Http3Mode Mode
    {
        get => _mode;
        set => SetMode(value);
    }

    public static bool IsEnabled => Mode == Http3Mode.Enabled;

    public static string DisplayText => Mode switch
    {
        Http3Mode.Enabled => "aktiv",
        Http3Mode.Probing => "wird geprüft...",
        Http3Mode.Disabled or Http3Mode.ForcedOff => "deaktiviert (HTTP/2)",
        _ => string.Empty,
    };

    public static event EventHandler? StatusChanged;

    /// <summary>Raised when the host set changed and HTTP/3 has to be probed again.</summary>
    public static event EventHandler? ReprobeRequested;

    /// <summary>
    /// Waits at most until the current startup probe report, bounded by the caller.
    /// </summary>
    public static async Task WaitForResolutionAsync(TimeSpan maxWait)
    {
        // The unlocked read skips the lock once settled; the recheck under the lock avoids taking
        // a source that was just completed.
        if (maxWait <= TimeSpan.Zero || !IsResolving(Mode))
            return;

        Task resolution;
        lock (SyncRoot)
        {
            if (!IsResolving(_mode))
                return;
            resolution = _resolutionSource.Task;
        }

        // Returns when the probe resolves or when maxWait elapses, whichever comes first; a
        // timeout does not throw.
        await Task.WhenAny(resolution, Task.Delay(maxWait)).ConfigureAwait(false);
    }

    /// <summary>Restarts probing after any group/PMC/host change without startup.</summary>
    public static void NotifyHostChanged()
    {
        if (Mode == Http3Mode.ForcedOff)
            return;
        // Renewing creates a new source even if the mode was already Unknown, so later waiters
        // wait for the new probe.
        SetMode(Http3Mode.Unknown, renewResolutionSource: true);
        ReprobeRequested?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Called by the QUIC-only transport handler after a real request failure.</summary>
    public static void ReportTransportFailure()
        => SetMode(
            Http3Mode.Disabled,
            expectedMode: Http3Mode.Enabled);

    /// <summary>Test seam; production code changes only through Mode.</summary>
    public static void Reset()
    {
        lock (SyncRoot)
        {
            _mode = Http3Mode.Unknown;
            _resolutionSource = CreateResolutionSource();
            StatusChanged = null;
            ReprobeRequested = null;
        }
    }

    private static void SetMode(
        Http3Mode mode,
        bool renewResolutionSource = false,
        Http3Mode? expectedMode = null)
    {
        EventHandler? changed;
        lock (SyncRoot)
        {
            // With expectedMode set, the change applies only from that mode, so a failure reported
            // while probing or disabled is ignored.
            if (expectedMode is { } required && _mode != required)
                return;

            Http3Mode previous = _mode;
            if (previous == mode && !renewResolutionSource)
                return;

            _mode = mode;
            if (IsResolving(mode))
            {
                if (!IsResolving(previous) || renewResolutionSource)
                    _resolutionSource = CreateResolutionSource();
            }
            else
            {
                _resolutionSource.TrySetResult();
            }

            // Handlers are captured under the lock and invoked after releasing it, so a handler
            // can read or set Mode without blocking.
            changed = previous != mode ? StatusChanged : null;
        }

        changed?.Invoke(null, EventArgs.Empty);
    }

    private static TaskCompletionSource CreateResolutionSource()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static bool IsResolving(Http3Mode mode)
        => mode == Http3Mode.Unknown || mode == Http3Mode.Probing;
}
