using PririDex.Common.DisplaySettings;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.Common.Requests;

/// <summary>
/// Asks the MDI frame to open a list view: by name and query, optionally with a view type (unless
/// the stored settings decide it), a basic object, the full-text search it came from, a path (an
/// open view of the same name is closed first), and columns and display options to start with.
/// </summary>
public class MdiFrameOpenViewRequest
{
    public string ViewName { get; set; } = string.Empty;
    public string? ViewQuery { get; set; }
    public int? ViewType { get; set; }
    public bool? ViewTypeBySettings { get; set; }
    public string? BasicObject { get; set; }
    public FullTextSearchRequest? FullTextSearch { get; set; }
    public string Path { get; set; } = string.Empty;
    public bool AsyncLoading { get; set; }
    public List<GridViewColumn>? ViewSettings { get; set; }
    public ViewSettingsObject? ViewSettingsObject { get; set; }
}
