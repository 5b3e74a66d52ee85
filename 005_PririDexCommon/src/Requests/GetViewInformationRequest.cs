/*
 * Request for view information, identified by view name, link flag, parent, child, class and
 * object ids, and an optional user token. The response gives a numeric view type and echoes the
 * request.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

public class GetViewInformationRequest
{
    public string? Token { get; set; }
    public string? ViewName { get; set; }
    public bool? IsLinkView { get; set; }
    public int? ParentClassId { get; set; }
    public int? ChildClassId { get; set; }
    public int? ClassId { get; set; }
    public int? ObjectId { get; set; }

    public UserToken? User { get; set; }
}

public class GetViewInformationResponse
{
    public int? ViewType { get; set; }
    public GetViewInformationRequest? Request { get; set; }
}
