/*
 * Returns a newly minted key's id, token and expiry, while keeping the token out of its string
 * form.
 */
using System.Text.Json.Serialization;

namespace PririDex.Common.Requests.Llm;

/// <summary>Response for POST /api/LLM/ApiKeys.</summary>
public sealed record LlmMintedApiKey(
    [property: JsonPropertyOrder(0)] int KeyId,
    [property: JsonPropertyOrder(1)] string Token,
    [property: JsonPropertyOrder(2)] DateTime ExpiresUtc)
{
    /// <summary>
    /// Overrides the record's default printer, which would include Token; the O format writes
    /// ExpiresUtc in ISO 8601 round-trip form.
    /// </summary>
    public override string ToString()
        => $"{nameof(LlmMintedApiKey)} {{ KeyId = {KeyId}, Token = [redacted], ExpiresUtc = {ExpiresUtc:O} }}";
}
