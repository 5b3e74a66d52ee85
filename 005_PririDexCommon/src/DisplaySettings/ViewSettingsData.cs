/*
 * Every attribute is kept as the raw string it was read as, with no parsing or validation here, so
 * a caller has to turn values such as SplitterPosition or ShowLinkListAsGrid into numbers or flags
 * itself.
 */
namespace PririDex.Common.DisplaySettings;

/// <summary>
/// The attributes of a stored ViewSettings XML node, as read (text, unparsed).
/// </summary>
public class ViewSettingsData
{
    /// <summary>
    /// All properties default to null, so a missing attribute (null) and an attribute present with
    /// empty text ("") remain two different states.
    /// </summary>
    public string? TabPages { get; set; }
    public string? CustomSorting { get; set; }
    public string? Ablagereihenfolge { get; set; }
    public string? SplitterPosition { get; set; }
    public string? LinkSplitterPosition { get; set; }
    public string? ShowLinkListAsGrid { get; set; }
    public string? NewestRevision { get; set; }
    public string? ViewType { get; set; }
    public string? EffectiveDateOnly { get; set; }
    public string? TreeFilter { get; set; }
    public string? ShowClassIcon { get; set; }
    public string? ShowStatusIcon { get; set; }
    public string? HorizontalView { get; set; }
    public string? HopToObject { get; set; }
    public string? ShowParents { get; set; }
    public string? HopObject { get; set; }
    public string? OpenLinkList { get; set; }
    public string? Docking { get; set; }
    public string? LinkOrder { get; set; }
    public string? OpenNodesLl { get; set; }
}
