namespace PririDex.Common.DisplaySettings;

[Flags]
public enum FilterGroupMode
{
    None        = 0,
    Filter      = 1,         // Tree- und generischer Filter
    Grouping    = 2,         // Grouping in Tree
    GridFilter  = 4,         // Filter im Grid
    /// <summary>
    /// Equals Filter | Grouping, so a check for Filter also matches it.
    /// </summary>
    FilerAndGrouping = 3,    // Filter und Grouping in der Baumansicht

    // Names other callers use.
    Group = Grouping,
}
