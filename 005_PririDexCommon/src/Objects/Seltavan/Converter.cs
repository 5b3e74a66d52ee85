/*
 * Serializes lists of ObjectData to indented JSON and reads them back. Reading parses the text
 * into one JsonDocument and builds an ObjectData for each entry in the root array. From the
 * entry's "Columns" array it builds a column list and a name-to-type map. It turns each row in
 * "Data" into an ExpandoObject that holds only the properties named in that map, each converted by
 * GetValue to its column's type. An optional callback reports the rows read so far and the total
 * number of rows.
 */
using System.Dynamic;
using System.Text.Json;

namespace PririDex.Common.Objects.Seltavan;

public static class Converter
{
    /// <summary>
    /// Converts one JSON value to a column type: booleans, numbers and strings go through
    /// Convert.ChangeType, while null, arrays and objects give null.
    /// </summary>
    private static object? GetValue(JsonElement jsonElement, Type targetType)
    {
        // Only a string becomes a byte array via Base64; a byte array column with any other kind
        // of value falls through to the switch.
        if (targetType == typeof(byte[]))
            if (jsonElement.ValueKind == JsonValueKind.String)
            {
                var base64String = jsonElement.GetString();
                return Convert.FromBase64String(base64String ?? string.Empty);
            }

        switch (jsonElement.ValueKind)
        {
            case JsonValueKind.True:
                return Convert.ChangeType(true, targetType);
            case JsonValueKind.False:
                return Convert.ChangeType(false, targetType);
            case JsonValueKind.Number:
                // Numbers are read directly for double, decimal, int and long targets; any other
                // target reads an Int64 first, so a short column given 12 reads long 12 and then
                // converts it to short 12.
                if (targetType == typeof(double))
                    return Convert.ChangeType(jsonElement.GetDouble(), targetType);
                if (targetType == typeof(decimal))
                    return Convert.ChangeType(jsonElement.GetDecimal(), targetType);
                if (targetType == typeof(int))
                    return Convert.ChangeType(jsonElement.GetInt32(), targetType);
                if (targetType == typeof(long))
                    return Convert.ChangeType(jsonElement.GetInt64(), targetType);
                return Convert.ChangeType(jsonElement.GetInt64(), targetType);
            case JsonValueKind.String:
                // For decimal targets, an empty string or a string that cannot convert gives null
                // instead of throwing; other targets let ChangeType throw.
                if (targetType == typeof(decimal))
                {
                    if (string.IsNullOrEmpty(jsonElement.GetString())) return null;
                    try
                    {
                        var x = Convert.ChangeType(jsonElement.GetString(), targetType);
                        return x;
                    }
                    catch (Exception)
                    {
                        return null;

                    }
                }

                return Convert.ChangeType(jsonElement.GetString(), targetType);
            case JsonValueKind.Null:
                return null;
            default:
                return null;
        }
    }

    public static string SerializeSingeObjectData(List<ObjectData> objectDataList)
    {
        // TypeConverter writes each column Type as its full name, which the reader resolves again
        // with Type.GetType.
        var options = new JsonSerializerOptions()
        {
            WriteIndented = true,
            Converters =
            {
                new TypeConverter(),
            }
        };

        var s = JsonSerializer.Serialize(objectDataList, options);

        return s;
    }

    public static List<ObjectData> DeserializeSingeObjectData(string json, Action<int, int>? rowsRead = null)
    {
        List<ObjectData> ret = new();

        // A MaxDepth of 0 means the parser's default depth limit.
        var options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 0
        };

        var doc = JsonDocument.Parse(json, options);

        var root = doc.RootElement;

        foreach (var objectData in root.EnumerateArray())
        {
            List<ColumnType> columns = new List<ColumnType>();
            // Map column name to type
            var columnTypeMap = new Dictionary<string, Type>();
            foreach (var columnElem in objectData.GetProperty("Columns").EnumerateArray())
            {
                var type = columnElem.GetProperty("Type").GetString();
                var columnType = new ColumnType()
                {
                    ColumnName = columnElem.GetProperty("ColumnName").GetString()!,
                    Type = Type.GetType(type!)!,
                };
                columns.Add(columnType);


                // With duplicate column names, the first type wins in the map, but the column list
                // keeps every entry.
                if (columnType.ColumnName != null && !columnTypeMap.ContainsKey(columnType.ColumnName))
                    columnTypeMap.Add(columnType.ColumnName, columnType.Type);
            }

            var data = new List<object>();
            var dataElement = objectData.GetProperty("Data");
            // The total is counted only when a callback is given; otherwise it reports 0.
            int totalRows = rowsRead == null ? 0 : dataElement.GetArrayLength();
            foreach (var row in dataElement.EnumerateArray())
            {
                dynamic expando = new ExpandoObject();
                var eDict = (IDictionary<string, object>)expando;
                foreach (var prop in row.EnumerateObject())
                {
                    var propName = prop.Name;

                    // Row properties that have no matching column are dropped.
                    if (columnTypeMap.ContainsKey(propName))
                    {
                        
                        var targetType = columnTypeMap[propName];
                        var convertedValue = GetValue(prop.Value, targetType);
                        eDict[propName] = convertedValue!;
                    }
                }

                data.Add(expando);

                // Progress is reported after every 10000 rows.
                if (rowsRead != null && data.Count % 10000 == 0)
                    rowsRead.Invoke(data.Count, totalRows);
            }

            // The closing report runs unless the last report already covered the count. For
            // example, 25000 rows report 10000, 20000 and 25000; 20000 rows stop at 20000; 0 rows
            // report (0, 0) once.
            if (data.Count == 0 || data.Count % 10000 != 0)
                if (rowsRead != null) rowsRead.Invoke(data.Count, totalRows);

            ret.Add(new ObjectData() { Columns = columns, Data = data });

        }

        return ret;
    }

}
