/*
 * Request for descriptions of objects by key, optionally using the current user's display mask.
 * The response maps keys to text.
 */
namespace PririDex.Common.Requests;

public class GetObjectDescriptionRequest : SeltavanApiRequest
{
    public List<string>? ObjectKeys { get; set; }
    public bool UseCurrentUserDisplayMask { get; set; }
}

public class GetObjectDescriptionResponse
{
    public Dictionary<string, string> ObjectDescription { get; set; }
}
