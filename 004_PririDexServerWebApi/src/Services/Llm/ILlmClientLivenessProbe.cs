namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Read-only proof that the candidate still matches the registered live peer.</summary>
internal interface ILlmClientLivenessProbe
{
	/// <summary>
	/// Returns false when the candidate no longer matches the live registration.
	/// </summary>
	Task<bool> IsAliveAsync(
		LlmClientCandidate candidate,
		CancellationToken cancellationToken);
}
