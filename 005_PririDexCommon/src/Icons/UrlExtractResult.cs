using System;
using System.Linq;

namespace PririDex.Common.Icons;

/// <summary>
/// Represents the extracted components from a backend icon/image URL.
/// </summary>
public class UrlExtractResult
{
    /// <summary>
    /// The name of the requested icon, if present.
    /// </summary>
    public string? IconName { get; set; }

    /// <summary>
    /// The name of the requested image, if present.
    /// </summary>
    public string? ImageName { get; set; }

    /// <summary>
    /// The requested icon size, if present.
    /// </summary>
    public int? Size { get; set; }

    /// <summary>
    /// The requested class identifier, if present.
    /// </summary>
    public int? ClassId { get; set; }

    /// <summary>
    /// The lookup value associated with GetLookupIcon, if present.
    /// </summary>
    public string? LookupValue { get; set; }

    /// <summary>
    /// The lookup key associated with GetLookupIcon, if present.
    /// </summary>
    public string? LookupKey { get; set; }

    /// <summary>
    /// Extracts commonly used parameters from an icon/image backend URL.
    /// </summary>
    public static UrlExtractResult ExtractInfoFromUrl(string url)
    {
        var result = new UrlExtractResult();

        if (string.IsNullOrWhiteSpace(url))
            return result;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return result;

        var segments = uri.Segments
            .Select(s => s.Trim('/'))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);

        // GetIcon/{size}?name={icon}
        if (segments.Contains("GetIcon"))
        {
            var sizeIndex = segments.IndexOf("GetIcon") + 1;
            if (sizeIndex < segments.Count && int.TryParse(segments[sizeIndex], out int size))
                result.Size = size;

            result.IconName = query["name"];
        }

        // GetImage?name={image}
        if (segments.Contains("GetImage"))
        {
            result.ImageName = query["name"];
        }

        // GetLookupIcon/{size}/{classId}?lookupValue=...&lookupKey=...
        if (segments.Contains("GetLookupIcon"))
        {
            var lookupIconIndex = segments.IndexOf("GetLookupIcon");

            if (lookupIconIndex + 1 < segments.Count &&
                int.TryParse(segments[lookupIconIndex + 1], out int size))
            {
                result.Size = size;
            }

            if (lookupIconIndex + 2 < segments.Count &&
                int.TryParse(segments[lookupIconIndex + 2], out int classId))
            {
                result.ClassId = classId;
            }

            result.LookupValue = query["lookupValue"];
            result.LookupKey = query["lookupKey"];
        }

        return result;
    }
}
