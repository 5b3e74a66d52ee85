/*
 * Records pairing a group key or a time period with its count.
 */
namespace PririDex.Server.WebApi.Services.Llm;

public sealed record LlmAggregateSqlGroupRow(object Key, long Count);

public sealed record LlmAggregateSqlHistogramEntry(DateTime Period, long Count);
