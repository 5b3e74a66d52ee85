/*
 * Response to closing a tree view, echoing the tree id and request.
 */
namespace PririDex.Common.Requests;

public class CloseTreeViewResponse
{
    public string? TreeId { get; set; }
    public CloseTreeViewRequest? Request { get; set; }
}
