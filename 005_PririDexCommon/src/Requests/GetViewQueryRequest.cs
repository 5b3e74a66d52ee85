/*
 * Request for a view's query and settings. GetHash reduces the fields that select backend view
 * settings to a hash string.
 */
using PririDex.Common.Constants;
using PririDex.Common.Objects;

namespace PririDex.Common.Requests;

public class GetViewQueryRequest
{
    public string? Token { get; set; }

    public bool GetViewQuery { get; set; } = true;
    public string? ViewName { get; set; }
    public int? LinkParent { get; set; }
    public int? LinkChild { get; set; }
    public int? ObjectId { get; set; }
    public bool? GetViewSettings { get; set; }
    public string? ViewQuery { get; set; }
    public bool IsMobile { get; set; }
    public string? ViewKeyName { get; set; }
    public string? NotificationOwnerClientId { get; set; }
    public LinkViewDirection Direction { get; set; }
    public bool? ShowRecycled { get; set; }

    /// <summary>
    /// Returns a hash to identify the backend view settings
    /// </summary>
    public string GetHash()
    {
        // Only ViewName, LinkParent, LinkChild, IsMobile, ShowRecycled and a non-default Direction
        // enter the hash. Token, ObjectId, ViewQuery and the other fields never change it.
        var result = string.Empty;

        if (!string.IsNullOrEmpty(ViewName))
            result += ViewName + ",";

        if (LinkParent != null) result += LinkParent + ",";

        if (LinkChild != null) result += LinkChild + ",";

        result += IsMobile + ",";

        if (ShowRecycled != null) result += ShowRecycled + ",";
        if (Direction != LinkViewDirection.Default)
            result += Direction + ",";

        // Example: ViewName "Orders", LinkParent 5 and IsMobile false hash as Version.Value +
        // ",Orders,5,False,". The hash therefore changes whenever Version.Value changes.
        return Objects.HelpFunctions.GetHashString(Constants.Version.Value + "," + result);
    }
}
