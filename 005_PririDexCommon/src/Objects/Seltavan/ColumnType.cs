/*
 * Pairs a column name with a .NET type, which TypeConverter writes to JSON as its full name.
 */
using System.Text.Json.Serialization;

namespace PririDex.Common.Objects.Seltavan;

public class ColumnType
{
    public string ColumnName { get; set; } = string.Empty;

    [JsonConverter(typeof(TypeConverter))]
    public Type Type { get; set; } = typeof(string);

    public ColumnType Clone()
    {
        return new ColumnType() { ColumnName = ColumnName, Type = Type };
    }
}
