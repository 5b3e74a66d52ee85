/*
 * Holds column types and rows; Converter fills the rows with ExpandoObjects.
 */
namespace PririDex.Common.Objects.Seltavan;

public class ObjectData
{
    public List<ColumnType> Columns { get; set; } = new List<ColumnType>();
    public List<object> Data { get; set; } = new List<object>();
}
