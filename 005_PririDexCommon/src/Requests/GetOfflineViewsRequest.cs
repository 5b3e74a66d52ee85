/*
 * Offline views request carrying only base fields, and a response listing view names.
 */
namespace PririDex.Common.Requests;

public class GetOfflineViewsRequest : SeltavanApiRequest
{
}

public class GetOfflineViewsResponse
{
    public List<string> OfflineViewNames { get; set; }
}
