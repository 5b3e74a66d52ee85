namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Where a view's planning scheduler currently lives: docked in its view, moving out into or back
/// from its own window, detached in that window, or going away with its owner.
/// </summary>
public enum PlanningDockState
{
    Docked,
    Detaching,
    Detached,
    Redocking,
    OwnerClosing,
    Disposed
}

/// <summary>Why a detached planning window is closed.</summary>
public enum PlanningWindowCloseReason
{
    UserDockOut,
    UserNativeClose,
    EligibilityChanged,
    TransitionRollback,
    ApplicationExit
}

/// <summary>
/// Outcome of a dock transition: done now, already in the target state, or not allowed from the
/// current state.
/// </summary>
public enum PlanningDockTransitionResult
{
    Completed,
    AlreadyCompleted,
    NotAllowed
}
