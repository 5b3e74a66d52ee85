namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Resolves server-side client session registrations into connection-bound candidates.
/// </summary>
public interface ILlmClientResolver
{
	/// <summary>Side-effect-free routing preference order; no legacy heuristic is applied here.</summary>
	IReadOnlyList<LlmClientCandidate> ResolveCandidates(int userId);

	/// <summary>
	/// Sends a read-only liveness request on every hub-connected candidate.
	/// Callers using only <see cref="ResolveCandidates"/> get registration
	/// presence without transport proof.
	/// </summary>
	Task<LlmClientCandidate?> ResolveLiveAsync(
		int userId,
		CancellationToken cancellationToken);

	/// <summary>Liveness for the caller's own session client.</summary>
	Task<LlmClientCandidate?> ResolveLiveForTokenAsync(
		string sessionToken,
		CancellationToken cancellationToken);

	/// <summary>
	/// IXVONIX-only liveness used ONLY by the downloads file bridge.
	/// Other bridge categories keep using <see cref="ResolveLiveAsync"/> so a
	/// IXVONIX-only caller can never acquire query/aggregate/schema/look-up/open-view data.
	/// </summary>
	IReadOnlyList<LlmClientCandidate> ResolveIxvonixCandidates(int userId);

	/// <summary>
	/// Like ResolveLiveAsync but limited to IXVONIX candidates; only the downloads bridge may use it.
	/// </summary>
	Task<LlmClientCandidate?> ResolveLiveIxvonixAsync(
		int userId, CancellationToken cancellationToken);
}
