using System.Globalization;
using System.Web;

namespace PririDex.Common.DeepLinks;

/// <summary>
/// Reads the links the server's open-client page hands to the app:
/// "mirovio://soft.app/{objectId}%2c{classId}?origin={server origin}".
/// </summary>
public static class DeepLinkUriParser
{
    /// <summary>
    /// False only when the link names an origin whose scheme, host or port differ from the API
    /// address; a link without an origin, or an unknown API address, is not rejected.
    /// </summary>
    public static bool HasMatchingOrigin(string data, string? apiAddress)
    {
        if (!Uri.TryCreate(data, UriKind.Absolute, out var link))
            return false;

        var origin = HttpUtility.ParseQueryString(link.Query)["origin"];
        if (string.IsNullOrWhiteSpace(origin) || string.IsNullOrWhiteSpace(apiAddress))
            return true;

        return Uri.TryCreate(origin, UriKind.Absolute, out var originUri)
            && Uri.TryCreate(apiAddress, UriKind.Absolute, out var apiUri)
            && string.Equals(originUri.GetLeftPart(UriPartial.Authority), apiUri.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path holds "objectId,classId" (the comma may be escaped); both must be whole numbers.
    /// </summary>
    public static bool TryExtractClassAndObjectId(string? data, out int classId, out int objectId)
    {
        classId = 0;
        objectId = 0;
        if (string.IsNullOrWhiteSpace(data) || !Uri.TryCreate(data, UriKind.Absolute, out var link))
            return false;

        var parts = Uri.UnescapeDataString(link.AbsolutePath.Trim('/')).Split(',');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out objectId)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out classId);
    }
}
