namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Admits one runtime agent response before its side effects begin.</summary>
public interface ILlmQueryAdmissionGate
{
	/// <summary>
	/// Disposing the lease frees the slot and the row budget.
	/// </summary>
	ValueTask<ILlmAdmissionLease> EnterAsync(
		string token,
		CancellationToken cancellationToken);
}
