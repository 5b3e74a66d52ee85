/*
 * Holds a list of lookup items that starts out empty.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class LookupControl
{
    public List<LookupItem> Items { get; set; } = new List<LookupItem>();
}
