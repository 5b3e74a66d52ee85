using System.Text.Json.Serialization;

namespace PririDex.Common.Requests;

/// <summary>Non-fatal warning for unmatched, ambiguous or skipped LLM input.</summary>
/// <param name="Code">Stable warning code.</param>
/// <param name="Path">Original LLM path/id or canonical path/name.</param>
public sealed record LlmQueryResolvedWarning(string Code, string Path, string Message, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Suggestion);
