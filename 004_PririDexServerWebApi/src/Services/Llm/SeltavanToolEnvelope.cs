using System.Collections.Generic;
using System.Text.Json;

namespace PririDex.Server.WebApi.Services.Llm
{
    /// <summary>
    /// Immutable, serializable record of one tool invocation. The <see cref="Origin"/> is the single
    /// artifact binding every value in <see cref="ArgumentsJson"/> to a verified artifact surface and
    /// to the trusted grammar; it is the only trusted identity the orchestrator will accept.
    /// </summary>
    public sealed record SeltavanToolInvocation(
        string ToolName,
        string ArgumentsJson,
        SeltavanOriginBinding Origin);

    /// <summary>
    /// Structured oracle evidence captured by a tool for this invocation alone (no ambient globals).
    /// Conformance checks — not the narration — are judged against this native shape.
    /// </summary>
    public sealed record SeltavanToolEvidence(
        string? Tool,
        int? ClassId,
        string? ClassName,
        long? Count,
        bool Truncated,
        IReadOnlyList<string> Identifiers);

    /// <summary>
    /// Optional UI-intent outcome of a tool. This is the produced, machine-checkable effect of an
    /// R4 view tool that <c>SeltavanConformance</c> compares against the user's intent (and the model's
    /// declared <c>emphasis</c>). A data tool returns <c>null</c>, so the commit-emphasis conformance
    /// check — and the per-turn click-stream emphasis quota — abstain on a data turn and only ever
    /// constrain a real navigation/selection.
    /// </summary>
    public sealed record SeltavanToolViewOutcome(string Outcome, string? Title = null);

    /// <summary>
    /// Closed tool-result envelope. Tools always return this; exceptions never escape a tool.
    /// </summary>
    public sealed record SeltavanToolResult(
        bool Success,
        string ToolName,
        JsonElement Payload,
        string? ErrorCode,
        string? ErrorMessage,
        SeltavanToolEvidence? Evidence = null,
        SeltavanToolViewOutcome? View = null);
}
