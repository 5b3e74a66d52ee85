namespace PririDex.Common.Requests;

/// <summary>
/// One page of an LLM query: the columns, the rows (one value per column), the row count, whether
/// the result was cut at the row cap, the elapsed time and the resolution that was executed.
/// </summary>
public sealed record LlmQueryResponse(
	IReadOnlyList<LlmQueryResultColumn> Columns,
	IReadOnlyList<object?[]> Rows,
	int RowCount,
	bool Truncated,
	long ElapsedMs,
	LlmQueryResolvedResponse Resolved);
