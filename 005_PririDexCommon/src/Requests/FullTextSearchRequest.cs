/*
 * Full-text search request with a query, target view name and fulltext switch. The response
 * returns a view name, a view query and the echoed request.
 */
using PririDex.Common.Query;

namespace PririDex.Common.Requests;

public class FullTextSearchRequest : SeltavanApiRequest
{
    public FullTextQuery? Query { get; set; }
    public string? Viewname { get; set; }
    public bool? UseFulltext { get; set; }
}

public class FullTextSearchResponse
{
    public string? ViewName { get; set; }
    public string? ViewQuery { get; set; }
    public FullTextSearchRequest? Request { get; set; }
}
