/*
 * Holds a tree view's stored settings as a plain property bag with no logic of its own; most
 * members are nullable, so an unset value stays distinct from zero, and ViewSettings nests a
 * further settings object.
 */
#region


#endregion

namespace PririDex.Common.DisplaySettings;

public class TreeSetting
{
    public int? User { get; set; }
    public string ViewName { get; set; }
    public string DisplayMask { get; set; }
    public int? ClassId { get; set; }
    public int? ExpandLevel { get; set; }
    public string SortMask { get; set; }
    public int? SortOrder { get; set; }
    public int? SortByClass { get; set; }
    public string DateTimeFormat { get; set; }
    public string TimeFormat { get; set; }
    public string DateFormat { get; set; }
    public int? OpenLinkList { get; set; }
    public int? SplitterPosition { get; set; }
    public int? LinkSplitterPosition { get; set; }
    public int? DefaultCopyAction { get; set; }
    public ViewSettingsData ViewSettings { get; set; }
}
