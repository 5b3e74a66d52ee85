namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Slot, optional user gate and produced row budget held across the
/// execution and read of one agent response.
/// </summary>
public interface ILlmAdmissionLease : IAsyncDisposable
{
	/// <summary>
	/// Time spent queued before admission, in milliseconds.
	/// </summary>
	long QueueWaitMs { get; }
}
