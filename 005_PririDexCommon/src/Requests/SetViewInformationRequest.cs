/*
 * Sends information for a named view: a link-view flag, parent, child or single class ID, object
 * ID, user token and view type. The response returns a ViewType next to a copy of the request.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

public class SetViewInformationRequest
{
	public string Token { get; set; }
	public string ViewName { get; set; }
	public bool? IsLinkView { get; set; }
	public int? ParentClassId { get; set; }
	public int? ChildClassId { get; set; }
	public int? ClassId { get; set; }
	public int? ObjectId { get; set; }
	public UserToken User { get; set; }

	public int? ViewType { get; set; }
}

public class SetViewInformationResponse
{
	public int? ViewType { get; set; }
	public SetViewInformationRequest Request { get; set; }
}
