/*
 * Maps ids to lookup classes and records when they were last updated.
 */
namespace PririDex.Common.Objects.Seltavan;

public class LookupClassManager
{
    public Dictionary<int, LookupClass>? LookupClasses { get; set; }
    public DateTime? LastUpdated { get; set; }
}
