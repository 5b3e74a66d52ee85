/*
 * Holds one aggregate query's results: resolved inputs, metrics, bucket counts and overlaps,
 * groups, unclassified count and elapsed time.
 */
namespace PririDex.Common.Requests;

using System.Text.Json.Serialization;

public sealed record LlmAggregateResponse(
	LlmAggregateResolvedResponse Resolved,
	IReadOnlyList<LlmAggregateMetricResult> Metrics,
	IReadOnlyList<LlmAggregateBucketCount> BucketCounts,
	IReadOnlyList<LlmAggregateBucketOverlap> BucketOverlaps,
	long UnclassifiedCount,
	IReadOnlyList<LlmAggregateGroupResult> Groups,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	IReadOnlyList<LlmAggregateHistogramEntry>? Histogram,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	IReadOnlyList<LlmAggregateEvidenceResult>? Evidence,
	long ElapsedMs);
