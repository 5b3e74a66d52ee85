/*
 * Holds one grid column's layout state: identifier, field, position, width, visibility and lock.
 */
namespace PririDex.SharedComponents.Grid;

public class SmGridColumnState
{
    public string Id { get; set; } = "";
    public string Field { get; set; } = "";
    public int Index { get; set; }
    public string? Width { get; set; }
    public bool? Visible { get; set; }
    public bool? Locked { get; set; }
}
