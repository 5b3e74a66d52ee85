/*
 * Internal request naming the two objects whose link is deleted.
 */
namespace PririDex.Common.Requests;

internal class DeleteLinkRequest
{
    public string? Object1 { get; set; }
    public string? Object2 { get; set; }
}
