/*
 * Token, class id and event type names for a class script check.
 */
namespace PririDex.Common.Requests;

public class CheckClassScriptRequest
{
    public string? Token { get; set; }
    public int? ClassId { get; set; }
    public string[]? EventTypes { get; set; }
}
