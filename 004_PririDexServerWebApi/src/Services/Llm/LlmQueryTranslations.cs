/*
 * Result records that pair the internal query with resolution details for each part of the
 * aggregate request.
 */
namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>The internal query and aggregate-specific result metadata.</summary>
public sealed record LlmAggregateTranslation(
	LlmQueryDefinition Query,
	LlmAggregateResolution Resolution);

/// <summary>
/// Metrics and Buckets follow request order; DateHistogram is null when no histogram was requested.
/// </summary>
public sealed record LlmAggregateResolution(
	int ClassId,
	LlmResolvedRecordState RecordState,
	IReadOnlyList<LlmAggregateResolvedMetric> Metrics,
	IReadOnlyList<LlmAggregateResolvedColumn> GroupBy,
	LlmAggregateResolvedHistogram? DateHistogram,
	IReadOnlyList<LlmAggregateResolvedBucket> Buckets);

/// <summary>
/// Column is null when the metric's path had no resolved column.
/// </summary>
public sealed record LlmAggregateResolvedMetric(string Kind, LlmAggregateResolvedColumn? Column);
