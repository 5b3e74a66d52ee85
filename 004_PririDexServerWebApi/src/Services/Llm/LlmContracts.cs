/*
 * Immutable records that carry the result of resolving a query: matched classes and columns with
 * their aliases, lookup values, warnings and referenced class ids, plus an optional record-state
 * filter, telemetry counts, and a fetch plan with a row limit and sort order.
 */
using System.Text.Json.Serialization;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// RecordState and TelemetryShape default to null, so callers may omit them.
/// </summary>
public sealed record LlmQueryResolution(
    IReadOnlyList<LlmQueryResolvedClassInfo> Classes,
    IReadOnlyList<LlmQueryResolvedColumnInfo> Columns,
    IReadOnlyList<LlmResolvedLookupResolution> LookupValues,
    IReadOnlyList<LlmQueryError> Warnings,
    IReadOnlyList<int> ReferencedClassIds,
    LlmResolvedRecordState? RecordState = null,
    LlmQueryTelemetryShape? TelemetryShape = null);

public sealed record LlmQueryTelemetryShape(
    int ExpandedConditionCount,
    int ReferencedColumnCount,
    int LinkCount,
    int SortCount);

public sealed record LlmResolvedRecordState(
    string Mode,
    bool OnlyNewestVersion,
    bool OnlyValid);

public sealed record LlmQueryResolvedClassInfo(
    string Alias,
    int ClassId,
    string Name);

public sealed record LlmQueryResolvedColumnInfo(
    string ScopeAlias,
    int DeclaringClassId,
    string DeclaringClassName,
    string ColumnName,
    string FieldName);

public sealed record LlmFetchPlan(
    int Limit,
    IReadOnlyList<LlmFetchSort> Sort);
