using System.Text.Json;

namespace PririDex.Server.WebApi.Services.AiChat;

/// <summary>Usage counters from a Responses turn.</summary>
public sealed record AiResponsesUsage(
	long InputTokens,
	long OutputTokens,
	long ReasoningTokens,
	long CachedTokens);

/// <summary>One Responses turn in the internal result contract consumed by the orchestrator – the wire shape never leaks past the provider adapter.</summary>
public sealed record AiResponsesResult(
	string Status,
	string? IncompleteReason,
	string? Refusal,
	IReadOnlyList<JsonElement> OutputItems,
	IReadOnlyList<AiFunctionCall> FunctionCalls,
	string OutputText,
	AiResponsesUsage Usage)
{
	/// <summary>Whether the turn reached a complete answer ("completed" – the only terminal success).</summary>
	public bool IsCompleted => Status == "completed";
}

/// <summary>An HTTP failure from the Responses API, carrying status plus a normalized error body.</summary>
public sealed class AiResponsesException : Exception
{
	public AiResponsesException(int statusCode, string? errorType, string? errorCode = null, TimeSpan? retryAfter = null, Exception? exception = null)
		: base($"Responses API request failed ({statusCode}, {errorType}{(errorCode is null ? string.Empty : ", " + errorCode)}).", exception)
	{
		StatusCode = statusCode;
		ErrorType = errorType;
		ErrorCode = errorCode;
		RetryAfter = retryAfter;
	}

	/// <summary>HTTP status code of the failed request, 0 for transport/timeout failures.</summary>
	public int StatusCode { get; }

	/// <summary>Normalized error type (for example "rate_limit_error", "policy_violation", "server_error", "timeout", "network").</summary>
	public string? ErrorType { get; }

	/// <summary>Error code from the response body, when present.</summary>
	public string? ErrorCode { get; }

	/// <summary>Provider retry delay – null when the provider gave none.</summary>
	public TimeSpan? RetryAfter { get; }

	/// <summary>Checks whether retrying the identical request later may succeed (rate limit, server error, timeout).</summary>
	public bool IsRetryable =>
		StatusCode is 429 or 500 or 502 or 503 or 504 ||
		ErrorType is "timeout" or "network";
}
