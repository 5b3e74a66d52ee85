/*
 * Holds one lookup entry's description text, empty by default.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class LookupItem
{
    public string Description { get; set; } = string.Empty;
}
