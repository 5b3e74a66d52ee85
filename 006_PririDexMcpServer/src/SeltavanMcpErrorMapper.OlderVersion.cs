/*
 * Turns a failed Seltavan API response into MCP error output, choosing wording by HTTP status with
 * distinct text for 401, 403, 404 and any 5xx. CreateToolError builds an error tool result and
 * prefers the payload's string "message" over the status description. DescribeStartupFailure gives
 * a shorter startup message.
 */
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace PririDex.McpServer;

static class SeltavanMcpErrorMapper
{
    internal static CallToolResult CreateToolError(SeltavanLlmApiResponse response)
    {
        // A null payload, a payload that is not an object, or one with no string message falls
        // back to the status description.
        var serverMessage = TryGetMessage(response.Payload) ?? response.StatusDescription;
        // Example: status 400 matches no arm, so the server message alone is used, while 503 takes
        // the 500-or-above arm.
        var message = (int)response.StatusCode switch
        {
            401 => $"Seltavan authentication failed. Verify SELTAVAN_INTEGRATION_KEY and SELTAVAN_SERVER_URL. Server said: {serverMessage}",
            403 => $"Seltavan authorization denied. Verify the configured integration key is active, enabled, and authorized for this resource/action. Server said: {serverMessage}",
            404 => $"Seltavan server endpoint was not found. Confirm SELTAVAN_SERVER_URL points to the PririDex server and the configured operation exists. Server said: {serverMessage}",
            >= 500 => $"Seltavan server returned status {response.StatusCode}. Check server logs and health. Server said: {serverMessage}",
            _ => serverMessage
        };

        return new CallToolResult
        {
            IsError = true,
            StructuredContent = JsonSerializer.SerializeToElement(new
            {
                error = message,
                statusCode = response.StatusCode,
                details = response.Payload
            }),
            Content =
            [
                new TextContentBlock
                {
                    Text = response.Render(message)
                }
            ]
        };
    }

    /// <summary>
    /// Unlike CreateToolError, this ignores the payload, so unlisted codes yield only the status
    /// description.
    /// </summary>
    internal static string DescribeStartupFailure(SeltavanLlmApiResponse response) =>
        (int)response.StatusCode switch
        {
            401 => "Seltavan authentication failed. Verify SELTAVAN_INTEGRATION_KEY and SELTAVAN_SERVER_URL.",
            403 => "Seltavan startup probe was denied. Verify the configured integration key is active, enabled, and authorized before exposing this MCP server to an agent.",
            404 => "Seltavan server endpoint was not found. Confirm SELTAVAN_SERVER_URL points to the PririDex server.",
            >= 500 => $"Seltavan server returned {response.StatusCode}. Check server logs and health.",
            _ => response.StatusDescription
        };

    static string? TryGetMessage(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } root)
            return null;

        return root.TryGetProperty("message", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
