namespace PririDex.Common.DisplaySettings;

/// <summary>
/// Distinguishes grid and tree view dialog payloads.
/// </summary>
public enum ViewDialogKind
{
    /// <summary>
    /// Tree and Grid are values 1 and 0 here, but 2 and 1 in ViewDialogPreparedKind.
    /// </summary>
    Grid,
    /// <summary>
    /// Only two kinds exist, with no unknown value.
    /// </summary>
    Tree,

    // Names other callers use.
    TreeView = Tree,
}

/// <summary>
/// Transport-neutral status returned for a grid/tree Save operation.
/// </summary>
public enum ViewDialogSaveOutcome
{
    /// <summary>The current dialog shape has no Save operation.</summary>
    Unsupported,

    /// <summary>A precondition failed before any server write was attempted.</summary>
    FailedBeforeCommit,

    /// <summary>The accepted draft failed field validation before committing.</summary>
    ValidationFailed,

    /// <summary>The selected destination was not saved because its label already exists.</summary>
    Conflict,

    /// <summary>The service reported a committed save.</summary>
    Committed,

    // Names other callers use.
    Saved = Committed,
    ViewDataCommitted = Committed,
    CommitFailed = FailedBeforeCommit,
    VersionConflict = Conflict,
    StaleState = Conflict,
    Regressed = 5,
    Failed = FailedBeforeCommit,
    RequestRejected = FailedBeforeCommit,
    InputRejected = ValidationFailed,
    OptimisticConflict = Conflict,
    Forbidden = 6,
    InfrastructureFailed = 7,
}
