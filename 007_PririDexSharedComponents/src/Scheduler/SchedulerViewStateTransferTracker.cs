namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Separates exact outbound echoes from genuine parent transfers. Repeated equal
/// parent replays are ignored before they can reload the scheduler, and a still
/// pending parent transfer suppresses scroll capture until the view exposes it.
/// </summary>
public sealed class SchedulerViewStateTransferTracker
{
    private SchedulerViewState? _lastReceived;
    private SchedulerViewState? _pending;

    public bool SuppressScrollCapture => _pending is not null;

    /// <summary>
    /// Returns true only when the incoming state is a genuine external change.
    /// </summary>
    public bool Receive(
        SchedulerViewState incoming,
        SchedulerViewState? lastPublished)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        // Checked before lastPublished, so a replay of the same parent value is dropped even if it
        // was never our own echo.
        if (incoming == _lastReceived)
        {
            return false;
        }

        // Recorded even when it echoes our own publish, so a later identical replay is also
        // ignored.
        _lastReceived = incoming;
        if (incoming == lastPublished)
        {
            return false;
        }

        _pending = incoming;
        return true;
    }

    public SchedulerViewState? CapturePending() => _pending;

    /// <summary>
    /// Clears only when the captured state is still the pending one by reference. A newer pending
    /// state stays in place.
    /// </summary>
    public void CompleteOrSupersede(SchedulerViewState? captured)
    {
        if (captured is not null && ReferenceEquals(_pending, captured))
        {
            _pending = null;
        }
    }
}
