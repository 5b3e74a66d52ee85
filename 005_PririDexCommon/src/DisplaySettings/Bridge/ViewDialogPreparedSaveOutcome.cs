namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>
/// Save outcome of a prepared view state. <see cref="Unknown"/> is for an unexpected transport state.
/// </summary>
public enum ViewDialogPreparedSaveOutcome
{
    /// <summary>
    /// Values 1 to 5 match ViewDialogSaveOutcome by name and shift its numbers by one.
    /// </summary>
    Unknown = 0,
    Unsupported = 1,
    FailedBeforeCommit = 2,
    ValidationFailed = 3,
    Conflict = 4,
    Committed = 5,

    // Names other callers use.
    Unspecified = Unknown,
    StateConflict = Conflict,
    Forbidden = 6,
    InfrastructureFailed = 7,
    RefreshFailed = 8,
    BridgeOutcomeUnknown = 9,
}
