/*
 * Tracks one running chat request, its cancellation source and whether the user cancelled it.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

internal sealed record AiChatActiveRequest(
    string RequestId,
    CancellationTokenSource Cancellation)
{
    public bool UserCancelled { get; set; }
}
