/*
 * Result of opening a view: its name, optional resolved state and warnings.
 */
namespace PririDex.Common.Requests;

public sealed record LlmOpenViewResponse(
	string ViewName,
	LlmQueryResolvedRecordState? Resolved = null,
	IReadOnlyList<LlmQueryResolvedWarning>? Warnings = null);
