using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PririDex.McpServer;

/// <summary>
/// Posts one JSON body to the server's /llm/{action} route. The server reads the API key from the
/// body's Token member, so it is added to every request here and nowhere else.
/// </summary>
sealed class SeltavanLlmApiClient(HttpClient httpClient, string apiKey)
{
    internal async Task<SeltavanLlmApiResponse> PostAsync(string action, JsonObject body, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(body);

        // A copy carries the key, so the caller's body never holds it.
        var request = (JsonObject)body.DeepClone();
        request["Token"] = apiKey;
        using var content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await httpClient.PostAsync("llm/" + action, content, cancellationToken);
        string text = await response.Content.ReadAsStringAsync(cancellationToken);
        return new SeltavanLlmApiResponse(response.StatusCode, Parse(text), text);
    }

    static JsonElement? Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
