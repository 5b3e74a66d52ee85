/*
 * Request for the distinct values of one view column, filtered by a DTS payload and capped by an
 * optional row count. The response lists each value with a count, or gives an error message.
 */
namespace PririDex.Common.Requests;

public class GetColumnDistinctValuesRequest
{
    public string? Token { get; set; }
    public string? ViewName { get; set; }
    public string? ColumnName { get; set; }
    public byte[]? DtsRequest { get; set; }
    public int? MaxRowCount { get; set; }
}

public class GetColumnDistinctValuesResponse
{
    public List<DistinctColumnValue> Values { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public class DistinctColumnValue
{
    public string? Value { get; set; }
    public int Count { get; set; }
}
