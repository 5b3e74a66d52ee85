using PririDex.Common.Enum;

namespace PririDex.Common.Objects.Seltavan;

/// <summary>
/// Ties a link class id to a parent class id, a child class id and a class type.
/// </summary>
public class LinkCombination
{
    public int LinkClassId { get; set; }
    public int ParentClassId { get; set; }
    public int ChildClassId { get; set; }
    public ClassType ClassType { get; set;}
}
