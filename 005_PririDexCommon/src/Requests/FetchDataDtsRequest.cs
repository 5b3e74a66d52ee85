/*
 * Request for fetching view data. It carries a byte-array DTS payload plus options for grouping,
 * sum columns, search text, object ids, grid columns, an attached view query and extra columns.
 * Clone produces a partly independent copy.
 */
using PririDex.Common.Objects;

namespace PririDex.Common.Requests;

public class FetchDataDtsRequest
{
    public string? Token { get; set; }
    public string? ViewName { get; set; }
    public bool? IsGrouped { get; set; }
    public byte[]? DtsRequest { get; set; }
    public string[]? SumColumns { get; set; }
    public string? SearchString { get; set; }

    public bool? AllColumns { get; set; }
    public List<int>? ObjectIds { get; set; }

    public List<GridViewColumn>? GridViewColumns { get; set; }
    public GetViewQueryResponse? ViewQueryResponse { get; set; }
    public string[]? AddColumns { get; set; }
    public bool? DefaultSortByObjId { get; set; }

    /// <summary>
    /// The copy shares the byte array, the string arrays and the ObjectIds list, so editing their
    /// contents affects both objects. Only GridViewColumns gets a new list (of the same elements),
    /// and ViewQueryResponse is copied through its own Clone.
    /// </summary>
    public FetchDataDtsRequest Clone()
    {
        return new FetchDataDtsRequest
        {
            Token = Token,
            ViewName = ViewName,
            IsGrouped = IsGrouped,
            DtsRequest = DtsRequest,
            SumColumns = SumColumns,
            SearchString = SearchString,
            AllColumns = AllColumns,
            ObjectIds = ObjectIds,
            GridViewColumns = GridViewColumns?.ToList(),
            ViewQueryResponse = ViewQueryResponse?.Clone(),
            AddColumns = AddColumns,
            DefaultSortByObjId = DefaultSortByObjId
        };
    }
}
