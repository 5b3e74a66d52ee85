using PririDex.Common.Requests;

namespace PririDex.SharedComponents.Tree;

/// <summary>
/// Message to the client helper that (un)registers object-change notifications for a component: the
/// notifications come back to the callback registered under <see cref="RegisterKey"/>.
/// </summary>
public class RegisterObjectNotifyRequest : SeltavanApiRequest
{
    public string RegisterKey { get; set; } = string.Empty;
}
