using System.Collections.Generic;

namespace PririDex.Common.Requests;

/// <summary>Resolved LLM query response before execution against Records endpoint.</summary>
/// <param name="Classes">Classes caller can use via backend Count + Records endpoints.</param>
/// <param name="Columns">Output columns mapped to RCvT field names.</param>
/// <param name="MaxRows">Suggested maximum records to request.</param>
/// <param name="Offset">Suggested starting record offset.</param>
/// <param name="RecordState">Resolved software record states, defaulted to no version chains.</param>
public sealed record LlmQueryResolvedResponse(
    IReadOnlyList<LlmQueryResolvedClass> Classes,
    IReadOnlyList<LlmQueryResolvedColumn> Columns,
    IReadOnlyList<LlmQueryResolvedLookup> LookupValues,
    IReadOnlyList<LlmQueryResolvedWarning> Warnings,
    int MaxRows,
    int Offset,
    LlmQueryResolvedRecordState? RecordState = null);
