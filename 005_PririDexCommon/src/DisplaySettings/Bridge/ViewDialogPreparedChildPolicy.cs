namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>Child-row seed policy of a prepared view state.</summary>
public enum ViewDialogPreparedChildPolicy
{
    /// <summary>
    /// Zero is the default, for an unset or unknown policy.
    /// </summary>
    Unknown = 0,
    UseExistingOrCopySelected = 1,
    ReplaceSelectedWithDefault = 2,

    // Names other callers use.
    Require = UseExistingOrCopySelected,
    Ignore = ReplaceSelectedWithDefault,
}
