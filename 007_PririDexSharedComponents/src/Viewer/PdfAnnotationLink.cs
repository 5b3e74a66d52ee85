/*
 * Holds a PDF link annotation's URL, page number and rectangle, and pulls a view id, object id and
 * name out of the text after a /SEPVIEW= marker in the URL.
 */
using System;

namespace PririDex.SharedComponents.Viewer;

public class PdfAnnotationLink
{
    public string Url { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public double[] Rect { get; set; } = [];

    /// <summary>
    /// Parses a SEPVIEW URL of form: …/SEPVIEW=&lt;viewId&gt;,&lt;objectId&gt;,&lt;name&gt; /…
    /// Returns null if the URL is not a SEPVIEW link.
    /// </summary>
    public SepViewInfo? ParseSepView()
    {
        const string prefix = "/SEPVIEW=";
        var start = Url.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;

        var rest    = Url[(start + prefix.Length)..];
        var spaceIx = rest.IndexOf(" /", StringComparison.Ordinal);
        // Cuts at the first " /" so trailing text is dropped, e.g. ".../SEPVIEW=12,34,Plan A /x"
        // leaves "12,34,Plan A".
        if (spaceIx >= 0) rest = rest[..spaceIx];

        // The limit of 3 keeps further commas inside the name; ids that are not numbers become 0
        // instead of failing.
        var parts = rest.Split(',', 3);
        if (parts.Length < 2) return null;

        return new SepViewInfo
        {
            ViewId   = int.TryParse(parts[0], out var vid) ? vid : 0,
            ObjectId = int.TryParse(parts[1], out var oid) ? oid : 0,
            Name     = parts.Length >= 3 ? parts[2] : string.Empty,
        };
    }
}

public class SepViewInfo
{
    public int    ViewId   { get; set; }
    public int    ObjectId { get; set; }
    public string Name     { get; set; } = string.Empty;
}
