using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.Common.Requests
{
    /// <summary>
    /// LLM aggregate endpoint request.
    /// `Aggregate` is kept as raw JsonElement so the handler can read the spec.
    /// </summary>
    public sealed record LlmExecuteAggregateRequest(string Token, JsonElement Aggregate);

    /// <summary>
    /// Wire shape of the resolved aggregate spec.
    /// </summary>
    public sealed record LlmAggregateResolvedResponse(
        int ClassId,
        LlmAggregateResolvedRecordState RecordState,
        IReadOnlyList<LlmAggregateResolvedMetric> Metrics,
        IReadOnlyList<LlmAggregateResolvedColumn> GroupBy,
        LlmAggregateResolvedHistogram? DateHistogram,
        IReadOnlyList<LlmAggregateResolvedBucket> Buckets);

    /// <summary>
    /// Mode is a string rather than an enum, so new modes need no change to this wire shape.
    /// </summary>
    public sealed record LlmAggregateResolvedRecordState(string Mode, bool OnlyNewestVersion, bool OnlyValid);

    /// <summary>
    /// Column is null for kinds that need no column, such as a plain count.
    /// </summary>
    public sealed record LlmAggregateResolvedMetric(string Kind, LlmAggregateResolvedColumn? Column);

    /// <summary>
    /// Carries ClassId and ClassName with the column so a column from another class stays
    /// unambiguous.
    /// </summary>
    public sealed record LlmAggregateResolvedColumn(int ClassId, string ClassName, string Column);

    /// <summary>
    /// Interval is free text here; its accepted values are set by the aggregate handler, not by
    /// this type.
    /// </summary>
    public sealed record LlmAggregateResolvedHistogram(LlmAggregateResolvedColumn Column, string Interval);

    public sealed record LlmAggregateResolvedBucket(string Name);
}
