namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Sort direction of the grid's row-order column as the export numbers rows (None: no row numbers).
/// </summary>
public enum GridSortDirection
{
    None,
    Ascending,
    Descending
}
