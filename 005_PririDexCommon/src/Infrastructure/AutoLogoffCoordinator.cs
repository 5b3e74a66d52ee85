/*
 * Thread-safe state machine for scheduled automatic logoff, driven by a caller that passes the
 * current time into every call. Arm works out the next due time from the configured times and
 * resets any snooze. A polling caller then calls Check, which moves Armed to Prompting once that
 * time is reached, and moves Snoozed to ExitRequested once the snooze deadline passes. While the
 * prompt is showing, the caller may snooze once through TryCancelToSnooze, or call RequestExit at
 * any point. Every field is read and written under one lock, so the properties always report a
 * consistent state.
 */
namespace PririDex.Common.Infrastructure;

public sealed class AutoLogoffCoordinator
{
    private readonly IReadOnlyList<TimeOnly> _times;
    private readonly TimeSpan _snooze;
    private readonly object _gate = new();
    private AutoLogoffState _state;
    private DateTime? _nextDue;
    private DateTime? _snoozeDeadline;
    private bool _snoozeUsed;
    
    public AutoLogoffCoordinator(IReadOnlyList<TimeOnly> times, TimeSpan decideTime, TimeSpan snooze)
    {
        ArgumentNullException.ThrowIfNull(times);
        if (times.Count < 1) throw new ArgumentException("At least one automatic-logoff time is required.", nameof(times));
        if (decideTime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(decideTime), "Decision time must be positive.");
        if (snooze <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(snooze), "Snooze time must be positive.");

        // Copied to an array so later changes to the caller's list do not alter the schedule.
        _times = times.ToArray();
        _snooze = snooze;
    }
    
    public AutoLogoffState State { get { lock (_gate) return _state; } }
    public DateTime? NextDue { get { lock (_gate) return _nextDue; } }
    public DateTime? SnoozeDeadline { get { lock (_gate) return _snoozeDeadline; } }
    public bool SnoozeUsed { get { lock (_gate) return _snoozeUsed; } }
    
    public void Arm(DateTime now)
    {
        lock (_gate)
        {
            _state = AutoLogoffState.Armed;
            _nextDue = AutoLogoffSchedule.GetNextOccurrence(now, _times);
            _snoozeDeadline = null;
            _snoozeUsed = false;
        }
    }
    
    public AutoLogoffCheckResult Check(DateTime now)
    {
        lock (_gate)
        {
            // Returning ShowPrompt also leaves Armed, so later checks return None until the user
            // reacts; only one prompt is raised per due time.
            if (_state == AutoLogoffState.Armed && _nextDue is { } due && now >= due)
            {
                _state = AutoLogoffState.Prompting;
                return AutoLogoffCheckResult.ShowPrompt;
            }
            if (_state == AutoLogoffState.Snoozed && _snoozeDeadline is { } deadline && now >= deadline)
            {
                _state = AutoLogoffState.ExitRequested;
                return AutoLogoffCheckResult.HardExit;
            }
            return AutoLogoffCheckResult.None;
        }
    }

    public bool TryCancelToSnooze(DateTime now)
    {
        lock (_gate)
        {
            // Only one snooze is allowed per arming, because only Arm clears _snoozeUsed. Example:
            // a 5-minute snooze requested at 17:00 sets a 17:05 deadline.
            if (_state != AutoLogoffState.Prompting || _snoozeUsed) return false;
            _snoozeDeadline = now.Add(_snooze);
            _snoozeUsed = true;
            _state = AutoLogoffState.Snoozed;
            
            return true;
        }
    }

    public void RequestExit()
    {
        lock (_gate) _state = AutoLogoffState.ExitRequested;
    }
}
