/*
 * Pairs a referenced class with its lookup items, both nullable.
 */
namespace PririDex.Common.Objects.Seltavan;

public class LookupClass
{
    public Class? RefClass { get; set; }
    public List<LookupItem>? Items { get; set; }
}
