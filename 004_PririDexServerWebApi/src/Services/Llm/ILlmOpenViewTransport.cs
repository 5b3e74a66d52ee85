using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Sends the already-built UI command to the selected verified client.</summary>
internal interface ILlmOpenViewTransport
{
	/// <summary>
	/// The candidate must already be verified; this method only sends.
	/// </summary>
	Task SendAsync(
		LlmClientCandidate candidate,
		MdiFrameOpenViewRequest request,
		CancellationToken cancellationToken);
}
