using PririDex.Common.Infrastructure;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmBridgeCorrelationRegistry
{
	/// <summary>Trusted server-side hub connection identity.</summary>
	void TrackConnection(string connectionId);

	/// <summary>
	/// Binds the correlation to this connection, so a reply is only accepted from it.
	/// </summary>
	LlmBridgeCorrelation Register(
		string connectionId,
		CancellationToken cancellationToken);

	/// <summary>Completes only while bound to the same registered connection.</summary>
	bool TryComplete(
		string connectionId,
		SeltavanClientHeader header,
		string data);

	void Cancel(LlmBridgeCorrelation correlation);
	/// <summary>
	/// Cancels every pending correlation for a connection, e.g. when it disconnects.
	/// </summary>
	void CancelForConnection(string connectionId);
}
