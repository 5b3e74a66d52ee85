namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>Explicit prepared view state operating model.</summary>
public enum ViewDialogPreparedKind
{
    /// <summary>
    /// Numbering differs from ViewDialogKind, so map between them by name.
    /// </summary>
    Unknown = 0,
    Grid = 1,
    Tree = 2
}
