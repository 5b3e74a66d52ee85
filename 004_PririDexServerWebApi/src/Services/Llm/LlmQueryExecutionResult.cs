/*
 * Bundles a query response with the user name, class ids and optional telemetry.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed record LlmQueryExecutionResult(
    LlmQueryResponse Response,
    string? UserName,
    IReadOnlyList<int> ClassIds,
    LlmQueryTelemetryData? Telemetry = null);
