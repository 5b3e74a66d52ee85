using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.Common.Requests;

/// <summary>
/// Opens a list view from its query XML (or a stored view through ViewQueryRequest) and returns
/// its rows as JSON, with the grid columns to read.
/// </summary>
public class OpenViewAdvancedJsonRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
    public string? ViewQuery { get; set; }
    public List<GridViewColumn>? ViewSettings { get; set; }
    public GetViewQueryRequest? ViewQueryRequest { get; set; }
    public int? ObjectId { get; set; }
    public string? ViewKeyName { get; set; }
    public string? NotificationOwnerClientId { get; set; }
    public bool? IsMobile { get; set; }
}
