using System.Text.Json.Serialization;

namespace PririDex.Common.Requests.Llm;

/// <summary>Response for GET /api/LLM/WhoAmI.</summary>
public sealed record LlmWhoAmIResponse(
    [property: JsonPropertyOrder(0)] string UserName,
    [property: JsonPropertyOrder(1)] int UserId,
    [property: JsonPropertyOrder(2)] bool ClientConnected,
    [property: JsonPropertyOrder(3)] string ServerVersion,
    [property: JsonPropertyOrder(4)] DateTime ExpiresUtc);
