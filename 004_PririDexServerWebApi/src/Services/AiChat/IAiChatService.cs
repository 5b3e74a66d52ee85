using PririDex.Common.Requests;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.WebApi.Services.AiChat;

/// <summary>
/// Orchestrates administrator-level AI conversations. Client requests
/// never select a model, reasoning effort, transports, tools or tool
/// limits; those are controlled by server configuration.
/// </summary>
public interface IAiChatService
{
	/// <summary>
	/// The caller identity is passed separately from the request, which carries no model choices.
	/// </summary>
	Task<AiChatResponse> SendAsync(
		LlmCallerContext caller,
		AiChatRequest request,
		CancellationToken cancellationToken);

	/// <summary>
	/// Cancels a running turn for this caller.
	/// </summary>
	Task CancelAsync(
		LlmCallerContext caller,
		AiChatCancelRequest request);

	Task CloseAsync(
		LlmCallerContext caller,
		AiChatCloseRequest request);
}
