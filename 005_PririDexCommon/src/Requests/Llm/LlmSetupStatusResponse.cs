using System.Text.Json.Serialization;

namespace PririDex.Common.Requests.Llm;

/// <summary>Public response for <c>GET /api/LLM/SetupStatus</c>.</summary>
public sealed record LlmSetupStatusResponse(
    [property: JsonPropertyOrder(0)] bool Enabled,
    [property: JsonPropertyOrder(1)] bool Available,
    [property: JsonPropertyOrder(2)] int ApiKeyLifetimeDays,
    [property: JsonPropertyOrder(3)] string? ReasonCode);
