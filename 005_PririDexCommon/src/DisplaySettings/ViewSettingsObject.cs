namespace PririDex.Common.DisplaySettings;

/// <summary>
/// Runtime display options of one view. Every flag is nullable: null means "not set", so stored
/// settings and caller overrides can be merged flag by flag.
/// </summary>
public class ViewSettingsObject
{
    public bool? ShowFilter { get; set; }
    public bool? ShowGrouping { get; set; }
    public bool? ShowDisplayFields { get; set; }
    public bool? ShowParentInLinkList { get; set; }
    public bool? ShowClassIcons { get; set; }
    public bool? ShowDocStatus { get; set; }
    public bool? ShowOnlyValid { get; set; }
    public bool? ShowRecycled { get; set; }
    public bool? ShowOnlyNewestVersion { get; set; }
    public bool? SaveLastSelection { get; set; }
    public bool? NaturalSort { get; set; }
    public bool? ShowGridFilter { get; set; }
    public bool? AutoSizeGrid { get; set; }
}
