namespace PririDex.Common.Infrastructure;

/// <summary>User's choice when the auto-logoff prompt is shown.</summary>
public enum AutoLogoffDecision
{
    /// <summary>Log out to the login page.</summary>
    Exit = 0,

    /// <summary>Stay logged in for the configured snooze period.</summary>
    Snooze = 1
}
