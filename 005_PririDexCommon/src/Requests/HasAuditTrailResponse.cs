/*
 * Carries a nullable audit-trail flag together with a HasAuditTrailRequest instance.
 */
namespace PririDex.Common.Requests
{
    public class HasAuditTrailResponse
    {
        public bool? HasAuditTrail { get; set; }
        public HasAuditTrailRequest? Request { get; set; }
    }
}
