namespace PririDex.Common.Requests;

/// <summary>
/// One validation error of an LLM request: its code, the path of the offending field, the message
/// and an optional hint how to fix it.
/// </summary>
public sealed record LlmQueryErrorResponse(
	string Code,
	string? Path,
	string Message,
	string? Suggestion);
