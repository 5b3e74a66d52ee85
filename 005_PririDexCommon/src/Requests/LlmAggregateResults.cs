using System;
using System.Collections.Generic;

namespace PririDex.Common.Requests;

/// <summary>Single numeric metric over the matching rows.</summary>
/// <param name="Kind"><c>count</c>/<c>countFiltered</c>, <c>average</c>, <c>sum</c>, <c>distinctCount</c>, <c>missingCount</c>.</param>
/// <param name="Column">The resolved property the metric is over (null for the row count metrics).</param>
/// <param name="Value">The computed value (count for the count kinds, a One-relations total otherwise).</param>
public sealed record LlmAggregateMetricResult(string Kind, LlmAggregateResolvedColumn Column, long Value);

/// <summary>One bucket of a classification.</summary>
/// <param name="Name">Category value (display value / enum name) or, for an inclusive predicate class, its name; <c>&lt;missing&gt;</c> for rows without the property.</param>
/// <param name="Count">Bucket size.</param>
public sealed record LlmAggregateBucketCount(string Name, long Count);

/// <summary>One overlap pair of an inclusive predicate classification (matching <b>both</b> predicates).</summary>
public sealed record LlmAggregateBucketOverlap(string Left, string Right, long Count);

/// <summary>Count per distinct value of one property.</summary>
/// <param name="Column">The grouped property.</param>
/// <param name="Rows">Distinct values, largest count first (only the top N are returned).</param>
/// <param name="OtherCount">Rows under values beyond <see cref="Rows"/> when <see cref="Truncated"/>, else 0.</param>
/// <param name="Truncated"><c>true</c> when more distinct values existed than the top-N limit.</param>
public sealed record LlmAggregateGroupResult(
    LlmAggregateResolvedColumn Column,
    IReadOnlyList<LlmAggregateGroupRow> Rows,
    long OtherCount,
    bool Truncated);

/// <summary>One group row: the distinct value (display value, member path or enum name) and its count.</summary>
public sealed record LlmAggregateGroupRow(object Key, long Count);

/// <summary>One calendar-period bucket of a class-timestamp histogram.</summary>
public sealed record LlmAggregateHistogramEntry(DateTime Period, long Count);

/// <summary>Candidate object ids of one evidence group.</summary>
public sealed record LlmAggregateEvidenceResult(string Name, IReadOnlyList<long> ObjectIds);
