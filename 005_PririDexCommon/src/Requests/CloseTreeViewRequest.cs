/*
 * Request carrying a token and the id of the tree view to close.
 */
namespace PririDex.Common.Requests;

public class CloseTreeViewRequest
{
    public string? Token { get; set; }
    public string? TreeId { get; set; }
}
