using System.Net.Http;

namespace PririDex.McpServer;

/// <summary>
/// Ensures MCP transport requests use normal proxy/certificate defaults while preserving explicit redirect refusal.
/// </summary>
internal static class SeltavanMcpHttpClientFactory
{
    /// <summary>
    /// Redirects are refused so requests and their key are not forwarded to another host.
    /// </summary>
    internal static HttpMessageHandler CreatePrimaryHandler() => new HttpClientHandler
    {
        AllowAutoRedirect = false
    };
}
