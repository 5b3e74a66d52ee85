using System.Text.Json;

namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// Normalizes values coming from the server before the grid renders typed numeric columns.
/// </summary>
public static class TableDataRowNormalizer
{
    /// <summary>
    /// Converts JsonElement cells from the server into plain .NET values.
    ///
    /// Convention: JSON numbers are converted to double, except fields prefixed with
    /// CN_. Those are kept as raw number text so ClassNumbers are not silently changed by
    /// double rounding.
    /// </summary>
    public static List<Dictionary<string, object?>> NormalizeRows(List<Dictionary<string, object?>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        foreach (var row in rows)
        {
            // Keys are copied first because assigning row[key] while enumerating the live key
            // collection would throw.
            foreach (var key in row.Keys.ToList())
            {
                if (row[key] is not JsonElement element)
                {
                    continue;
                }

                row[key] = NormalizeValue(key, element);
            }
        }

        return rows;
    }

    private static object? NormalizeValue(string fieldName, JsonElement element)
    {
        // Matches "CN_" in any case, e.g. "cn_value".
        var treatNumberAsClassNumber = fieldName.StartsWith("CN_", StringComparison.OrdinalIgnoreCase);

        return element.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.Number when treatNumberAsClassNumber => element.GetRawText(),
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => element.GetString(),
            _ => element.ToString()
        };
    }
}
