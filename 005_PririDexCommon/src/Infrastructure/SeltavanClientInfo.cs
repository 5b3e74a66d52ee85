/*
 * Identifies a client by two strings, its id and type.
 */
namespace PririDex.Common.Infrastructure;

public class SeltavanClientInfo
{
    public string ClientId { get; set; }
    public string ClientType { get; set; }
}
