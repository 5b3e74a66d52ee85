namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Result of <see cref="TableDataColumnDrop.TryInsert"/>: the column was inserted, is already in use,
/// or belongs to another table than the one the table-data view shows.
/// </summary>
public enum TableDataDropOutcome
{
    Inserted,
    Duplicate,
    OtherTable
}
