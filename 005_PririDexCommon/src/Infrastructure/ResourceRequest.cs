/*
 * Pairs a ResourceName with a Destination string; both start null.
 */
namespace PririDex.Common.Infrastructure;

public class ResourceRequest
{
    public string ResourceName { get; set; }
    public string Destination { get; set; }
}
