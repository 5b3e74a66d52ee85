using System.Text.Json.Serialization;

namespace PririDex.Common.Requests.Llm;

/// <summary>One element of GET /api/LLM/ApiKeys.</summary>
public sealed record LlmApiKeyInfo(
    [property: JsonPropertyOrder(0)] int KeyId,
    [property: JsonPropertyOrder(1)] string Label,
    [property: JsonPropertyOrder(2)] DateTime CreatedUtc,
    [property: JsonPropertyOrder(3)] DateTime ExpiresUtc,
    [property: JsonPropertyOrder(4)] bool Revoked,
    [property: JsonPropertyOrder(5)] DateTime? LastUsedUtc);
