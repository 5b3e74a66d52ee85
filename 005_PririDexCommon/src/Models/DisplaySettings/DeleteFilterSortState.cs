namespace PririDex.Common.Models.DisplaySettings;

/// <summary>
/// Snapshot of the live filter and sort state.
/// </summary>
public class DeleteFilterSortState
{
    /// <summary>True when a filter is active.</summary>
    public bool IsFiltered { get; set; }

    /// <summary>True when a sort is applied.</summary>
    public bool IsSorted { get; set; }
}
