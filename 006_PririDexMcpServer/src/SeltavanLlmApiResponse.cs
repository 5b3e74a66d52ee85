using System.Net;
using System.Text.Json;

namespace PririDex.McpServer;

/// <summary>
/// One answer of the server's /llm routes: the HTTP status, the body text, and the body parsed as
/// JSON (null when it is empty or not JSON).
/// </summary>
sealed record SeltavanLlmApiResponse(HttpStatusCode StatusCode, JsonElement? Payload, string Body)
{
    internal bool IsSuccessStatusCode => (int)StatusCode is >= 200 and <= 299;
}
