/*
 * Signals a saturated query queue, optionally carrying the queue wait time.
 */
using System;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Ausnahme für eine ausgelastete Abfragewarteschlange.
/// </summary>
public sealed class LlmRateLimitedException : Exception
{
	public LlmRateLimitedException(long queueWaitMs = 0L)
		: base("Die Abfragewarteschlange ist ausgelastet. Bitte später erneut versuchen.")
	{
		// Negative wait times are clamped to zero.
		QueueWaitMs = Math.Max(0L, queueWaitMs);
	}

	public long QueueWaitMs { get; }
}
