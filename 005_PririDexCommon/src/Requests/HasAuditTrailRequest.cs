/*
 * Optional class id, object id and view name, plus the API request fields inherited from
 * SeltavanApiRequest.
 */
namespace PririDex.Common.Requests
{
    public class HasAuditTrailRequest : SeltavanApiRequest
    {
        public int? ClassId { get; set; }
        public int? ObjectId { get; set; }
        public string? ViewName { get; set; }
    }
}
