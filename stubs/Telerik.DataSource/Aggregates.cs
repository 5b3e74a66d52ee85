// Stand-in for Telerik.DataSource: aggregate requests, their results and the group objects of a grouped result.
using System.Text.Json.Serialization;

namespace Telerik.DataSource;

public enum AggregateFunction
{
    Count,
    Sum,
    Average,
    Min,
    Max
}

public class AggregateDescriptor
{
    public string Member { get; set; } = string.Empty;
    public IList<AggregateFunction> Aggregates { get; set; } = new List<AggregateFunction>();
}

public class AggregateResult
{
    public string Member { get; set; } = string.Empty;
    /// <summary>The function's name, e.g. "Sum".</summary>
    public string AggregateMethodName { get; set; } = string.Empty;

    [JsonConverter(typeof(PlainValueJsonConverter))]
    public object? Value { get; set; }
}

/// <summary>One group: its key, the grouped member and either rows or subgroups in Items.</summary>
[JsonConverter(typeof(AggregateFunctionsGroupJsonConverter))]
public class AggregateFunctionsGroup
{
    public object? Key { get; set; }
    public string Member { get; set; } = string.Empty;
    public bool HasSubgroups { get; set; }
    public int ItemCount { get; set; }
    public IEnumerable? Items { get; set; }
    public IList<AggregateResult> AggregateResults { get; set; } = new List<AggregateResult>();
}
