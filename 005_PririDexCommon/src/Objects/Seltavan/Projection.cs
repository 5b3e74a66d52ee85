/*
 * Describes a named projection of a class's columns, optionally tied to a query and a separator.
 * The ids default to -1.
 */
namespace PririDex.Common.Objects.Seltavan;

public class Projection
{
    public int ProjectionId { get; set; } = -1;
    public int? QueryId { get; set; }
    public int ClassId { get; set; } = -1;
    public string? ProjectionName { get; set; }
    public List<ProjectionColumn> Columns { get; set; } = new List<ProjectionColumn>();
    public string? Separator { get; set; }
}
