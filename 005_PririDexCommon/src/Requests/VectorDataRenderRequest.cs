/*
 * Requests rendered text for the given object ids of one source class. The response carries a
 * template stamp, one item per object with its text and modification date, and an optional error
 * message.
 */
namespace PririDex.Common.Requests;

public class VectorDataRenderRequest : SeltavanApiRequest
{
    public int SourceClassId { get; set; }

    public List<int> SourceObjectIds { get; set; } = [];
}

public class VectorDataRenderResponse
{
    public string TemplateStamp { get; set; } = null!;

    public List<VectorDataRenderItem> Items { get; set; } = [];

    public string? ErrorMessage { get; set; }
}

public class VectorDataRenderItem
{
    public int SourceObjectId { get; set; }
    public string RenderedText { get; set; } = null!;
    public DateTime ModificationDate { get; set; }
}
