using System.Globalization;
using System.Text.Json;

namespace PririDex.Common.Requests;

/// <summary>
/// Asks where an object's row lies in a view's current result: the grid request (DtsRequest,
/// camelCase JSON), the search text, and for each grouped member its group interval.
/// </summary>
public class LocateGridRowRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
    public int ClassId { get; set; }
    public int ObjectId { get; set; }
    public byte[]? DtsRequest { get; set; }
    public string? SearchString { get; set; }
    public bool? DefaultSortByObjId { get; set; }
    public IReadOnlyDictionary<string, string>? GroupIntervals { get; set; }
}

/// <summary>
/// Found with the 0-based row index and 1-based page, or with the group path in grouped data.
/// A non-empty Reason means the position could not be worked out.
/// </summary>
public class LocateGridRowResponse
{
    public bool Found { get; set; }
    public int? RowIndex { get; set; }
    public int? Page { get; set; }
    public List<LocateGridGroupPathEntry>? GroupPath { get; set; }
    public string? Reason { get; set; }
}

/// <summary>One group level on the way to a row: the grouped member and its value as text with its kind.</summary>
public sealed record LocateGridGroupPathEntry(string Member, string ValueType, string Value);

public static class LocateGridGroupPathValue
{
    /// <summary>
    /// Writes a group value so that the server (database values) and the client (grid values,
    /// possibly JSON elements) give the same text: numbers in invariant form without trailing
    /// zeros, dates in round-trip form, null as an empty "null" value.
    /// </summary>
    public static LocateGridGroupPathEntry Create(string member, object? value)
    {
        var (type, text) = value switch
        {
            null or DBNull => ("null", string.Empty),
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => ("null", string.Empty),
            JsonElement { ValueKind: JsonValueKind.True } => ("boolean", "true"),
            JsonElement { ValueKind: JsonValueKind.False } => ("boolean", "false"),
            JsonElement { ValueKind: JsonValueKind.Number } element => ("number", FormatNumber(element.GetDecimal())),
            JsonElement element => ("string", element.ToString()),
            string s => ("string", s),
            bool b => ("boolean", b ? "true" : "false"),
            DateTime d => ("date", d.ToString("O", CultureInfo.InvariantCulture)),
            DateTimeOffset d => ("date", d.ToString("O", CultureInfo.InvariantCulture)),
            byte or sbyte or short or ushort or int or uint or long or ulong or decimal
                => ("number", FormatNumber(Convert.ToDecimal(value, CultureInfo.InvariantCulture))),
            double or float => ("number", Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)),
            _ => ("string", Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
        };
        return new LocateGridGroupPathEntry(member, type, text);
    }

    private static string FormatNumber(decimal number) => number.ToString("G29", CultureInfo.InvariantCulture);
}
