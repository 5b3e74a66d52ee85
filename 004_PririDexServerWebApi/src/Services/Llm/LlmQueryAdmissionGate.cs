using System.Diagnostics;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Admits at most SeltavanConfiguration:LlmApi:MaxConcurrentQueries (default 4) agent responses at
/// once; a caller waits at most SeltavanConfiguration:LlmApi:QueueTimeoutSeconds (default 10) for a
/// slot and is then turned away with <see cref="LlmRateLimitedException"/>.
/// </summary>
public sealed class LlmQueryAdmissionGate : ILlmQueryAdmissionGate
{
	private readonly SemaphoreSlim _slots;
	private readonly TimeSpan _queueTimeout;
	private readonly TimeProvider _timeProvider;

	public LlmQueryAdmissionGate(IConfiguration configuration, TimeProvider timeProvider)
	{
		int slots = configuration.GetValue("SeltavanConfiguration:LlmApi:MaxConcurrentQueries", 4);
		double seconds = configuration.GetValue("SeltavanConfiguration:LlmApi:QueueTimeoutSeconds", 10d);
		_slots = new SemaphoreSlim(Math.Max(1, slots));
		_queueTimeout = TimeSpan.FromSeconds(seconds > 0 ? seconds : 10d);
		_timeProvider = timeProvider;
	}

	public async ValueTask<ILlmAdmissionLease> EnterAsync(string token, CancellationToken cancellationToken)
	{
		long started = _timeProvider.GetTimestamp();
		bool entered = await _slots.WaitAsync(_queueTimeout, cancellationToken);
		long waitMs = (long)_timeProvider.GetElapsedTime(started).TotalMilliseconds;
		if (!entered)
			throw new LlmRateLimitedException(waitMs);
		return new Lease(_slots, waitMs);
	}

	private sealed class Lease(SemaphoreSlim slots, long queueWaitMs) : ILlmAdmissionLease
	{
		private int _released;

		public long QueueWaitMs { get; } = queueWaitMs;

		public ValueTask DisposeAsync()
		{
			// A lease frees its slot once, however often it is disposed.
			if (Interlocked.Exchange(ref _released, 1) == 0)
				slots.Release();
			return ValueTask.CompletedTask;
		}
	}
}
