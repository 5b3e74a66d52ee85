namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>
/// Discriminant for prepared tree mask entries: <c>1</c> field row, <c>2</c> literal substitution row.
/// </summary>
public enum ViewDialogPreparedTreeMaskEntryKind
{
    /// <summary>
    /// Zero is the default, for an unset discriminant.
    /// </summary>
    Unknown = 0,
    Field = 1,
    Literal = 2,

    // Names other callers use.
    Spacer = Literal,
}
