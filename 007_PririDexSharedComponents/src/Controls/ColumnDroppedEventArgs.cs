/*
 * Carries what a column drop reports: target index, view and column names, class id and dropped
 * table data.
 */
namespace PririDex.SharedComponents.Controls;

public class ColumnDroppedEventArgs
{
    public int? ColumnIndex { get; set; } = default!;
    public string ViewName { get; set; } = default!;
    public string? ColumnName { get; set; } = default!;
    public int? ClassId { get; set; } = default!;
    public TableDataDropInfo? TableData { get; set; } = default!;
}
