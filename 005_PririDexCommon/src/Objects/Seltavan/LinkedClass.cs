namespace PririDex.Common.Objects.Seltavan;

/// <summary>
/// Holds link, parent and child ids, each -1 until set, plus a link view and a recycled flag.
/// </summary>
public class LinkedClass
{
    public int LinkId { get; set; } = -1;
    public int ParentId { get; set; } = -1;
    public int ChildId { get; set; } = -1;
    public string? LinkView { get; set; }
    public bool ShowRecycled { get; set; }
}
