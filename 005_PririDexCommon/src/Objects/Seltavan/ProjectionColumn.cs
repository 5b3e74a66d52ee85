/*
 * Names one projected column and its order, which is -1 until set.
 */
namespace PririDex.Common.Objects.Seltavan;

public class ProjectionColumn
{
    public string ColumnName { get; set; } = string.Empty;
    public int ColumnOrder { get; set; } = -1;
}
