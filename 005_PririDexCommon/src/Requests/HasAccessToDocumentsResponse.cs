/*
 * Holds a nullable access result, which stays null until something assigns it.
 */
namespace PririDex.Common.Requests
{
    public class HasAccessToDocumentsResponse
    {
        public bool? HasAccess { get; set; }
    }
}
