// Stand-in for Telerik.DataSource: what a grid or combo asks for (page, sorts, filters, groups, aggregates).
namespace Telerik.DataSource;

public class DataSourceRequest
{
    /// <summary>1-based page number; PageSize 0 means no paging.</summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    /// <summary>When set, the number of rows to skip instead of the one Page gives.</summary>
    public int? Skip { get; set; }
    public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
    public IList<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();
    public IList<GroupDescriptor> Groups { get; set; } = new List<GroupDescriptor>();
    public IList<AggregateDescriptor> Aggregates { get; set; } = new List<AggregateDescriptor>();
}

public class DataSourceResult
{
    /// <summary>The rows of the page, or the top-level <see cref="AggregateFunctionsGroup"/>s when grouped.</summary>
    public IEnumerable Data { get; set; } = Array.Empty<object>();
    /// <summary>Number of rows after filtering, before paging.</summary>
    public int Total { get; set; }
    public IEnumerable<AggregateResult> AggregateResults { get; set; } = Array.Empty<AggregateResult>();
}
