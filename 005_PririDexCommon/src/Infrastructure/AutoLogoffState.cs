namespace PririDex.Common.Infrastructure;

/// <summary>
/// Disabled is zero, so the default state is the inactive one.
/// </summary>
public enum AutoLogoffState
{
    /// <summary>Setting is <c>-1</c>; the feature is completely disabled for this user.</summary>
    Disabled = 0,

    /// <summary>Feature is active and counting idle time toward the threshold.</summary>
    Armed = 1,

    /// <summary>Threshold reached; the warning window is open and counting down.</summary>
    Prompting = 2,

    /// <summary>User postponed the logoff; will prompt again after the snooze period.</summary>
    Snoozed = 3,

    /// <summary>Hard exit is in progress (countdown expired or user chose Exit).</summary>
    ExitRequested = 4
}
