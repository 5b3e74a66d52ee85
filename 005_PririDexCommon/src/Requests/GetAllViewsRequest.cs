/*
 * View list request with an optional flag to include query definitions.
 */
namespace PririDex.Common.Requests;

public class GetAllViewsRequest : SeltavanApiRequest
{
    public bool? GetQueryDefinition { get; set; }
}
