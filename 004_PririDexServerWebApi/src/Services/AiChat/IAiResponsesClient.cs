/*
 * Sends one responses request and returns its result asynchronously, honouring cancellation.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

public interface IAiResponsesClient
{
	Task<AiResponsesResult> CreateAsync(
		AiResponsesRequest request,
		CancellationToken cancellationToken);
}
