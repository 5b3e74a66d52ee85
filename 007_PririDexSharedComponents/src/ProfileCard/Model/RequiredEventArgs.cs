/*
 * Event data that carries a single required flag.
 */
namespace PririDex.SharedComponents.ProfileCard.Model;

public sealed class RequiredEventArgs
{
    public bool IsRequired { get; set; }
}
