/*
 * Response carrying a single message text.
 */
namespace PririDex.Common.Requests;

public class GetMessageTextResponse
{
    public string? MessageText { get; set; }
}
