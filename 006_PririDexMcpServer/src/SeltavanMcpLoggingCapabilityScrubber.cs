using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace PririDex.McpServer;

/// <summary>
/// Removes MCP logging notification support from responses while retaining ordinary tool results.
/// </summary>
internal static class SeltavanMcpLoggingCapabilityScrubber
{
    /// <summary>
    /// Only responses whose result carries a "capabilities" object are changed; every other message
    /// passes through untouched.
    /// </summary>
    internal static void Scrub(JsonRpcMessage message)
    {
        if (message is JsonRpcResponse response &&
            response.Result is JsonObject result &&
            result["capabilities"] is JsonObject capabilities)
        {
            capabilities.Remove("logging");
        }
    }
}
