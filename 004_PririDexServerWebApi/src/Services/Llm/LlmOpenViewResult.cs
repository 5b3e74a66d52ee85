namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Open-view result with the caller's user name and the referenced class ids.
/// </summary>
public sealed record LlmOpenViewResult(
    PririDex.Common.Requests.LlmOpenViewResponse Response,
    string UserName,
    IReadOnlyList<int> ClassIds,
    LlmQueryTelemetryData? Telemetry = null);
