namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>One mapped read-only SQL Server batch.</summary>
public sealed record LlmAggregateSqlExecution(
    IReadOnlyList<long> Metrics,
    IReadOnlyList<long> Buckets,
    IReadOnlyList<long> Overlaps,
    long Unclassified,
    IReadOnlyList<LlmAggregateSqlGroupResult> Groups,
    IReadOnlyList<LlmAggregateSqlHistogramEntry> Histogram,
    IReadOnlyList<IReadOnlyList<long>> Evidence);

/// <summary>One mapped group result set.</summary>
public sealed record LlmAggregateSqlGroupResult(
    IReadOnlyList<LlmAggregateSqlGroupRow> Rows,
    long OtherCount,
    bool Truncated);
